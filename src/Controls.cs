/*
 * Provides a hand-drawn numeric stepper control, a holder for everything the UI reads, a generator
 * of sample data, and helpers that turn battery levels into tones, text and drawings. The stepper
 * keeps one integer inside its range by clamping or wrapping it. Mouse, held-button repeat,
 * focused wheel and arrow keys all go through one step routine, which raises ValueChanged; setting
 * Value from code does not raise it. The sample generator fills the data holder with devices,
 * per-device settings and a synthetic week of history for each device. The drawing helpers pick a
 * colour from a tone, and warn and crit thresholds map each level to a tone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // Number up/down: minus and plus zones on either side of the value, drawn by hand
    // instead of the Windows spin box. Wider than tall, so it fits in a row.
    sealed class Stepper : ThemedControl
    {
        /// <summary>
        /// Inclusive bounds and the amount one press moves the value. With wrap set, going past one
        /// end comes back in at the other end instead of stopping.
        /// </summary>
        readonly int min, max, step;
        readonly bool wrap;
        /// <summary>
        /// format turns the value into the shown and accessible text. widest is only measured, so
        /// the control's width does not change as the value changes.
        /// </summary>
        readonly Func<int, string> format;
        readonly string widest;
        /// <summary>
        /// Auto-repeat while a zone is held: started on mouse down, stopped on mouse up or leave.
        /// </summary>
        readonly System.Windows.Forms.Timer repeat;
        int value;
        int pressed;                // zone held: -1 down, 1 up, 0 none
        /// <summary>
        /// Zone under the pointer, coded like pressed. It drives the zone highlight and the hand
        /// cursor.
        /// </summary>
        int hoverZone;
        public event EventHandler ValueChanged;

        /// <summary>
        /// The starting value is stored as given. Only later changes pass through Clamp.
        /// </summary>
        public Stepper(Theme t, string name, int min, int max, int step, int value, bool wrap, Func<int, string> format, string widest)
            : base(t)
        {
            this.min = min; this.max = max; this.step = step; this.wrap = wrap;
            this.format = format; this.widest = widest; this.value = value;
            AccessibleName = name;
            AccessibleRole = AccessibleRole.SpinButton;
            repeat = new System.Windows.Forms.Timer();
            // The first tick comes after the 420 ms set on mouse down. From then on ticks come
            // every 70 ms, so holding a zone steps slowly at first and then fast.
            repeat.Tick += (s, e) => { repeat.Interval = 70; if (pressed != 0) Change(pressed); };
            Size = Measure();
        }

        public int Value
        {
            get { return value; }
            // Clamps the new value and notifies accessibility clients if a window handle exists.
            // Unlike Change it does not raise ValueChanged.
            set
            {
                int v = Clamp(value);
                if (v == this.value) return;
                this.value = v;   // no event: the caller already knows
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                Invalidate();
            }
        }
        /// <summary>
        /// With wrap, the span includes one extra step so the ends are a step apart. For example
        /// min 0, max 55, step 5 gives span 60: 60 becomes 0 and -5 becomes 55. Without wrap the
        /// value saturates at the bounds.
        /// </summary>
        int Clamp(int v)
        {
            if (wrap)
            {
                int span = max - min + step;
                while (v > max) v -= span;
                while (v < min) v += span;
                return v;
            }
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// Shared path for clicks, timer ticks, the wheel and keys. It does nothing while disabled.
        /// At a bound without wrap the clamped value equals the old one, so no repaint or event
        /// happens.
        /// </summary>
        void Change(int direction)
        {
            if (!Enabled) return;
            int v = Clamp(value + direction * step);
            if (v == value) return;
            value = v;
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Width is two button zones, the widest text and S(10) of padding. The height is fixed at
        /// S(30).
        /// </summary>
        public override Size Measure()
        {
            int w = Ui.Measure(widest, Theme.BodyBold).Width;
            return new Size(ZoneWidth * 2 + w + Theme.S(10), Theme.S(30));
        }
        int ZoneWidth { get { return Theme.S(28); } }
        /// <summary>
        /// The left ZoneWidth pixels step down and the right ZoneWidth pixels step up. The middle
        /// returns 0, so a click there only takes focus.
        /// </summary>
        int ZoneAt(Point p)
        {
            if (p.X < ZoneWidth) return -1;
            if (p.X >= Width - ZoneWidth) return 1;
            return 0;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            // Taking focus lets the wheel and arrow keys act on this control afterwards.
            Focus();
            pressed = ZoneAt(e.Location);
            if (pressed != 0)
            {
                // One immediate step, then the timer takes over if the button is still held after
                // 420 ms.
                Change(pressed);
                repeat.Interval = 420;
                repeat.Start();
            }
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = 0; repeat.Stop(); Invalidate(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int z = ZoneAt(e.Location);
            if (z != hoverZone) { hoverZone = z; Cursor = z != 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        /// <summary>
        /// Leaving clears the press and stops the timer, so dragging out of the control does not
        /// keep stepping.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hoverZone = 0; pressed = 0; repeat.Stop(); base.OnMouseLeave(e); }

        // Wheel only when focused, so scrolling past it doesn't change the value
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Unfocused: the base handles the wheel and the value is untouched. Focused: any
            // positive delta is one step up, whatever its size.
            if (!Focused) { base.OnMouseWheel(e); return; }
            Change(e.Delta > 0 ? 1 : -1);
            // Marking the event handled keeps a scrolling parent from also acting on this wheel
            // turn.
            var he = e as HandledMouseEventArgs;
            if (he != null) he.Handled = true;
        }
        /// <summary>
        /// Arrow keys would normally move focus; claiming them delivers them to OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up: case Keys.Right: Change(1); e.Handled = true; break;
                case Keys.Left: case Keys.Down: Change(-1); e.Handled = true; break;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            // The half-pixel inset puts the 1-pixel outline on whole pixels.
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float r = Theme.F(8);
            Ui.Fill(g, Enabled ? Palette.Card : Palette.GreySoft, box, r);
            if (Enabled && hoverZone != 0)
            {
                // The zone highlight is clipped to the rounded outline so it keeps the corners. It
                // uses Track while that zone is pressed and Hover otherwise.
                using (GraphicsPath clip = Ui.Rounded(box, r))
                {
                    // Saving and restoring the state removes the clip before the outline and
                    // glyphs are drawn.
                    GraphicsState st = g.Save();
                    g.SetClip(clip);
                    using (SolidBrush b = new SolidBrush(pressed == hoverZone ? Palette.Track : Palette.Hover))
                        g.FillRectangle(b, hoverZone < 0 ? 0 : Width - ZoneWidth, 0, ZoneWidth, Height);
                    g.Restore(st);
                }
            }
            Ui.Stroke(g, Hover && Enabled ? Palette.Faint : Palette.Border, 1f, box, r);
            Color ink = Enabled ? Palette.Muted : Palette.Faint;
            float cy = Height / 2f;
            float arm = Theme.F(4.5);
            using (Pen p = new Pen(ink, Math.Max(1.2f, Theme.F(1.6))))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // The minus is one horizontal stroke centred in the left zone. The plus adds a
                // vertical stroke centred in the right zone.
                float dx = ZoneWidth / 2f;
                g.DrawLine(p, dx - arm, cy, dx + arm, cy);
                float ux = Width - ZoneWidth / 2f;
                g.DrawLine(p, ux - arm, cy, ux + arm, cy);
                g.DrawLine(p, ux, cy - arm, ux, cy + arm);
            }
            string text = format(value);
            Size sz = Ui.Measure(text, Theme.BodyBold);
            Ui.TextAt(g, text, Theme.BodyBold, Enabled ? Palette.Text : Palette.Faint,
                      (Width - sz.Width) / 2, (Height - sz.Height) / 2);
            // The focus ring is inset by F(2), with its corner radius reduced to match.
            FocusRing(g, new RectangleF(Theme.F(2), Theme.F(2), Width - Theme.F(4) - 1f, Height - Theme.F(4) - 1f), r - Theme.F(2));
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new StepperAccessible(this); }

        /// <summary>
        /// Screen readers get the same formatted text that is drawn. Writes to Value are ignored.
        /// </summary>
        sealed class StepperAccessible : ControlAccessibleObject
        {
            readonly Stepper owner;
            public StepperAccessible(Stepper owner) : base(owner) { this.owner = owner; }
            public override string Value { get { return owner.format(owner.value); } set { } }
        }

        protected override void Dispose(bool disposing)
        {
            // The repeat timer is owned by the control and freed with it.
            if (disposing) repeat.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Everything the UI reads, gathered in one place.</summary>
    sealed class DataSet
    {
        /// <summary>
        /// Devices and Laptop start non-null. Settings, History and Scan stay null until assigned.
        /// </summary>
        public DataSet() { Devices = new List<BtDevice>(); Laptop = new LaptopBattery(); }
        public bool Demo { get; set; }
        public AppSettings Settings { get; set; }
        public HistoryStore History { get; set; }
        public List<BtDevice> Devices { get; set; }    // already merged and sorted
        public ScanResult Scan { get; set; }
        public LaptopBattery Laptop { get; set; }
    }

    /// <summary>
    /// Sample data for screenshots without a Bluetooth adapter.
    /// Every state appears once: a charging laptop, draining devices, Windows-reported, LE-read, a cached value from a device that is off, and a disconnected device with no level.
    /// </summary>
    static class DemoData
    {
        public static DataSet Create(DateTime now)
        {
            // Drops seconds and fractions, so 14:37:52.3 becomes 14:37:00.
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);  // samples stamped on the minute

            var set = new DataSet();
            set.Demo = true;
            set.Settings = new AppSettings();
            set.Settings.Salt = "ZGVtby1zYWx0LTAwMDAwMA==";
            set.History = new HistoryStore(null);
            set.Scan = new ScanResult();
            set.Scan.Time = now;
            set.Scan.AdapterFound = true;
            set.Scan.WinRtOk = true;
            set.Laptop.Read = true;
            set.Laptop.Percent = 76;
            set.Laptop.OnAc = true;
            set.Laptop.Charging = true;

            // Arguments after the kind are level, source, connected and LE.
            var headphones = Device("demo-headphones", "Studio Headphones", DeviceKind.Headphones, 64, LevelSource.Windows, true, false);
            headphones.HasHandsFree = true;
            var buds = Device("demo-buds", "Buds Pro case", DeviceKind.Earbuds, 23, LevelSource.Gatt, true, true);
            buds.HasGattBattery = true;
            var mouse = Device("demo-mouse", "Travel Mouse", DeviceKind.Mouse, 9, LevelSource.Gatt, true, true);
            mouse.HasGattBattery = true;
            var keyboard = Device("demo-keyboard", "Slim Keyboard", DeviceKind.Keyboard, 81, LevelSource.Windows, true, true);
            // Disconnected but with a cached level, which exercises the GattCached text.
            var pad = Device("demo-controller", "Wireless Controller", DeviceKind.Controller, 45, LevelSource.GattCached, false, true);  // off, last value kept
            pad.HasGattBattery = true;
            // No level, so Device forces the source to None.
            var speaker = Device("demo-speaker", "Party Speaker", DeviceKind.Speaker, null, LevelSource.None, false, false);
            speaker.LastConnected = now.AddDays(-2).AddHours(-3);

            // Arguments after the level are the active test, percent per active hour, percent per
            // idle hour, the charge low point and the seed. Headphones drain about 7% per hour in
            // three daily listening windows.
            Generate(set.History, headphones.Key, now, 64, t => In(t, 8.5, 10) || In(t, 13, 14.5) || In(t, 19, 20.5), 7, 0.10, 17, seed: 1);
            Generate(set.History, buds.Key, now, 23, t => In(t, 7.5, 8) || In(t, 12.5, 13) || In(t, 18.0, 18.5), 8, 0.05, 30, seed: 2);
            Generate(set.History, mouse.Key, now, 9, t => Weekday(t) && In(t, 9, 17.5), 0.3, 0.01, 95, seed: 3);
            Generate(set.History, keyboard.Key, now, 81, t => Weekday(t) && In(t, 9, 17.5), 0.15, 0.01, 95, seed: 4);
            // The controller is off, so its history ends at its last evening session instead of
            // now.
            DateTime padLastUse = LastActive(now, t => In(t, 20, 22));
            Generate(set.History, pad.Key, padLastUse, 45, t => In(t, 20, 22), 9, 0.05, 20, seed: 5);
            pad.LastConnected = padLastUse;            // last connected when last used

            set.Devices.AddRange(new[] { headphones, buds, mouse, keyboard, pad, speaker });
            // Copies each device into its settings entry so stored name, kind and last level
            // match. Connected devices count as seen now, others at LastConnected, which is why
            // pad.LastConnected is set before this loop.
            foreach (BtDevice d in set.Devices)
            {
                DeviceSettings s = set.Settings.For(d.Key);
                s.Name = d.Name;
                s.Kind = d.Kind;
                s.LastLevel = d.Level;
                s.LastSeen = d.IsConnected ? now : d.LastConnected;
            }
            // The mouse has already fired both alerts, so the low state has something to show.
            set.Settings.For(mouse.Key).CritFired = true;
            set.Settings.For(mouse.Key).WarnFired = true;
            // Warn 25 with a level of 23 puts the buds in the warning band under ToneOf, as long
            // as their crit threshold is below 23.
            set.Settings.For(buds.Key).Warn = 25;      // per-device override
            set.Settings.For(buds.Key).WarnFired = true;
            return set;
        }

        /// <summary>
        /// When level is null the given source is replaced by None. IsClassic is always the
        /// opposite of le.
        /// </summary>
        static BtDevice Device(string key, string name, DeviceKind kind, int? level, LevelSource src, bool connected, bool le)
        {
            return new BtDevice
            {
                Key = key, Name = name, Kind = kind, Level = level,
                Source = level == null ? LevelSource.None : src,
                Connected = connected, Present = true, IsLe = le, IsClassic = !le
            };
        }

        /// <summary>
        /// Hours are fractional and the window is half-open: 8.5 means 8:30, and In(10:00, 8.5, 10)
        /// is false.
        /// </summary>
        static bool In(DateTime t, double fromHour, double toHour)
        {
            double h = t.Hour + t.Minute / 60.0;
            return h >= fromHour && h < toHour;
        }
        static bool Weekday(DateTime t) { return t.DayOfWeek != DayOfWeek.Saturday && t.DayOfWeek != DayOfWeek.Sunday; }

        delegate bool Active(DateTime t);

        /// <summary>
        /// Steps back from now in 20-minute steps, staying within three days. It falls back to
        /// three hours ago when no step is active.
        /// </summary>
        static DateTime LastActive(DateTime now, Active active)
        {
            for (DateTime t = now; t > now.AddDays(-3); t = t.AddMinutes(-20)) if (active(t)) return t;
            return now.AddHours(-3);
        }

        /// <summary>Made-up week of history, built backwards from the current level: going back in time the level rises by the hourly rate (faster while in use, with some jitter), and when it reaches 100 a short charge from a low point is inserted. Only level changes, connection changes and every 30 minutes of connected time are stored.</summary>
        static void Generate(HistoryStore h, string key, DateTime end, int endLevel, Active active, double perActiveHour, double perIdleHour, int chargeLow, int seed)
        {
            // A fixed seed makes each device's history the same on every run.
            var rnd = new Random(seed * 7919);
            var samples = new List<Sample>();
            double level = endLevel;
            DateTime start = end.AddDays(-7);
            // Walks backwards in 20-minute steps, so hourly rates are divided by 3 and scaled by a
            // jitter of 0.85 to 1.15. At 7% per active hour that is about 2.3 points per step.
            for (DateTime t = end; t > start; t = t.AddMinutes(-20))
            {
                bool a = active(t);
                samples.Add(new Sample(t, key, (int)Math.Round(Math.Min(100, level)), a));
                level += (a ? perActiveHour : perIdleHour) / 3.0 * (0.85 + rnd.NextDouble() * 0.3);
                // Going back, a level that reaches 100 means a charge just ended. Up to five
                // earlier samples ramp from 100 down to low. With low 17 they read 100, 79, 58,
                // 38, 17, which become 17 to 100 once reversed. The walk then continues from low.
                if (level >= 100)
                {
                    // rnd.Next(-4, 5) gives -4 to 4, so the low point varies by up to 4 either way
                    // and never goes below 5.
                    int low = Math.Max(5, chargeLow + rnd.Next(-4, 5));
                    for (int i = 0; i < 5 && t.AddMinutes(-20) > start; i++)
                    {
                        t = t.AddMinutes(-20);
                        samples.Add(new Sample(t, key, (int)Math.Round(100 - (100 - low) * (double)i / 4), true));
                    }
                    level = low;
                }
            }
            // Samples were collected newest first; this puts them in time order before filtering.
            samples.Reverse();
            Sample last = null;
            foreach (Sample s in samples)
            {
                // A sample is kept if it is the first one, changes level or connection, or comes
                // at least 30 connected minutes after the last kept sample. Idle stretches at one
                // level collapse to a single entry.
                if (last == null || last.Level != s.Level || last.Connected != s.Connected
                    || (s.Connected && (s.Time - last.Time).TotalMinutes >= 30))
                {
                    h.Add(s);
                    last = s;
                }
            }
        }
    }

    /// <summary>
    /// Classifies readings into the shared tones and draws the level.
    /// </summary>
    static class Look
    {
        /// <summary>
        /// Crit is tested first and both tests are inclusive. With warn 20 and crit 10: 10 is Bad,
        /// 20 is Warn, 21 is Good, and null is Neutral.
        /// </summary>
        public static Tone ToneOf(int? level, int warn, int crit)
        {
            if (level == null) return Tone.Neutral;
            if (level <= crit) return Tone.Bad;
            if (level <= warn) return Tone.Warn;
            return Tone.Good;
        }

        /// <summary>Ring filled to the level, the number and a percent sign in the middle, and an optional caption below.</summary>
        public static void Gauge(Graphics g, Theme t, RectangleF box, int? level, Tone tone, bool stale, string under)
        {
            // The ring is inset by half the stroke so the thick stroke stays inside box. Neutral
            // is drawn in the Info colour, and stale readings are blended 45% toward white.
            float stroke = t.F(10);
            RectangleF ring = new RectangleF(box.X + stroke / 2f, box.Y + stroke / 2f,
                box.Width - stroke, box.Height - stroke);
            Color c = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);
            if (stale) c = Palette.Blend(c, Color.White, 0.45);
            Ui.Ring(g, ring, level == null ? 0 : level.Value / 100.0, c, stroke);
            float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
            if (level == null)
            {
                Size sz = Ui.Measure("—", t.Big);
                Ui.TextAt(g, "—", t.Big, Palette.Faint, (int)(cx - sz.Width / 2f), (int)(cy - sz.Height / 2f));
            }
            else
            {
                string num = level.Value.ToString(CultureInfo.InvariantCulture);
                Size ns = Ui.Measure(num, t.Big);
                Size ps = Ui.Measure("%", t.BodyBold);
                // Centre the number+% pair, not the bare number.
                int pairW = ns.Width - t.S(7) + ps.Width;
                int nx = (int)(cx - pairW / 2f);
                int ny = (int)(cy - ns.Height / 2f - t.F(2));
                // Stale readings use muted ink. Bad and Warn use their tone's ink, and anything
                // else uses normal text colour.
                Color ink = stale ? Palette.Muted
                    : (tone == Tone.Bad || tone == Tone.Warn ? Palette.Ink(tone) : Palette.Text);
                Ui.TextAt(g, num, t.Big, ink, nx, ny);
                Ui.TextAt(g, "%", t.BodyBold, stale ? Palette.Faint : Palette.Muted,
                    nx + ns.Width - t.S(7), ny + ns.Height - ps.Height - t.S(6));
            }
            if (!string.IsNullOrEmpty(under))
            {
                Size us = Ui.Measure(under, t.Small);
                Ui.TextAt(g, under, t.Small, Palette.Faint,
                    (int)(cx - us.Width / 2f), (int)(box.Bottom - us.Height + t.F(1)));
            }
        }

        /// <summary>Glyph in a soft circle.</summary>
        public static void Icon(Graphics g, Theme t, RectangleF r, string glyph, Tone tone)
        {
            // The circle's radius is half the width of r. Without a large icon font only the
            // circle is drawn.
            Ui.Dot(g, Palette.Soft(tone == Tone.Neutral ? Tone.Info : tone), r.X + r.Width / 2f, r.Y + r.Height / 2f, r.Width / 2f);
            if (t.IconsLarge == null) return;
            Size sz = Ui.Measure(glyph, t.IconsLarge);
            Ui.TextAt(g, glyph, t.IconsLarge, Palette.Ink(tone == Tone.Neutral ? Tone.Info : tone),
                (int)(r.X + (r.Width - sz.Width) / 2f), (int)(r.Y + (r.Height - sz.Height) / 2f + t.F(1)));
        }

        /// <summary>Where the number came from; null when there is no source.</summary>
        public static string SourceText(BtDevice d)
        {
            // The Windows and cached texts differ by whether the device is connected now. Other
            // sources give null, so callers can leave the line out.
            switch (d.Source)
            {
                case LevelSource.Windows: return d.IsConnected ? "Reported by Windows" : "Last level Windows saw";
                case LevelSource.Gatt: return "Read from the device (LE battery service)";
                case LevelSource.GattCached: return d.IsConnected ? "Last value Windows saw (device not answering)" : "Last value Windows saw";
                default: return null;
            }
        }
        /// <summary>
        /// Reasons are tried in order and the first match wins. For example, an absent device
        /// reports Bluetooth being off even if it is also a speaker.
        /// </summary>
        public static string NoLevelReason(BtDevice d)
        {
            if (!d.Present) return "Bluetooth is off or the adapter is unplugged, so Windows can't reach it.";
            // The Connected != null check means an unknown connection state falls through to the
            // later reasons.
            if (!d.IsConnected && d.Connected != null)
                return "Not connected. Windows reads the level only while it is connected: turn it on and wait a minute.";
            if (d.HasGattBattery && !string.IsNullOrEmpty(d.GattNote))
                return "It has a battery service, but " + d.GattNote + ".";
            if (d.Kind == DeviceKind.Speaker)
                return "Many speakers don't send their battery level to a PC, only to the maker's phone app.";
            if (d.IsClassic && !d.HasHandsFree && (d.Kind == DeviceKind.Headphones || d.Kind == DeviceKind.Earbuds || d.Kind == DeviceKind.Headset))
                return "It's connected for music only. Headphones send their level through the hands-free (call) service: check it's turned on.";
            return "This device doesn't report its battery level to Windows.";
        }

        /// <summary>Step chart of the samples over the time range, filled below the line, with a baseline and an optional dashed warning line.</summary>
        public static void Spark(Graphics g, Theme t, Rectangle r, IList<Sample> samples, DateTime from, DateTime to, Color color, bool extendToEnd, int? warn)
        {
            // Nothing is drawn for an empty list or a box smaller than 10 by 6. The one-second
            // minimum span keeps X from dividing by zero. Times are clamped into the range and
            // levels into 0 to 100.
            if (samples == null || samples.Count == 0 || r.Width < 10 || r.Height < 6) return;
            double span = Math.Max(1, (to - from).TotalSeconds);
            Func<DateTime, float> X = d => r.Left + (float)(Math.Max(0, Math.Min(span, (d - from).TotalSeconds)) / span * r.Width);
            Func<int, float> Y = v => r.Bottom - (float)(Math.Max(0, Math.Min(100, v)) / 100.0 * r.Height);
            using (Pen guide = new Pen(Palette.Track, 1f)) g.DrawLine(guide, r.Left, r.Bottom, r.Right, r.Bottom);
            if (warn != null)
                using (Pen w = new Pen(Palette.Line(Tone.Warn), 1f) { DashStyle = DashStyle.Dash })
                    g.DrawLine(w, r.Left, Y(warn.Value), r.Right, Y(warn.Value));
            {
                var pts = new List<PointF>();
                for (int i = 0; i < samples.Count; i++)
                {
                    Sample s = samples[i];
                    // Each sample after the first adds a point at its time with the previous
                    // height, then one at its own level. So (t0,50),(t1,40) draws flat at 50 until
                    // t1 and then drops to 40.
                    if (pts.Count > 0) pts.Add(new PointF(X(s.Time), pts[pts.Count - 1].Y));
                    pts.Add(new PointF(X(s.Time), Y(s.Level)));
                }
                // Holds the last level out to the right edge, for a reading that still holds now.
                if (extendToEnd) pts.Add(new PointF(r.Right, pts[pts.Count - 1].Y));

                // A single sample has no line to draw, so it is shown as a dot.
                if (pts.Count == 1) { Ui.Dot(g, color, pts[0].X, pts[0].Y, t.F(2.5)); return; }
                using (GraphicsPath fill = new GraphicsPath())
                {
                    // The fill runs from the baseline up the first point, along the steps and down
                    // the last point, then closes along the baseline. It is painted at alpha 34
                    // under the full-colour line.
                    fill.AddLine(pts[0].X, r.Bottom, pts[0].X, pts[0].Y);
                    fill.AddLines(pts.ToArray());
                    fill.AddLine(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, pts[pts.Count - 1].X, r.Bottom);
                    fill.CloseFigure();
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(34, color))) g.FillPath(b, fill);
                }
                using (Pen p = new Pen(color, t.F(1.8)) { LineJoin = LineJoin.Round }) g.DrawLines(p, pts.ToArray());
            }
        }
    }
}
