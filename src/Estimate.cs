/*
 * Turns a device's logged battery samples and its current level into a short verdict: charging,
 * not enough history yet, or hours left with a drain rate. Samples are sorted by time, and the
 * current level is appended when it differs from the newest sample. If the device is live and both
 * the current and newest levels are 5 or more above the lowest level of the last three hours, it
 * reports charging. Otherwise it finds where the current unbroken discharge began and divides that
 * drop by the hours it took.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.BtBattery {
/// <summary>A rough time-left figure, from how fast the level fell on this device.</summary>
internal sealed class Estimate {
  public double? HoursLeft { get; set; }   // null when there is nothing to estimate from
  public double? PerDay { get; set; }
  public bool Charging { get; set; }
  public string Headline { get; set; }
  public string Detail { get; set; }

  public static Estimate For(IList<Sample> samples, int? levelNow, bool live, DateTime now) {
    var result = new Estimate();
    if (levelNow == null) { result.Headline = "No battery level"; return result; }
    var list = samples.OrderBy(x => x.Time).ToList();
    // The added sample reuses the newest sample's key, so the current level counts in everything
    // below.
    if (list.Count > 0 && list[list.Count - 1].Level != levelNow.Value)
      list.Add(new Sample(now, list[list.Count - 1].Key, levelNow.Value, live));
    // Reference: the lowest level among the samples of the last three hours.
    var atReference = list.Where(x => x.Time >= now.AddHours(-3))
                          .OrderBy(x => x.Level).FirstOrDefault();
    if (live && atReference != null && levelNow.Value >= atReference.Level + 5
        && list.Count > 0 && list[list.Count - 1].Level >= atReference.Level + 5) {
      result.Charging = true;
      result.Headline = levelNow.Value >= 100 ? "Fully charged" : "Charging";
      result.Detail = "Up " + (levelNow.Value - atReference.Level) + "% since " + Txt.Clock(atReference.Time);
      return result;
    }
    int start = list.Count - 1;
    // Walks back from the newest sample, and a rise of more than 2 points ends the run. For levels
    // 60, 90, 88, 89, 85, it stops at 60 < 90 - 2, so start points at the 90.
    for (int i = list.Count - 2; i >= 0; i--) {
      if (list[i].Level + 2 < list[i + 1].Level) break; // tolerance absorbs flickers and noise
      start = i;
    }
    if (list.Count < 2 || start >= list.Count - 1) {
      result.Headline = "Time left: after more use";
      result.Detail = "The estimate appears once the level has dropped a few times.";
      return result;
    }
    var first = list[start];
    DateTime lastMove = list[list.Count - 1].Time;
    // Moves lastMove back to when the level first reached its current value, so idle time at that
    // level does not dilute the rate.
    for (int i = list.Count - 1; i >= start && list[i].Level == levelNow.Value; i--) lastMove = list[i].Time;
    double drop = first.Level - levelNow.Value, hours = (lastMove - first.Time).TotalHours;
    if (drop < 5 || hours < 2) {
      result.Headline = "Time left: after more use";
      result.Detail = drop <= 0 ? "No drop logged yet since the last charge."
        : "Only " + drop + "% drop logged so far; the estimate needs a little more history.";
      return result;
    }
    double perDay = (drop / hours) * 24.0;
    result.PerDay = perDay;
    // Current level over the hourly rate: a 20-point drop in 10 hours at 50% gives 25 hours.
    double left = levelNow.Value / (drop / hours);
    result.HoursLeft = left;
    string span = Txt.Span(left);
    result.Headline = levelNow.Value <= 0 ? "Empty"
      : span == null ? "Time left unknown" : char.ToUpperInvariant(span[0]) + span.Substring(1) + " left";
    result.Detail = "Drains about " + PerDayText(perDay) + " at your recent use";
    return result;
  }

  /// <summary>Shows rates of 48% a day or more as an hourly rate.</summary>
  public static string PerDayText(double perDay) {
    // A rate of 72 a day shows as "3% an hour".
    if (perDay >= 48) {
      double perHour = Math.Round(perDay / 24);
      return perHour.ToString("0", CultureInfo.InvariantCulture) + "% an hour";
    }
    return Math.Round(perDay).ToString("0", CultureInfo.InvariantCulture) + "% a day";
  }
}
}
