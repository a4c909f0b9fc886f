/*
 * Shows one Bluetooth device's battery as a card and lets the user edit that device's alert levels
 * inline. Bind stores the device, settings, history and time, derives an estimate, and decides
 * which action buttons are visible; it then lays out and repaints. MeasureHeight, LayoutChildren
 * and PaintContent each call Compute with the current width, so the height reserved for the card,
 * the control positions and the drawing agree. The editor's toggles and steppers write into the
 * device's entry in the shared AppSettings and raise SettingsChanged. The handlers dereference
 * settings with `!`, so Bind must have run before any edit. Sample is the fixed reading record
 * that the sparkline and estimate are built from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // One device: a circular gauge, a name, a connection state, and what the estimate says about the
    // battery, plus a sparkline over the last week. Its alert levels are edited inline when expanded.
    internal sealed class DeviceCard : CardBase
    {
        readonly FlatButton historyButton;
        readonly FlatButton alertsButton;
        readonly FlatButton pinButton;
        readonly FlatButton resetButton;
        readonly FlatButton spareButton;
        readonly ToggleSwitch alertsOn;
        readonly ToggleSwitch fullOn;
        readonly Stepper warn;
        readonly Stepper crit;
        BtDevice? dev;
        AppSettings? settings;
        Estimate? est;
        /// <summary>
        /// A copy of the history given to Bind, or an empty list when it was null.
        /// </summary>
        List<Sample> spark = new List<Sample>();
        /// <summary>
        /// The moment passed to Bind, used for the "seen … ago" text and the sparkline window;
        /// nothing else advances it.
        /// </summary>
        DateTime now = DateTime.Now;
        bool expanded;
        bool pinned;
        /// <summary>
        /// True while LoadEditor copies settings into the editor controls, so their change handlers
        /// return without writing back or raising SettingsChanged.
        /// </summary>
        bool suppress;
        /// <summary>
        /// The show flags are set by Bind and read by Compute and LayoutChildren, so spacing
        /// follows which buttons are actually visible.
        /// </summary>
        bool showHistory;
        bool showAlerts;
        bool showPin;
        bool showSpare;

        public event Action<string>? HistoryClicked;
        public event Action<string>? PinClicked;
        public event Action? SettingsChanged;
        public event Action<string>? SpareClicked;

        // Which kind of spare battery suits the device once it is at 20% or below, or null when none does.
        public static string? SpareType(BtDevice? d)
        {
            // The pattern rejects a null device and a null level alike. A Mouse at 15 gives "aa",
            // while the same mouse at 21 gives null.
            if (d?.Level is not int l || l > 20) return null;
            switch (d.Kind)
            {
                case DeviceKind.Mouse:
                case DeviceKind.Keyboard: return "aa";
                case DeviceKind.Controller: return "controller";
                default: return null;
            }
        }

        public DeviceCard(Theme t) : base(t)
        {
            Span = 4;
            historyButton = Link(t, "7-day history", Glyphs.Chart);
            // Raised only when a device is bound and someone is listening.
            historyButton.Click += (_, _) => { if (HistoryClicked != null && dev != null) HistoryClicked(dev.Key); };
            alertsButton = Link(t, "Alerts", "\uEA8F");
            // Goes through the Expanded setter, which shows the editor, reloads it and re-lays out
            // the window.
            alertsButton.Click += (_, _) => { Expanded = !expanded; };
            pinButton = Link(t, string.Empty, "\uE718");
            pinButton.Click += (_, _) => { if (PinClicked != null && dev != null) PinClicked(dev.Key); };
            resetButton = Link(t, "Use the default levels", null);
            spareButton = new FlatButton(t, "Spare batteries", ButtonKind.Secondary, Glyphs.Cart);
            spareButton.Compact = true;
            spareButton.AccessibleName = "Spare batteries for this device on lanmelio.com";
            // The spare type is worked out again at click time from the current device, so a stale
            // button raises nothing once the level rises above 20.
            spareButton.Click += (_, _) => { var s = SpareType(dev); if (SpareClicked != null && s != null) SpareClicked(s); };
            spareButton.Visible = false;
            AddButton(spareButton);
            resetButton.Click += (_, _) => ResetToDefaults();

            alertsOn = new ToggleSwitch(t, "Alerts for this device");
            fullOn = new ToggleSwitch(t, "Fully charged alert");
            warn = new Stepper(t, "Low battery alert level", AppSettings.MinLevel, 60, 5, 20, false, v => v + "%", "60%");
            crit = new Stepper(t, "Critical alert level", AppSettings.MinLevel, 60, 5, 10, false, v => v + "%", "60%");
            // Turning alerts off also disables the other editor controls through EnableEditor,
            // before Changed refreshes the summary.
            alertsOn.Toggled += (_, _) => { if (!suppress && dev != null) { settings!.For(dev.Key).Alerts = alertsOn.On; EnableEditor(); Changed(); } };
            fullOn.Toggled += (_, _) => { if (!suppress && dev != null) { settings!.For(dev.Key).Full = fullOn.On; Changed(); } };
            warn.ValueChanged += (_, _) =>
            {
                if (suppress || dev == null) return;
                var s = settings!.For(dev.Key);
                s.Warn = warn.Value;
                // Keeps critical at or below warn. Lowering warn to 15 while critical is 20 pulls
                // critical down to 15 and stores it as well. If that assignment raises crit's own
                // handler, the handler finds critical no greater than warn and only stores it
                // again.
                if (crit.Value > warn.Value) { crit.Value = warn.Value; s.Critical = crit.Value; }
                Changed();
            };
            crit.ValueChanged += (_, _) =>
            {
                if (suppress || dev == null) return;
                var s = settings!.For(dev.Key);
                // Raising critical to 30 while warn is 20 snaps it back to 20.
                if (crit.Value > warn.Value) crit.Value = warn.Value;
                s.Critical = crit.Value;
                // When the device had no warn level of its own, the warn value shown is stored
                // too, so the entry holds both levels rather than critical alone.
                if (!s.Warn.HasValue) s.Warn = warn.Value;
                Changed();
            };

            // The editor controls start hidden; the Expanded setter shows them.
            foreach (Control c in new Control[] { alertsOn, fullOn, warn, crit }) { c.Visible = false; Controls.Add(c); }
            resetButton.Visible = false;
        }

        /// <summary>
        /// Null until the first Bind.
        /// </summary>
        public string? Key { get { return dev == null ? null : dev.Key; } }

        /// <summary>
        /// Builds a compact link-style button and registers it with AddButton.
        /// </summary>
        FlatButton Link(Theme t, string text, string? glyph)
        {
            var b = new FlatButton(t, text, ButtonKind.Link, glyph);
            b.Compact = true;
            AddButton(b);
            return b;
        }

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                // Returning early on an unchanged value avoids reloading the editor and asking the
                // window for a relayout.
                if (expanded == value) return;
                expanded = value;
                foreach (Control c in new Control[] { alertsOn, fullOn, warn, crit, resetButton }) c.Visible = expanded;
                // The settings may have changed while the card was collapsed, so the editor is
                // refilled from them.
                LoadEditor();
                // Expanding changes this card's height, so the window lays the cards out again.
                Relayout();
            }
        }

        // Everything the card displays arrives here.
        public void Bind(BtDevice d, AppSettings s, IList<Sample> history, bool isPinned, DateTime at)
        {
            dev = d; settings = s; now = at; pinned = isPinned;
            spark = history == null ? new List<Sample>() : history.ToList();
            est = Estimate.For(spark, d.Level, d.LevelIsLive, at);
            var tone = Look.ToneOf(d.Level, s.WarnFor(d.Key), s.CriticalFor(d.Key));
            // The border turns red only for a live reading in the Bad tone; a last-known reading
            // keeps the normal border.
            Edge = tone == Tone.Bad && d.LevelIsLive ? Palette.Line(Tone.Bad) : Palette.Border;

            bool haveLevel = d.Level.HasValue;
            showHistory = spark.Count > 0;
            // The Alerts button stays visible while the card is expanded even when the level has
            // gone, so the editor can still be collapsed.
            showAlerts = haveLevel || expanded;
            showPin = haveLevel;
            showSpare = SpareType(d) != null;
            spareButton.Visible = showSpare;
            historyButton.Visible = showHistory;
            alertsButton.Visible = showAlerts;
            pinButton.Visible = showPin;
            pinButton.Kind = ButtonKind.Link;
            pinButton.Glyph = pinned ? "\uE77A" : "\uE718";
            pinButton.AccessibleName = pinned ? "Unpin from the tray icon" : "Show this device in the tray icon";
            alertsButton.SetText(AlertSummary());
            // A collapsed editor is not refreshed here; expanding the card reloads it.
            if (expanded) LoadEditor();

            LayoutChildren();
            Invalidate();
        }

        string AlertSummary()
        {
            if (dev == null) return "Alerts";
            if (!settings!.AlertsFor(dev.Key)) return "Alerts off";
            // With warn 20, critical 10 and the full alert on, this gives "Alerts 20% · 10% ·
            // full".
            return "Alerts " + settings.WarnFor(dev.Key) + "% · " + settings.CriticalFor(dev.Key) + "%"
                 + (settings.FullFor(dev.Key) ? " · full" : "");
        }

        void LoadEditor()
        {
            if (dev == null || settings == null) return;
            // The try/finally ensures an exception while filling the controls cannot leave every
            // handler muted.
            suppress = true;
            try
            {
                alertsOn.On = settings.AlertsFor(dev.Key);
                fullOn.On = settings.FullFor(dev.Key);
                warn.Value = settings.WarnFor(dev.Key);
                crit.Value = settings.CriticalFor(dev.Key);
            }
            finally { suppress = false; }
            EnableEditor();
        }

        void EnableEditor()
        {
            // All three follow the master switch, so they are disabled whenever alerts for this
            // device are off.
            warn.Enabled = crit.Enabled = fullOn.Enabled = alertsOn.On;
            var s = settings == null || dev == null ? null : settings.Find(dev.Key);
            // Reset is enabled only when the device has a stored entry that holds its own levels.
            resetButton.Enabled = s != null && s.HasOwnLevels;
        }

        void ResetToDefaults()
        {
            if (dev == null) return;
            var s = settings!.For(dev.Key);
            // The nulls remove this device's own warn, critical and full settings; LoadEditor then
            // shows whatever WarnFor, CriticalFor and FullFor report.
            s.Warn = s.Critical = null;
            s.Full = null;
            LoadEditor();
            Changed();
        }

        /// <summary>
        /// Shared tail of every edit: refresh the summary text and enable states, re-lay out,
        /// repaint, then notify listeners.
        /// </summary>
        void Changed()
        {
            alertsButton.SetText(AlertSummary());
            EnableEditor();
            LayoutChildren();
            Invalidate();
            if (SettingsChanged != null) SettingsChanged();
        }

        // Expanding and collapsing change this card's height; tell the window so the cards below reflow.
        void Relayout()
        {
            // Only an AppWindow host is asked to reflow the other cards; under any other form,
            // only this card's own layout is redone.
            var host = FindForm() as AppWindow;
            if (host != null) host.Relayout();
            // And lay out our own children at the width we actually have.
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Measures a sample with an ascender and a descender, so the height covers any name.
        /// </summary>
        int NameHeight { get { return Ui.Measure("Ag", T.BodyBold).Height; } }

        // — Layout, in one place ———————————————————————————————————————

        // What the tile draws from; LayoutChildren places the buttons and the editor from it too.
        sealed class Geo
        {
            public int HeaderH, GaugeY, Ring, TextX, TextW, TextH;
            public int SparkY, SparkH;
            public int ButtonsY, SpareX, SpareY;
            public int EditorY, RowH, Bottom;
        }

        Geo Compute(int width)
        {
            var geo = new Geo();
            int w = Math.Max(T.S(120), width - Pad * 2);
            // The header is at least 40 scaled pixels, or the name line plus the chip below it
            // when that is taller.
            geo.HeaderH = Math.Max(T.S(40), NameHeight + T.S(5) + Ui.ChipHeight(T));
            geo.GaugeY = Pad + geo.HeaderH + T.S(14);
            geo.Ring = T.S(104);
            geo.TextX = Pad + geo.Ring + T.S(18);
            geo.TextW = Math.Max(T.S(80), width - Pad - geo.TextX);
            geo.TextH = TextBlockHeight(geo.TextW);
            // Whichever is taller of the ring and the words beside it.
            int y = geo.GaugeY + Math.Max(geo.Ring, geo.TextH);
            geo.SparkY = y + T.S(14);
            geo.SparkH = spark.Count > 0 ? T.S(34) : 0;
            // The gap under the sparkline is added only when the sparkline is drawn.
            geo.ButtonsY = geo.SparkY + geo.SparkH + (geo.SparkH > 0 ? T.S(10) : 0);
            bool anyButton = showHistory || showAlerts || showSpare;
            // The button row takes historyButton's height whenever any action button is visible.
            y = geo.ButtonsY + (anyButton ? historyButton.Height : 0);
            if (showSpare)
            {
                // The spare button goes after the visible links. With Pad 16, history 100 and
                // alerts 90 wide, it starts at 10 + 106 + 100 = 216.
                int x0 = Pad - T.S(6) + (showHistory ? historyButton.Width + T.S(6) : 0)
                                    + (showAlerts ? alertsButton.Width + T.S(10) : 0);
                // At width 300, a 90-wide spare button would end at 306, past 284, so it wraps to
                // its own row below the links and pushes y down.
                if (x0 + spareButton.Width <= width - Pad) { geo.SpareX = x0; geo.SpareY = geo.ButtonsY; }
                else { geo.SpareX = Pad; geo.SpareY = y + T.S(8); y = geo.SpareY + spareButton.Height; }
            }
            geo.RowH = T.S(40);
            geo.EditorY = y + T.S(10);
            // The editor needs a gap of 8, four rows, the reset button and 4 more. At scale 1 the
            // rows alone take 160.
            if (expanded) y = geo.EditorY + T.S(8) + geo.RowH * 4 + resetButton.Height + T.S(4);
            geo.Bottom = y + Pad - T.S(4);
            if (w < 0) geo.Bottom = 0;
            return geo;
        }

        // The little column beside the gauge: where it stands, and what the estimate says.
        List<KeyValuePair<string, Font>> TextLines()
        {
            // Each item pairs a line's text with its font. TextBlockHeight and PaintContent both
            // call this, so the measured lines and the drawn lines are the same.
            var lines = new List<KeyValuePair<string, Font>>();
            if (dev == null) return lines;
            if (!dev.Level.HasValue)
            {
                lines.Add(new KeyValuePair<string, Font>("No battery level", T.BodyBold));
                lines.Add(new KeyValuePair<string, Font>(Look.NoLevelReason(dev), T.Small));
                return lines;
            }
            lines.Add(new KeyValuePair<string, Font>(est == null ? string.Empty : est.Headline, T.BodyBold));
            if (est != null && !string.IsNullOrEmpty(est.Detail)) lines.Add(new KeyValuePair<string, Font>(est.Detail, T.Small));
            // The per-part levels are listed only when the device reports more than one part.
            if (dev.Parts.Count > 1)
                lines.Add(new KeyValuePair<string, Font>("Batteries: " + string.Join(" · ", dev.Parts.Select(p => p + "%").ToArray()), T.Small));
            string? source = Look.SourceText(dev);
            if (source != null) lines.Add(new KeyValuePair<string, Font>(source, T.Small));
            return lines;
        }

        int TextBlockHeight(int w)
        {
            int h = 0;
            // Each line adds its wrapped height plus a scaled gap of 4, the same step PaintContent
            // uses when drawing.
            foreach (var l in TextLines()) h += Ui.WrappedHeight(l.Key, l.Value, w) + T.S(4);
            return h;
        }

        public override int MeasureHeight(int width)
        {
            return Compute(width).Bottom;
        }

        // Theme on the children, then the buttons and the editor placed from Compute.
        protected override void LayoutChildren()
        {
            // Reapplies the theme to every themed child before placing anything.
            foreach (Control c in Controls)
            {
                ThemedControl? tc = c as ThemedControl;
                if (tc != null) tc.SetTheme(T);
            }

            foreach (FlatButton btn in new[] { historyButton, alertsButton, pinButton, resetButton, spareButton })
            {
                btn.Compact = true;
                btn.BackColor = Surface;
            }
            Geo geo = Compute(Width);
            // The pin sits at the top-right corner, shifted by 6 to offset the link button's inner
            // padding.
            pinButton.Location = new Point(Width - Pad - pinButton.Width + T.S(6), Pad - T.S(6));
            int x = Pad - T.S(6);
            if (showHistory)
            {
                historyButton.Location = new Point(x, geo.ButtonsY);
                x += historyButton.Width + T.S(6);
            }
            // The alerts button is placed even when it is hidden, so it is already in position
            // once Bind shows it.
            alertsButton.Location = new Point(x, geo.ButtonsY);
            if (showSpare) spareButton.Location = new Point(geo.SpareX, geo.SpareY);
            if (!expanded) return;

            int y = geo.EditorY + T.S(8);
            // This row order must match the label order drawn in PaintContent.
            foreach (Control row in new Control[] { alertsOn, warn, crit, fullOn })
            {
                // Each control is right-aligned and centred vertically in its row.
                row.Location = new Point(Width - Pad - row.Width, y + (geo.RowH - row.Height) / 2);
                y += geo.RowH;
            }
            resetButton.Location = new Point(Pad - T.S(6), y);
        }

        protected override void PaintContent(Graphics g)
        {
            if (dev == null) return;
            Geo geo = Compute(Width);
            int warnAt = settings!.WarnFor(dev.Key), critAt = settings.CriticalFor(dev.Key);
            var tone = Look.ToneOf(dev.Level, warnAt, critAt);
            // Stale means a level exists but was not read live; the icon then goes neutral and the
            // gauge is marked "last known".
            bool stale = dev.Level.HasValue && !dev.LevelIsLive;

            // Header: the icon, the name, and the connection state in words plus colour.
            var iconR = new RectangleF(Pad, Pad, T.F(40), T.F(40));
            Look.Icon(g, T, iconR, Kinds.Glyph(dev.Kind), dev.Level.HasValue && !stale ? tone : Tone.Neutral);
            int x = Pad + T.S(52);
            int right = showPin ? pinButton.Left - T.S(4) : Width - Pad;
            Ui.TextFit(g, dev.Name, T.BodyBold, Palette.Text, x, Pad - T.S(1), right - x);
            int sub = Pad + NameHeight + T.S(4);
            string state;
            Tone stateTone;
            // Precedence: no Bluetooth comes first, then a live connection, then a known
            // disconnected state, and finally plain paired when the connection state is unknown.
            if (!dev.Present) { state = "Bluetooth off"; stateTone = Tone.Warn; }
            else if (dev.IsConnected) { state = "Connected"; stateTone = Tone.Good; }
            else if (dev.Connected.HasValue) { state = "Not connected"; stateTone = Tone.Neutral; }
            else { state = "Paired"; stateTone = Tone.Neutral; }
            int after = Ui.Chip(g, T, state, stateTone, x, sub);
            string detail = Kinds.Label(dev.Kind);
            if (!dev.IsConnected)
            {
                DateTime? last = dev.LastConnected;
                var entry = settings!.Find(dev.Key);
                // The newer of the device's own last connection and the stored LastSeen time wins.
                if (entry != null && entry.LastSeen.HasValue && (!last.HasValue || entry.LastSeen.Value > last.Value)) last = entry.LastSeen;
                if (last.HasValue) detail = "seen " + Txt.Ago(last.Value, now);
            }
            Ui.TextFit(g, detail, T.Small, Palette.Muted, x + after + T.S(8), sub + T.S(3), Width - Pad - (x + after + T.S(8)));

            // Gauge + the little column beside it.
            var ring = new RectangleF(Pad, geo.GaugeY, geo.Ring, geo.Ring);
            Look.Gauge(g, T, ring, dev.Level, tone, stale, stale ? "last known" : null);
            // The text column is centred against the ring. When the text is taller than the ring,
            // it starts at the ring's top instead.
            int ty = geo.GaugeY + Math.Max(0, (geo.Ring - geo.TextH) / 2);
            bool first = true;
            foreach (var line in TextLines())
            {
                int h = Ui.WrappedHeight(line.Key, line.Value, geo.TextW);
                // Only the headline can take the Bad ink, and only for a live Bad reading; every
                // later line is muted.
                var col = first
                    ? (dev.Level.HasValue && tone == Tone.Bad && !stale ? Palette.Ink(Tone.Bad) : Palette.Text)
                    : Palette.Muted;
                Ui.Wrapped(g, line.Key, line.Value, col, new Rectangle(geo.TextX, ty, geo.TextW, h));
                ty += h + T.S(4);
                first = false;
            }

            // Sparkline: the last seven days, with the low-battery level drawn across it.
            if (geo.SparkH > 0)
            {
                var area = new Rectangle(Pad, geo.SparkY, Width - Pad * 2, geo.SparkH);
                var colour = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);
                // A stale sparkline is blended 35% toward white.
                if (stale) colour = Palette.Blend(colour, Color.White, 0.35);
                // The window runs from HistoryStore.ShowDays before the time passed to Bind up to
                // that time, and the warn level is drawn across it.
                Look.Spark(g, T, area, spark, now.AddDays(-HistoryStore.ShowDays), now, colour,
                    dev.LevelIsLive, warnAt);
            }

            // The inline editor's labels; the switches and steppers sit at the right of each row.
            if (expanded)
            {
                int y = geo.EditorY;
                using (var pen = new Pen(Palette.Track, 1f)) g.DrawLine(pen, Pad, y, Width - Pad, y);
                y += T.S(8);
                foreach (string label in new[] { "Alerts for this device", "Low battery alert at", "Critical alert at", "Fully charged alert" })
                {
                    var labelSize = Ui.Measure(label, T.Body);
                    // Labels go faint while alerts are off, except the master switch's own label.
                    // The width leaves 130 scaled pixels free for the control on the right.
                    Ui.TextFit(g, label, T.Body, alertsOn.On || label == "Alerts for this device" ? Palette.Text : Palette.Faint,
                        Pad, y + (geo.RowH - labelSize.Height) / 2, Width - Pad * 2 - T.S(130));
                    y += geo.RowH;
                }
            }
        }
    }

    // One battery reading of one device at one moment.
    internal sealed class Sample
    {
        /// <summary>
        /// A reading cannot be changed after construction; every setter is private.
        /// </summary>
        public Sample(DateTime time, string key, int level, bool connected)
        {
            Time = time;
            Key = key;
            Level = level;
            Connected = connected;
        }
        public DateTime Time { get; private set; }
        public string Key { get; private set; }
        public int Level { get; private set; }
        public bool Connected { get; private set; }
    }
}
