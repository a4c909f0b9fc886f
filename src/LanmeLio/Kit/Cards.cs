using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The white rounded card. It paints its background, edge and title, then PaintContent; on each
    /// resize it calls LayoutChildren. AppWindow places it by Span in a 12-column grid.
    /// </summary>
    internal class CardBase : ThemedControl
    {
        string title;
        string titleNote;
        Color surface = Palette.Card;
        Color edge = Palette.Border;

        public CardBase(Theme t) : base(t)
        {
            Span = 12;
            // Children inherit the card colour as their background.
            BackColor = surface;
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        /// <summary>Columns of the window's 12-column grid.</summary>
        public int Span { get; set; }

        public virtual int Pad { get { return T.S(20); } }

        protected Theme T { get { return Theme; } }

        public string Title { get { return title; } set { title = value; Invalidate(); } }
        public string TitleNote { get { return titleNote; } set { titleNote = value; Invalidate(); } }

        /// <summary>The room the title takes above the content; 0 without a title.</summary>
        public int TitleHeight { get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.BodyBold).Height + T.S(12); } }

        public Color Surface
        {
            get { return surface; }
            protected set { surface = value; BackColor = value; Invalidate(); }
        }

        public Color Edge { get { return edge; } set { if (edge == value) return; edge = value; Invalidate(); } }

        public void AddButton(FlatButton b) { Controls.Add(b); }

        public virtual int MeasureHeight(int width) { return Pad * 2 + TitleHeight; }

        protected virtual void LayoutChildren() { }

        protected virtual void PaintContent(Graphics g) { }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.GreySoft);
            Ui.Smooth(g);
            var box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Ui.Fill(g, surface, box, T.F(12));
            Ui.Stroke(g, edge, 1f, box, T.F(12));
            if (!string.IsNullOrEmpty(title))
            {
                Size ts = Ui.Measure(title, T.BodyBold);
                Ui.TextFit(g, title, T.BodyBold, Palette.Text, Pad, Pad, Width - Pad * 2);
                if (!string.IsNullOrEmpty(titleNote))
                {
                    int x = Pad + ts.Width + T.S(6);
                    Size ns = Ui.Measure(titleNote, T.Small);
                    Ui.TextFit(g, titleNote, T.Small, Palette.Faint, x, Pad + ts.Height - ns.Height, Width - Pad - x);
                }
            }
            PaintContent(g);
        }
    }

    /// <summary>A full-width status strip: a tone dot, the text and an optional action button.</summary>
    internal sealed class NoticeCard : CardBase
    {
        readonly FlatButton button;
        Tone tone;
        string text = string.Empty;
        Action onAction;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, string.Empty, ButtonKind.Secondary, null);
            button.Compact = true;
            button.Visible = false;
            button.Click += delegate { if (onAction != null) onAction(); };
            AddButton(button);
        }

        public override int Pad { get { return T.S(14); } }

        int Icon { get { return T.S(26); } }
        int TextX { get { return Pad + Icon + T.S(12); } }
        int TextW(int width) { return Math.Max(T.S(80), width - TextX - Pad - (button.Visible ? button.Width + T.S(16) : 0)); }

        /// <summary>A null action shows no button.</summary>
        public void Set(Tone tone, string text, string action, Action onAction)
        {
            this.tone = tone;
            this.text = text ?? string.Empty;
            this.onAction = onAction;
            AccessibleName = this.text;
            Surface = Palette.Soft(tone);
            Edge = Palette.Line(tone);
            button.Visible = action != null;
            if (action != null) button.SetText(action);
            LayoutChildren();
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            int h = Math.Max(Icon, Ui.WrappedHeight(text, T.Body, TextW(width)));
            return Pad * 2 + Math.Max(h, button.Visible ? button.Height : 0);
        }

        protected override void LayoutChildren()
        {
            button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            float cy = Height / 2f;
            Ui.Dot(g, Palette.Of(tone), Pad + Icon / 2f, cy, Icon / 2f);
            string mark = tone == Tone.Good ? "\u2713" : tone == Tone.Warn || tone == Tone.Bad ? "!" : "i";
            Size ms = Ui.Measure(mark, T.BodyBold);
            Ui.TextAt(g, mark, T.BodyBold, Color.White, (int)(Pad + (Icon - ms.Width) / 2f), (int)(cy - ms.Height / 2f));
            int w = TextW(Width), h = Ui.WrappedHeight(text, T.Body, w);
            Ui.Wrapped(g, text, T.Body, Palette.Ink(tone), new Rectangle(TextX, (Height - h) / 2, w, h));
        }
    }

    /// <summary>One entry of an ItemsCard: an icon, a bold title, the detail and an optional action.</summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title ?? string.Empty;
            Detail = detail ?? string.Empty;
        }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        public string Glyph { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action OnAction { get; private set; }

        public Item WithAction(string text, string glyph, Action onClick)
        {
            ActionText = text;
            ActionGlyph = glyph;
            OnAction = onClick;
            return this;
        }
    }

    /// <summary>A titled list of items, in two columns when the card is wide enough.</summary>
    internal sealed class ItemsCard : CardBase
    {
        List<Item> items = new List<Item>();
        // One per item, null where the item has no action.
        readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        public void SetItems(List<Item> list)
        {
            foreach (FlatButton b in buttons) if (b != null) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            items = list == null ? new List<Item>() : new List<Item>(list);
            foreach (Item it in items)
            {
                FlatButton b = null;
                if (it.ActionText != null)
                {
                    b = new FlatButton(T, it.ActionText, ButtonKind.Link, it.ActionGlyph);
                    b.Compact = true;
                    Action a = it.OnAction;
                    b.Click += delegate { if (a != null) a(); };
                    AddButton(b);
                }
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        int Icon { get { return T.S(32); } }
        int TextW(int colW) { return Math.Max(T.S(60), colW - Icon - T.S(12)); }

        int ItemHeight(int i, int colW)
        {
            int w = TextW(colW);
            int h = Ui.WrappedHeight(items[i].Title, T.BodyBold, w) + T.S(2) + Ui.WrappedHeight(items[i].Detail, T.Small, w);
            if (buttons[i] != null) h += T.S(4) + buttons[i].Height;
            return Math.Max(Icon, h);
        }

        // Where each item goes; rows take the height of their tallest item.
        List<Rectangle> Places(int width, out int bottom)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2);
            int cols = inner >= T.S(720) ? 2 : 1;
            int gap = T.S(28);
            int colW = (inner - gap * (cols - 1)) / cols;
            var places = new List<Rectangle>();
            int y = Pad + TitleHeight + T.S(4), rowH = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0 && i % cols == 0) { y += rowH + T.S(18); rowH = 0; }
                int h = ItemHeight(i, colW);
                places.Add(new Rectangle(Pad + (i % cols) * (colW + gap), y, colW, h));
                rowH = Math.Max(rowH, h);
            }
            bottom = y + rowH + Pad;
            return places;
        }

        public override int MeasureHeight(int width)
        {
            int bottom;
            Places(width, out bottom);
            return bottom;
        }

        protected override void LayoutChildren()
        {
            int bottom;
            List<Rectangle> places = Places(Width, out bottom);
            for (int i = 0; i < items.Count; i++)
            {
                FlatButton b = buttons[i];
                if (b == null) continue;
                Rectangle r = places[i];
                b.Location = new Point(r.X + Icon + T.S(12) - T.S(6), r.Bottom - b.Height);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int bottom;
            List<Rectangle> places = Places(Width, out bottom);
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                Rectangle r = places[i];
                Tone tone = it.Tone == Tone.Neutral ? Tone.Info : it.Tone;
                Ui.Dot(g, Palette.Soft(tone), r.X + Icon / 2f, r.Y + Icon / 2f, Icon / 2f);
                if (T.IconsLarge != null && !string.IsNullOrEmpty(it.Glyph))
                {
                    Size gs = Ui.Measure(it.Glyph, T.IconsLarge);
                    Ui.TextAt(g, it.Glyph, T.IconsLarge, Palette.Ink(tone), r.X + (Icon - gs.Width) / 2, r.Y + (Icon - gs.Height) / 2);
                }
                int x = r.X + Icon + T.S(12), w = TextW(r.Width);
                int th = Ui.WrappedHeight(it.Title, T.BodyBold, w);
                Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(x, r.Y, w, th));
                int y = r.Y + th + T.S(2);
                Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted, new Rectangle(x, y, w, Ui.WrappedHeight(it.Detail, T.Small, w)));
            }
        }
    }

    /// <summary>A banner: a title, a text and up to two buttons, beside the text when there is room.</summary>
    internal class CtaCard : CardBase
    {
        readonly FlatButton primary;
        readonly FlatButton secondary;
        string text = string.Empty;

        public CtaCard(Theme t) : base(t)
        {
            Surface = Palette.Soft(Tone.Info);
            Edge = Palette.Line(Tone.Info);
            primary = new FlatButton(t, string.Empty, ButtonKind.Primary, null);
            secondary = new FlatButton(t, string.Empty, ButtonKind.Secondary, null);
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
            AddButton(primary);
            AddButton(secondary);
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        protected FlatButton PrimaryButton { get { return primary; } }

        /// <summary>A null secondaryText shows one button only.</summary>
        public void Set(string title, string text, string primaryText, string secondaryText)
        {
            Title = title;
            this.text = text ?? string.Empty;
            primary.SetText(primaryText);
            secondary.Visible = secondaryText != null;
            if (secondaryText != null) secondary.SetText(secondaryText);
            LayoutChildren();
            Invalidate();
        }

        int ButtonsWidth { get { return primary.Width + (secondary.Visible ? T.S(8) + secondary.Width : 0); } }
        // The buttons sit beside the text when that leaves the text at least 360 px.
        bool Side(int width) { return width - Pad * 2 - ButtonsWidth - T.S(32) >= T.S(360); }
        int TextW(int width) { return Math.Max(T.S(80), Side(width) ? width - Pad * 2 - ButtonsWidth - T.S(32) : width - Pad * 2); }

        public override int MeasureHeight(int width)
        {
            int words = TitleHeight + Ui.WrappedHeight(text, T.Body, TextW(width));
            return Pad * 2 + (Side(width) ? Math.Max(words, primary.Height) : words + T.S(14) + primary.Height);
        }

        protected override void LayoutChildren()
        {
            int x, y;
            if (Side(Width)) { x = Width - Pad - ButtonsWidth; y = (Height - primary.Height) / 2; }
            else { x = Pad; y = Pad + TitleHeight + Ui.WrappedHeight(text, T.Body, TextW(Width)) + T.S(14); }
            primary.Location = new Point(x, y);
            secondary.Location = new Point(x + primary.Width + T.S(8), y);
        }

        protected override void PaintContent(Graphics g)
        {
            int w = TextW(Width);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, w, Ui.WrappedHeight(text, T.Body, w)));
        }
    }

    /// <summary>The maker's other tools: a short text and a link to them on the site.</summary>
    internal sealed class ToolsCard : CtaCard
    {
        public ToolsCard(Theme t, IWin32Window owner) : base(t)
        {
            Surface = Palette.Card;
            Edge = Palette.Border;
            PrimaryButton.Kind = ButtonKind.Secondary;
            Set("More free tools for your PC",
                "Small Windows tools from the same maker, for batteries, drives, displays and more.",
                "See all tools", null);
            PrimaryAction = delegate { Links.Open(owner, AppInfo.SiteUrl("/apps")); };
        }
    }
}
