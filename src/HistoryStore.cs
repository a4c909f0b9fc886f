using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery {
/// <summary>What remains of the battery log after <see cref="HistoryStore.Prune"/>.</summary>
internal sealed class HistoryStore {
  /// <summary>
  /// Day files cover today plus the 30 days before it, so up to 31 files, matching what AllKept
  /// reads back.
  /// </summary>
  public const int KeepDays = 30;   // how long the day files are kept
  public const int ShowDays = 7;    // the chart window

  // A connected device is logged again after this long even when nothing changed.
  const int HeartbeatMinutes = 30;

  readonly List<Sample> recent = new List<Sample>(); // what the chart reads, newest last
  readonly Dictionary<string, Sample> last = new Dictionary<string, Sample>();
  readonly string dir;                               // null = kept in memory only

  public HistoryStore(string directory) {
    this.dir = directory;
    if (dir != null) Load(DateTime.Now);
  }

  public bool InMemory { get { return dir == null; } }
  public IList<Sample> All { get { return recent; } }

  // A missing or garbled file is simply a day with nothing in it.
  void Load(DateTime now) {
    try {
      if (!Directory.Exists(dir)) return;
      // ShowDays + 1 days back through today, the same reach as Prune's in-memory window.
      for (int d = ShowDays + 1; d >= 0; d--) {
        string path = FileFor(now.Date.AddDays(-d));
        if (!File.Exists(path)) continue;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
          var s = Parse(line); if (s != null) Add(s);
        }
      }
    } catch (IOException e) { KitProgram.LogError(e); }
    catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
  }

  static Sample Parse(string line) {
    // Skips the header row that Record writes at the top of each new day file.
    if (string.IsNullOrEmpty(line) || line.StartsWith("time", StringComparison.Ordinal)) return null;
    string[] f = line.Split(',');
    DateTime t; int lv;
    // Reads back the culture-independent "s" pattern that Record writes.
    if (f.Length < 4 || !DateTime.TryParseExact(f[0], "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
    if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out lv) || lv < 0 || lv > 100) return null;
    return new Sample(t, f[1], lv, f[3] == "1");
  }

  string FileFor(DateTime day) {
    return Path.Combine(dir, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv");
  }

  public void Add(Sample s) {
    recent.Add(s);
    Sample p;
    // Keeps the newest sample per device even when files load out of order. On equal times the
    // later-added sample wins.
    if (!last.TryGetValue(s.Key, out p) || s.Time >= p.Time) last[s.Key] = s;
  }

  public Sample Last(string key) {
    Sample s; return key != null && last.TryGetValue(key, out s) ? s : null;
  }

  /// <summary>Logs one device reading if something changed. Returns whether a row was written.</summary>
  public bool Record(BtDevice d, DateTime now) {
    if (d == null || d.Key == null || d.Level == null) return false;
    bool connected = d.IsConnected;
    Sample prior = Last(d.Key);
    bool changed = prior == null || prior.Level != d.Level.Value || prior.Connected != connected
      || (connected && (now - prior.Time).TotalMinutes >= HeartbeatMinutes);
    if (!changed) return false;
    if (prior != null && !connected && !prior.Connected && prior.Level == d.Level.Value) return false;
    var s = new Sample(now, d.Key, d.Level.Value, connected);
    Add(s);
    if (dir != null) {
      // Append straight to the day's file: no read-modify-write of a growing array.
      try {
        Directory.CreateDirectory(dir);
        string path = FileFor(now.Date);
        // The header goes in only when this call creates the day's file.
        bool fresh = !File.Exists(path);
        // No BOM and CRLF, so Notepad and Excel open it as plain CSV text.
        File.AppendAllText(path, (fresh ? "time,device,level,connected\r\n" : "")
          + now.ToString("s", CultureInfo.InvariantCulture) + "," + d.Key + "," + d.Level.Value.ToString(CultureInfo.InvariantCulture)
          + "," + (connected ? "1" : "0") + "\r\n", new UTF8Encoding(false));
      } catch (IOException e) { KitProgram.LogError(e); }
      catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
    }
    return true;
  }

  public List<Sample> For(string key, DateTime from) {
    return recent.Where(s => s.Key == key && s.Time >= from).OrderBy(s => s.Time).ToList();
  }

  /// <summary>Drops in-memory samples older than the chart window plus a day, and day files older than the kept days.</summary>
  public void Prune(DateTime now) {
    DateTime keepFrom = now.AddDays(-(ShowDays + 1));
    // Never drop a device's latest sample.
    recent.RemoveAll(s => s.Time < keepFrom && last.Values.All(l => !ReferenceEquals(l, s)));
    if (dir == null) return;
    try {
      if (!Directory.Exists(dir)) return;
      DateTime firstKept = now.Date.AddDays(-KeepDays);
      // The glob also matches names that are not real dates. TryParseExact skips those, so such
      // files are never deleted.
      foreach (string f in Directory.GetFiles(dir, "????-??-??.csv")) {
        DateTime d;
        if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d < firstKept) File.Delete(f);
      }
    } catch (IOException e) { KitProgram.LogError(e); }
    catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
  }

  /// <summary>Forgets every sample, on disk and in memory.</summary>
  public void Clear() {
    recent.Clear(); last.Clear();
    if (dir == null) return;
    try {
      if (!Directory.Exists(dir)) return;
      // Only date-named CSV files are removed. Anything else in the directory stays.
      foreach (string f in Directory.GetFiles(dir, "????-??-??.csv")) File.Delete(f);
    } catch (IOException e) { KitProgram.LogError(e); }
    catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
  }

  /// <summary>Every kept sample, oldest first. Reads the day files back
  /// when there are any, so the whole 30-day window comes out; otherwise what is in memory.</summary>
  public List<Sample> AllKept(DateTime now) {
    if (dir == null) return recent.OrderBy(s => s.Time).ToList();
    var all = new List<Sample>();
    try {
      if (Directory.Exists(dir)) {
        for (int d = KeepDays; d >= 0; d--) {
          string path = FileFor(now.Date.AddDays(-d));
          if (!File.Exists(path)) continue;
          foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
            var s = Parse(line); if (s != null) all.Add(s);
          }
        }
      }
    } catch (IOException e) { KitProgram.LogError(e); }
    catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
    // Files are read oldest day first, but this sort still orders rows that were appended out of
    // time order.
    return (all.Count > 0 ? all : recent).OrderBy(s => s.Time).ToList();
  }

  public static string ToCsv(IEnumerable<Sample> samples, Func<string, string> nameOf, Func<string, string> kindOf) {
    var b = new StringBuilder();
    b.AppendLine("Time,Device,Type,Battery %,Connected");
    foreach (var s in samples) {
      // Export uses a space-separated time, unlike the "s" pattern in the day files.
      b.Append(s.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',')
       .Append(Csv(nameOf(s.Key))).Append(',').Append(Csv(kindOf(s.Key))).Append(',')
       .Append(s.Level.ToString(CultureInfo.InvariantCulture)).Append(',').Append(s.Connected ? "yes" : "no")
       .AppendLine();
    }
    return b.ToString();
  }

  // RFC-4180 quoting, plus a leading apostrophe against spreadsheet formula injection.
  static string Csv(string v) {
    v = v ?? "";
    // Prefixed before quoting, so "=1,2" becomes "'=1,2" wrapped in quotes.
    if (v.Length > 0 && "=+-@".IndexOf(v[0]) >= 0) v = "'" + v;
    if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) v = "\"" + v.Replace("\"", "\"\"") + "\"";
    return v;
  }
}
}
