/*
 * Paints this PC's battery as an icon, a "Laptop battery" or "Desktop" chip, a ring gauge and two
 * lines of status text, with one link button that raises AnalyzerClicked. Bind swaps in a new
 * battery snapshot, updates the button text, re-lays out and repaints. MeasureHeight and
 * PaintContent work out the header and text block heights the same way, so the painted content and
 * the bottom-pinned button fit the measured card.
 */
using System;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    /// <summary>The card for this PC's own battery, shown only on a laptop. Its buttons
    /// belong to the card, not the window.</summary>
    internal sealed class LaptopCard : CardBase
    {
        /// <summary>
        /// Starts with an empty instance so painting before the first Bind has something to read.
        /// </summary>
        private LaptopBattery battery = new LaptopBattery();
        private readonly FlatButton analyzer;

        public event Action AnalyzerClicked;

        public LaptopCard(Theme t) : base(t)
        {
            Span = 4;
            analyzer = new FlatButton(t, "Check its health in Battery Analyzer", ButtonKind.Link, Glyphs.Globe);
            analyzer.Compact = true;
            analyzer.Click += delegate { if (AnalyzerClicked != null) AnalyzerClicked(); };
            AddButton(analyzer);
        }

        public void Bind(LaptopBattery b)
        {
            // A null battery is treated as a fresh, empty LaptopBattery.
            battery = b ?? new LaptopBattery();
            analyzer.SetText(battery.HasBattery ? "Check its health in Battery Analyzer" : "Battery Analyzer for laptops");
            LayoutChildren();
            Invalidate();
        }

        private int Ring { get { return T.S(104); } }

        private string Line1
        {
            // Charging is checked before OnAc, so "Plugged in" means on mains power but not
            // charging.
            get
            {
                if (!battery.HasBattery) return "No battery";
                if (battery.Charging) return "Charging";
                if (!battery.OnAc) return "On battery";
                return "Plugged in";
            }
        }

        private string Line2
        {
            get
            {
                if (!battery.HasBattery) return "This PC runs on mains power. On a laptop this card shows its own battery too.";
                return "Wear, capacity and charge cycles of this laptop's own battery are in Battery Analyzer.";
            }
        }

        /// <summary>
        /// Width of the text column right of the ring, never below T.S(80).
        /// </summary>
        private int TextW(int width) { return Math.Max(T.S(80), width - Pad * 2 - Ring - T.S(18)); }

        public override int MeasureHeight(int width)
        {
            int head = Math.Max(T.S(40), Ui.Measure("Ag", T.BodyBold).Height + T.S(5) + Ui.ChipHeight(T));
            int text = Ui.Measure("Ag", T.BodyBold).Height + T.S(4) + Ui.WrappedHeight(Line2, T.Small, TextW(width));
            // The body is as tall as the ring or the text block, whichever is taller; the final
            // -T.S(4) matches the button being placed T.S(4) below the usual bottom padding.
            return Pad + head + T.S(14) + Math.Max(Ring, text) + T.S(14) + analyzer.Height + Pad - T.S(4);
        }

        protected override void LayoutChildren()
        {
            analyzer.SetTheme(T);
            analyzer.Compact = true;
            analyzer.BackColor = Surface;
            // Shifted left by T.S(6) and pinned to the bottom edge.
            analyzer.Location = new Point(Pad - T.S(6), Height - Pad + T.S(4) - analyzer.Height);
        }

        protected override void PaintContent(Graphics g)
        {
            // Percent is only read when a battery exists. Example: 15% unplugged is Warn, 15%
            // plugged in is Good, 50% unplugged is Info.
            Tone tone = !battery.HasBattery ? Tone.Neutral
                : battery.Percent.Value <= 20 && !battery.OnAc ? Tone.Warn
                : battery.Charging || battery.OnAc ? Tone.Good : Tone.Info;
            Look.Icon(g, T, new RectangleF(Pad, Pad, T.F(40), T.F(40)), Glyphs.Computer,
                battery.HasBattery ? Tone.Info : Tone.Neutral);

            int tx = Pad + T.S(52);
            int h1 = Ui.Measure("Ag", T.BodyBold).Height;
            Ui.TextFit(g, "This PC", T.BodyBold, Palette.Text, tx, Pad - T.S(1), Width - Pad - tx);
            Ui.Chip(g, T, battery.HasBattery ? "Laptop battery" : "Desktop",
                battery.HasBattery ? Tone.Info : Tone.Neutral, tx, Pad + h1 + T.S(4));

            int head = Math.Max(T.S(40), h1 + T.S(5) + Ui.ChipHeight(T));
            int top = Pad + head + T.S(14);
            // Info is drawn as Good, so the ring shows only Warn, Good or Neutral.
            Look.Gauge(g, T, new RectangleF(Pad, top, Ring, Ring), battery.Percent,
                tone == Tone.Info ? Tone.Good : tone, false, null);

            int tx2 = Pad + Ring + T.S(18);
            int w = TextW(Width);
            int blockH = h1 + T.S(4) + Ui.WrappedHeight(Line2, T.Small, w);
            // The text block is centred beside the ring, but never starts above the ring's top.
            int ty = top + Math.Max(0, (Ring - blockH) / 2);
            Ui.TextFit(g, Line1, T.BodyBold, Palette.Text, tx2, ty, w);
            ty += h1 + T.S(4);
            Ui.Wrapped(g, Line2, T.Small, Palette.Muted, new Rectangle(tx2, ty, w, Ui.WrappedHeight(Line2, T.Small, w)));
        }
    }
}
