using System;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // Short texts for names, times and spans.
    internal static class Txt
    {
        // Cuts to at most max characters, the last being an ellipsis.
        public static string ShortName(string name, int max)
        {
            return Fmt.Short(name, max);
        }

        public static string Clock(DateTime time)
        {
            return time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        // "about 40 minutes", "5 hours", "3 days", "2 weeks", "about 4 months"; null when the
        // figure makes no sense (negative, not a number, or more than two years).
        public static string Span(double hours)
        {
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours < 0 || hours > 24 * 365 * 2) return null;
            if (hours < 1) return "about " + Count(Math.Max(1, (int)Math.Round(hours * 60)), "minute");
            if (hours < 36) return Count((int)Math.Round(hours), "hour");
            double days = hours / 24;
            if (days < 14) return Count((int)Math.Round(days), "day");
            if (days < 60) return Count((int)Math.Round(days / 7), "week");
            return "about " + Count((int)Math.Round(days / 30.4), "month");
        }

        public static string Ago(DateTime then, DateTime now)
        {
            TimeSpan span = now - then;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalMinutes < 60) return Count((int)span.TotalMinutes, "minute") + " ago";
            int days = (now.Date - then.Date).Days;
            if (days == 0 || span.TotalHours < 6) return Count((int)span.TotalHours, "hour") + " ago";
            if (days == 1) return "yesterday";
            if (days < 14) return Count(days, "day") + " ago";
            if (days < 60) return Count(days / 7, "week") + " ago";
            return Count(days / 30, "month") + " ago";
        }

        private static string Count(int n, string unit)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? string.Empty : "s");
        }
    }
}
