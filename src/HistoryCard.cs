/*
 * Shows a row of device picker buttons above a painted seven-day step chart of one device's
 * battery level, with dashed warning and critical lines and a one-line summary beneath. SetDevices
 * rebuilds the buttons only when the ordered key list changes, marks the selected one, and each
 * button raises Picked with its own key. SetData sorts the samples by time, stores the thresholds,
 * colour and reference time, and precomputes the summary text. MeasureHeight, LayoutChildren and
 * PaintContent share the same button-wrapping rule and plot height, so buttons, chart and summary
 * stack without overlapping. The time passed to SetData anchors both the chart window and the
 * "today"/"yesterday" wording.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    /// <summary>The history card: pick a device and see how its battery moved over the
    /// last seven days. The buttons live on the card; everything else on it is painted.</summary>
    internal sealed class HistoryCard : CardBase
    {
        /// <summary>
        /// Parallel to pickKeys: the button at index i picks the device whose key is at index i.
        /// </summary>
        private readonly List<FlatButton> picks = new List<FlatButton>();
        private readonly List<string> pickKeys = new List<string>();
        private List<Sample> samples = new List<Sample>();
        private string selected;
        private string name;
        private string summary;
        private int warn = 20, crit = 10;
        private bool live;
        /// <summary>
        /// Until SetData supplies a time, the chart window ends at the moment the card was created.
        /// </summary>
        private DateTime now = DateTime.Now;
        private Color color = Palette.Indigo;

        public HistoryCard(Theme t) : base(t)
        {
            Title = "Battery history";
            TitleNote = "last 7 days";
            Span = 8;
        }

        public event Action<string> Picked;

        public string Selected { get { return selected; } }

        public void SetDevices(IList<KeyValuePair<string, string>> keysAndNames, string select)
        {
            // Keys are compared in order, so the same devices in a different order still rebuild
            // every button.
            bool same = keysAndNames.Count == pickKeys.Count
                && keysAndNames.Select(k => k.Key).SequenceEqual(pickKeys);
            if (!same)
            {
                foreach (var b in picks) { Controls.Remove(b); b.Dispose(); }
                picks.Clear(); pickKeys.Clear();
                foreach (var kv in keysAndNames)
                {
                    var b = new FlatButton(T, Txt.ShortName(kv.Value, 22), ButtonKind.Secondary, null);
                    b.Compact = true;
                    // Each button's handler raises Picked with this key, not with whichever key
                    // the loop ended on.
                    string key = kv.Key;
                    b.Click += delegate { if (Picked != null) Picked(key); };
                    AddButton(b);
                    picks.Add(b);
                    pickKeys.Add(kv.Key);
                }
            }
            // Names may change while keys stay the same, so labels are refreshed even when the
            // buttons are reused.
            for (int i = 0; i < picks.Count; i++) picks[i].SetText(Txt.ShortName(keysAndNames[i].Value, 22));
            selected = select;
            // A selection that matches no key leaves every button Secondary.
            for (int i = 0; i < picks.Count; i++)
                picks[i].Kind = pickKeys[i] == selected ? ButtonKind.Primary : ButtonKind.Secondary;
            LayoutChildren();
            Invalidate();
        }

        public void SetData(string deviceName, IList<Sample> data, int warnLevel, int critLevel,
                            bool isLive, Tone tone, DateTime at)
        {
            name = deviceName;
            // Null data counts as no history; sorting by time lets Summarize and the step line
            // assume chronological order.
            samples = data == null ? new List<Sample>() : data.OrderBy(s => s.Time).ToList();
            warn = warnLevel; crit = critLevel; live = isLive; now = at;
            // Neutral is replaced by Info so the line and fill always get a tone colour.
            color = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);
            summary = Summarize();
            Invalidate();
        }

        private string Summarize()
        {
            if (samples.Count == 0) return "No history yet. A level is logged whenever it changes, and every 30 minutes while connected.";
            int lo = samples.Min(s => s.Level), hi = samples.Max(s => s.Level);
            // Last() picks the most recent time the lowest level was reached when it occurs more
            // than once.
            var lowAt = samples.Where(s => s.Level == lo).Last();

            // A "charge" is a climb of 20 points or more without a fall in between.
            int charges = 0, min = samples[0].Level;
            // min is the level the current climb started from; each fall closes a climb and
            // restarts it. Example 30, 25, 60, 55: the fall to 25 counts 30-30=0 and sets min 25;
            // the fall to 55 counts 60-25=35, one charge.
            for (int i = 1; i < samples.Count; i++)
            {
                if (samples[i].Level < samples[i - 1].Level)
                {
                    if (samples[i - 1].Level - min >= 20) charges++;
                    min = samples[i].Level;
                }
                else if (samples[i].Level < min) min = samples[i].Level;
            }
            // Counts a climb still in progress at the last sample, which no fall has closed.
            if (samples[samples.Count - 1].Level - min >= 20) charges++;

            var parts = new List<string>();
            parts.Add("Lowest " + lo + "% (" + DayText(lowAt.Time) + " " + Txt.Clock(lowAt.Time) + ")");
            parts.Add("highest " + hi + "%");
            parts.Add(charges == 1 ? "charged once" : charges == 0 ? "no charge this week" : "charged " + charges + " times");
            return string.Join(" · ", parts.ToArray());
        }

        private string DayText(DateTime t)
        {
            if (t.Date == now.Date) return "today";
            if (t.Date == now.Date.AddDays(-1)) return "yesterday";
            // Older days get an invariant-culture abbreviated weekday name.
            return t.ToString("ddd", CultureInfo.InvariantCulture);
        }

        // ---- layout ----

        private int PickRowsHeight(int width)
        {
            // Replays the wrapping done by LayoutChildren, measured from zero instead of Pad.
            // Example: 300 available, 120-wide buttons, 8 gap: the second fits (128+120=248), the
            // third (256+120=376) starts a second row.
            if (picks.Count == 0) return 0;
            int rows = 1, x = 0, avail = width - Pad * 2;
            foreach (var b in picks)
            {
                if (x > 0 && x + b.Width > avail) { rows++; x = 0; }
                x += b.Width + T.S(8);
            }
            // Rows of button height, the gaps between rows, and T.S(12) of space before the plot.
            return rows * picks[0].Height + (rows - 1) * T.S(8) + T.S(12);
        }

        /// <summary>
        /// 30% of the width, held between T.S(180) and T.S(260).
        /// </summary>
        private int PlotHeight(int width) { return Math.Max(T.S(180), Math.Min(T.S(260), (int)(width * 0.30))); }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2);
            // Same stacking order PaintContent uses: title, buttons, plot, gap, wrapped summary.
            return Pad + TitleHeight + PickRowsHeight(width) + PlotHeight(width)
                 + T.S(10) + Ui.WrappedHeight(summary ?? " ", T.Small, inner) + Pad;
        }

        protected override void LayoutChildren()
        {
            int x = Pad;
            int y = Pad + TitleHeight;
            int avail = Width - Pad * 2;
            foreach (var b in picks)
            {
                // Theme, compact style and background are reapplied on every layout so a theme
                // change reaches the buttons.
                b.SetTheme(T);
                b.Compact = true;
                b.BackColor = Surface;
                if (x > Pad && x - Pad + b.Width > avail) { x = Pad; y += b.Height + T.S(8); }
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle plot;
            int pickRows = PickRowsHeight(Width);
            int plotH = PlotHeight(Width);
            int top = Pad + TitleHeight + pickRows;

            // Leave room at the left for the widest level label, and at the bottom for the dates.
            Size wide = Ui.Measure("100%", T.Small);
            int ax = wide.Width + T.S(8);
            int ay = Ui.Measure("A", T.Small).Height + T.S(6);
            // Max(10, …) keeps the plot rectangle from going zero or negative on a very narrow
            // card.
            plot = new Rectangle(Pad + ax, top + T.S(6), Math.Max(10, Width - Pad * 2 - ax), Math.Max(10, plotH - ay - T.S(6)));

            DateTime from = now.AddDays(-HistoryStore.ShowDays);
            double span = (now - from).TotalSeconds;
            // Times outside the window are pinned to its left or right edge; py likewise clamps
            // levels to 0–100%.
            Func<DateTime, float> px = d => plot.Left + (float)(Math.Max(0, Math.Min(span, (d - from).TotalSeconds)) / span * plot.Width);
            Func<int, float> py = v => plot.Bottom - (float)(Math.Max(0, Math.Min(100, v)) / 100.0 * plot.Height);

            // grid and axes
            using (var grid = new Pen(Palette.Track, 1))
            {
                for (int lvl = 0; lvl <= 100; lvl += 25)
                {
                    float y = py(lvl);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string lab = lvl + "%";
                    Size ms = Ui.Measure(lab, T.Small);
                    Ui.TextAt(g, lab, T.Small, Palette.Faint, plot.Left - T.S(8) - ms.Width, (int)(y - ms.Height / 2f));
                }
                // A vertical line at each midnight inside the window.
                for (DateTime d = from.Date.AddDays(1); d <= now; d = d.AddDays(1))
                {
                    float x = px(d);
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                }
                // Each day's label is centred over the part of that day inside the window.
                // Example: at 03:00 today has only 3 hours shown and gets no label.
                for (DateTime d = from.Date; d <= now.Date; d = d.AddDays(1))
                {
                    DateTime s = d < from ? from : d;
                    DateTime e = d.AddDays(1) > now ? now : d.AddDays(1);
                    if ((e - s).TotalHours < 8) continue;          // skip a day with too little of it shown
                    string lab = d == now.Date ? "Today" : d.ToString("ddd d", CultureInfo.InvariantCulture);
                    Size ms = Ui.Measure(lab, T.Small);
                    float x = (px(s) + px(e)) / 2;
                    Ui.TextAt(g, lab, T.Small, Palette.Faint, (int)(x - ms.Width / 2f), plot.Bottom + T.S(5));
                }
            }

            if (samples.Count == 0)
            {
                Ui.TextCentered(g, "No history for this device yet.", T.Body, Palette.Muted,
                    plot.Left, plot.Top + plot.Height / 2 - T.S(10), plot.Width);
            }
            else
            {
                // Build a step line (the level holds until it changes) clipped to the window.
                var pts = new List<PointF>();
                foreach (var s in samples)
                {
                    // Samples before the window are dropped, so the line starts at the first
                    // sample inside it.
                    if (s.Time < from) continue;
                    // A horizontal point at the previous level before each new one makes the line
                    // hold its level until the change.
                    if (pts.Count > 0) pts.Add(new PointF(px(s.Time), pts[pts.Count - 1].Y));
                    pts.Add(new PointF(px(s.Time), py(s.Level)));
                }
                // For a live device the last level is carried on to the right edge, which is now.
                if (pts.Count > 0 && live) pts.Add(new PointF(plot.Right, pts[pts.Count - 1].Y));

                if (pts.Count >= 2)
                {
                    using (var fill = new GraphicsPath())
                    {
                        // The fill runs down from the first point to the bottom, along the line,
                        // and down again from the last point, shading the area under the curve.
                        fill.AddLine(pts[0].X, plot.Bottom, pts[0].X, pts[0].Y);
                        fill.AddLines(pts.ToArray());
                        fill.AddLine(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, pts[pts.Count - 1].X, plot.Bottom);
                        fill.CloseFigure();
                        using (var b = new SolidBrush(Color.FromArgb(30, color))) g.FillPath(b, fill);
                    }
                    using (var line = new Pen(color, T.F(2.2))) { line.LineJoin = LineJoin.Round; g.DrawLines(line, pts.ToArray()); }
                }
                else if (pts.Count == 1)
                {
                    Ui.Dot(g, color, pts[0].X, pts[0].Y, T.F(3));
                }
            }

            // The thresholds as dashed reference lines.
            Threshold(g, plot, py(warn), warn + "% low", Palette.Amber);
            // With the critical level not below the warning level only the warning line is drawn,
            // so the two never lie on top of each other.
            if (crit < warn) Threshold(g, plot, py(crit), crit + "% critical", Palette.Red);

            // Uses the same plot height as MeasureHeight so the summary lands inside the measured
            // card.
            int y2 = top + plotH + T.S(10);
            int w = Width - Pad * 2;
            Ui.Wrapped(g, summary ?? string.Empty, T.Small, Palette.Muted,
                new Rectangle(Pad, y2, w, Ui.WrappedHeight(summary ?? " ", T.Small, w)));
        }

        private void Threshold(Graphics g, Rectangle plot, float y, string label, Color c)
        {
            using (var p = new Pen(c, T.F(1.2))) { p.DashStyle = DashStyle.Dash; g.DrawLine(p, plot.Left, y, plot.Right, y); }
            Size ms = Ui.Measure(label, T.Small);
            // The label sits just above its line, flush with the plot's right edge.
            Ui.TextAt(g, label, T.Small, c, plot.Right - ms.Width - T.S(2), (int)(y - ms.Height - T.F(1)));
        }
    }
}
