using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // The settings every device shares: default alert levels, quiet hours, the notification area,
    // starting with Windows, and two buttons. Each change goes straight into the bound settings.
    internal sealed class SettingsCard : CardBase
    {
        readonly Stepper warn;
        readonly Stepper crit;
        readonly ToggleSwitch fullOn;
        readonly ToggleSwitch quietOn;
        readonly Stepper quietFrom;
        readonly Stepper quietTo;
        readonly ToggleSwitch trayOn;
        readonly ToggleSwitch startOn;
        readonly FlatButton testButton;
        readonly FlatButton btButton;
        // The rows top to bottom; PaintContent draws Labels[i] beside rows[i].
        readonly Control[] rows;
        static readonly string[] Labels =
        {
            "Default low alert at", "Default critical alert at", "Fully charged alert",
            "Quiet hours", "From", "To",
            "Keep running in the notification area", "Start with Windows",
        };
        AppSettings settings;
        string startupDetail;
        bool suppress;

        public event Action SettingsChanged;
        public event Action TestClicked;
        public event Action BluetoothSettingsClicked;
        public event Action<bool> StartupToggled;

        public SettingsCard(Theme t) : base(t)
        {
            Title = "Settings";
            TitleNote = "for all devices";
            Span = 4;
            warn = new Stepper(t, "Default low battery alert level", AppSettings.MinLevel, 60, 5, 20, false, v => v + "%", "60%");
            crit = new Stepper(t, "Default critical alert level", AppSettings.MinLevel, 60, 5, 10, false, v => v + "%", "60%");
            fullOn = new ToggleSwitch(t, "Fully charged alert");
            quietOn = new ToggleSwitch(t, "Quiet hours");
            // Minutes since midnight in half hours; one step past 23:30 wraps to 00:00.
            quietFrom = new Stepper(t, "Quiet hours from", 0, 1410, 30, 22 * 60, true, Clock, "00:00");
            quietTo = new Stepper(t, "Quiet hours to", 0, 1410, 30, 7 * 60, true, Clock, "00:00");
            trayOn = new ToggleSwitch(t, "Keep running in the notification area");
            startOn = new ToggleSwitch(t, "Start with Windows");
            // Nothing is known about startup until the first SetStartup.
            startOn.Enabled = false;
            rows = new Control[] { warn, crit, fullOn, quietOn, quietFrom, quietTo, trayOn, startOn };
            foreach (Control c in rows) Controls.Add(c);

            warn.ValueChanged += (_, _) =>
            {
                if (suppress || settings == null) return;
                settings.Warn = warn.Value;
                // The low level may not fall below critical: critical follows it down.
                if (crit.Value > warn.Value) { crit.Value = warn.Value; settings.Critical = crit.Value; }
                Changed();
            };
            crit.ValueChanged += (_, _) =>
            {
                if (suppress || settings == null) return;
                // Critical is capped at the low level.
                if (crit.Value > warn.Value) crit.Value = warn.Value;
                settings.Critical = crit.Value;
                Changed();
            };
            fullOn.Toggled += (_, _) => { if (!suppress && settings != null) { settings.FullAlert = fullOn.On; Changed(); } };
            quietOn.Toggled += (_, _) => { if (!suppress && settings != null) { settings.QuietOn = quietOn.On; Changed(); } };
            quietFrom.ValueChanged += (_, _) => { if (!suppress && settings != null) { settings.QuietFrom = quietFrom.Value; Changed(); } };
            quietTo.ValueChanged += (_, _) => { if (!suppress && settings != null) { settings.QuietTo = quietTo.Value; Changed(); } };
            trayOn.Toggled += (_, _) => { if (!suppress && settings != null) { settings.KeepInTray = trayOn.On; Changed(); } };
            startOn.Toggled += (_, _) =>
            {
                if (suppress) return;
                // Stays disabled until the answer comes back through SetStartup.
                startOn.Enabled = false;
                Invalidate();
                if (StartupToggled != null) StartupToggled(startOn.On);
            };

            testButton = new FlatButton(t, "Send a test notification", ButtonKind.Secondary, "\uEA8F");
            testButton.Click += (_, _) => { if (TestClicked != null) TestClicked(); };
            btButton = new FlatButton(t, "Bluetooth settings", ButtonKind.Secondary, Glyphs.Bluetooth);
            btButton.Click += (_, _) => { if (BluetoothSettingsClicked != null) BluetoothSettingsClicked(); };
            foreach (FlatButton b in new[] { testButton, btButton }) { b.Compact = true; AddButton(b); }
        }

        static string Clock(int minutes)
        {
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Called on every render: only loads the values, the controls stay.
        public void Bind(AppSettings s, bool demo)
        {
            settings = s;
            // Keeps the handlers from writing the loaded values back or raising SettingsChanged.
            suppress = true;
            try
            {
                warn.Value = s.Warn;
                crit.Value = s.Critical;
                fullOn.On = s.FullAlert;
                quietOn.On = s.QuietOn;
                quietFrom.Value = s.QuietFrom;
                quietTo.Value = s.QuietTo;
                trayOn.On = s.KeepInTray;
            }
            finally { suppress = false; }
            EnableRows();
            Invalidate();
        }

        // The state of starting with Windows; null (the demo) leaves the row blank and disabled.
        public void SetStartup(StartupInfo info)
        {
            suppress = true;
            try { startOn.On = info != null && info.IsOn; }
            finally { suppress = false; }
            startOn.Enabled = info != null && info.CanToggle;
            string detail = info == null || string.IsNullOrEmpty(info.Detail) ? null : info.Detail;
            if (detail != startupDetail)
            {
                startupDetail = detail;
                // The detail line changes this card's height, so the window reflows the cards.
                var host = FindForm() as AppWindow;
                if (host != null) host.Relayout();
                LayoutChildren();
            }
            Invalidate();
        }

        void EnableRows()
        {
            // The times apply only while quiet hours are on.
            quietFrom.Enabled = quietTo.Enabled = quietOn.On;
        }

        void Changed()
        {
            EnableRows();
            Invalidate();
            if (SettingsChanged != null) SettingsChanged();
        }

        // — Layout, in one place ———————————————————————————————————————

        sealed class Geo
        {
            public int RowH, DetailY, DetailW, DetailH, ButtonsY, BtX, BtY, Bottom;
            public int[] RowY = new int[0];
        }

        Geo Compute(int width)
        {
            var g = new Geo();
            g.RowH = T.S(38);
            g.RowY = new int[rows.Length];
            int y = Pad + TitleHeight;
            for (int i = 0; i < rows.Length; i++)
            {
                // A gap before the quiet hours and before the app's own rows; PaintContent draws a
                // line in it.
                if (i == 3 || i == 6) y += T.S(10);
                g.RowY[i] = y;
                y += g.RowH;
            }
            // The startup detail sits under the last row, across the card.
            g.DetailW = Math.Max(T.S(80), width - Pad * 2);
            g.DetailY = y;
            g.DetailH = startupDetail == null ? 0 : Ui.WrappedHeight(startupDetail, T.Small, g.DetailW) + T.S(4);
            g.ButtonsY = y + g.DetailH + T.S(10);
            y = g.ButtonsY + testButton.Height;
            // The second button stays beside the first if it fits, else it wraps to its own line.
            int x = Pad + testButton.Width + T.S(8);
            if (x + btButton.Width <= width - Pad) { g.BtX = x; g.BtY = g.ButtonsY; }
            else { g.BtX = Pad; g.BtY = y + T.S(8); y = g.BtY + btButton.Height; }
            g.Bottom = y + Pad;
            return g;
        }

        public override int MeasureHeight(int width)
        {
            return Compute(width).Bottom;
        }

        protected override void LayoutChildren()
        {
            foreach (Control c in Controls)
            {
                ThemedControl tc = c as ThemedControl;
                if (tc != null) tc.SetTheme(T);
            }
            foreach (FlatButton btn in new[] { testButton, btButton })
            {
                btn.Compact = true;
                btn.BackColor = Surface;
            }
            Geo b = Compute(Width);
            // Each control at the right of its row, centred in it.
            for (int i = 0; i < rows.Length; i++)
                rows[i].Location = new Point(Width - Pad - rows[i].Width, b.RowY[i] + (b.RowH - rows[i].Height) / 2);
            testButton.Location = new Point(Pad, b.ButtonsY);
            btButton.Location = new Point(b.BtX, b.BtY);
        }

        protected override void PaintContent(Graphics g)
        {
            Geo b = Compute(Width);
            using (var pen = new Pen(Palette.Track, 1f))
            {
                g.DrawLine(pen, Pad, b.RowY[3] - T.S(5), Width - Pad, b.RowY[3] - T.S(5));
                g.DrawLine(pen, Pad, b.RowY[6] - T.S(5), Width - Pad, b.RowY[6] - T.S(5));
            }
            for (int i = 0; i < rows.Length; i++)
            {
                var fb = Ui.Measure(Labels[i], T.Body);
                // The quiet hours' times are indented under their switch.
                int x = i == 4 || i == 5 ? Pad + T.S(16) : Pad;
                // A label dims with its disabled control; the startup label stays dark while it has
                // a state to show.
                bool on = rows[i].Enabled || (rows[i] == startOn && startupDetail != null);
                Ui.TextFit(g, Labels[i], T.Body, on ? Palette.Text : Palette.Faint,
                    x, b.RowY[i] + (b.RowH - fb.Height) / 2, Width - Pad - rows[i].Width - T.S(8) - x);
            }
            if (startupDetail != null)
                Ui.Wrapped(g, startupDetail, T.Small, Palette.Muted, new Rectangle(Pad, b.DetailY, b.DetailW, b.DetailH));
        }
    }
}
