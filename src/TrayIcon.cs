/*
 * Shows a Windows notification-area icon through Shell_NotifyIcon, drawn as a coloured square that
 * holds either a battery percentage or a six-point rune, plus a tooltip, balloons and a context
 * menu. TrayIcon.Set builds a key from look, percent and DPI-dependent size, redraws through
 * TrayArt.Create only when that key changes, and hands the icon and tooltip to Apply. Apply
 * modifies the shell entry if it exists, or adds it and switches it to version 4 callbacks. The
 * owner form must pass its window messages to HandleMessage, which re-adds the icon when the
 * taskbar is recreated and turns callbacks into Activated or the menu. TrayArt can also write a
 * preview sheet of the artwork.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    internal sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Message id the shell sends to the owner window for icon events; HandleMessage only
        /// decodes messages with this id.
        /// </summary>
        public const int CallbackMessage = 0x8052;
        /// <summary>
        /// Registered id that the shell broadcasts when the taskbar is recreated; it is 0 if
        /// registration failed, which HandleMessage checks before comparing.
        /// </summary>
        private static readonly int TaskbarCreated = NativeMethods.RegisterWindowMessage("TaskbarCreated");
        private readonly Form owner;
        /// <summary>
        /// Icon handle owned by this instance; Set replaces it and Dispose destroys it.
        /// </summary>
        private IntPtr icon;
        /// <summary>
        /// Created on first balloon and reused until Dispose.
        /// </summary>
        private IntPtr balloonIcon;
        /// <summary>
        /// True while the shell holds the entry; cleared on TaskbarCreated so the next Apply does
        /// an ADD instead of a MODIFY.
        /// </summary>
        private bool added;
        private bool disposed;
        /// <summary>
        /// Look/percent/size of the current icon; null forces Set to redraw.
        /// </summary>
        private string iconKey;
        private string tip = string.Empty;
        private TrayLook look = TrayLook.NoData;
        private int percent;

        public TrayIcon(Form owner)
        {
            this.owner = owner;
            Menu = new ContextMenuStrip();
            Menu.ShowImageMargin = false;
            Menu.Font = new Font("Segoe UI", 9F);
            // Posts a null message to the owner after the menu closes, the usual companion to the
            // SetForegroundWindow call in ShowMenu for notification-area menus.
            Menu.Closed += delegate
            {
                NativeMethods.PostMessage(owner.Handle, 0, IntPtr.Zero, IntPtr.Zero);
            };
        }

        public ContextMenuStrip Menu { get; private set; }

        public void Set(TrayLook newLook, int newPercent, string tooltip)
        {
            if (disposed) return;
            look = newLook; percent = newPercent;
            // The 127 limit leaves room for the terminator in the 128-character szTip buffer; a
            // tip with a newline is cut at whole lines by TrimLines instead.
            string newTip = Fmt.Short(tooltip ?? string.Empty, 127);
            if (tooltip != null && tooltip.IndexOf('\n') >= 0) newTip = TrimLines(tooltip, 127);
            int size = IconSize();
            // For example Good, 64% at 16 px gives "Good/64/16"; a DPI change alters the size
            // part, so the icon is redrawn even with the same reading.
            string newKey = newLook + "/" + newPercent + "/" + size;
            bool iconChanged = newKey != iconKey;
            // Nothing to send when the icon and tip match and the shell already has the entry.
            if (!iconChanged && newTip == tip && added) return;
            tip = newTip;
            if (iconChanged)
            {
                IntPtr old = icon;
                icon = TrayArt.Create(size, newLook, newPercent);
                iconKey = newKey;
                Apply();
                // NOTIFYICONDATA copies hIcon; the old one can go now, after the update.
                if (old != IntPtr.Zero) NativeMethods.DestroyIcon(old);
            }
            else
            {
                Apply();
            }
        }

        /// <summary>
        /// Keeps whole lines while the joined text stays within max - 2, then adds "\n…" so the
        /// result fits max. With max 10 and "abc\ndefg\nhij" (12 chars): "abc" fits, "abc\ndefg"
        /// (8) fits, adding "hij" gives 12 &gt; 8, so it returns "abc\ndefg\n…" (10). If the first
        /// line alone is too long, the result is just "\n…".
        /// </summary>
        public static string TrimLines(string text, int max)
        {
            if (text.Length <= max) return text;
            string[] lines = text.Split('\n');
            string result = string.Empty;
            foreach (string line in lines)
            {
                string next = result.Length == 0 ? line : result + "\n" + line;
                if (next.Length > max - 2) return result + "\n…";
                result = next;
            }
            return result;
        }

        /// <summary>
        /// Clears the key so Set redraws at the current tray size with the stored look, percent and
        /// tip.
        /// </summary>
        public void Refresh() { iconKey = null; Set(look, percent, tip); }

        public event Action Activated;
        public event Action MenuOpening;

        /// <summary>
        /// Base record naming the entry by owner window and id 1; callers add only the flags and
        /// fields they change.
        /// </summary>
        private NativeMethods.NOTIFYICONDATA Data()
        {
            NativeMethods.NOTIFYICONDATA d = new NativeMethods.NOTIFYICONDATA();
            d.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.NOTIFYICONDATA));
            d.hWnd = owner.Handle;
            d.uID = 1;
            d.szTip = string.Empty;
            d.szInfo = string.Empty;
            d.szInfoTitle = string.Empty;
            return d;
        }

        /// <summary>
        /// MODIFY is tried first; if it fails, or the entry was never added, an ADD is made. After
        /// a successful ADD, version 4 is set: callbacks then carry the event in the low word of
        /// lParam and the anchor point in wParam, which HandleMessage relies on, and SHOWTIP is
        /// what keeps the standard tooltip in that mode.
        /// </summary>
        private void Apply()
        {
            NativeMethods.NOTIFYICONDATA d = Data();
            d.uFlags = NativeMethods.NIF.MESSAGE | NativeMethods.NIF.ICON | NativeMethods.NIF.TIP | NativeMethods.NIF.SHOWTIP;
            d.uCallbackMessage = CallbackMessage;
            d.hIcon = icon;
            d.szTip = tip;
            if (added && NativeMethods.Shell_NotifyIcon(NativeMethods.NIM.MODIFY, ref d)) return;
            added = NativeMethods.Shell_NotifyIcon(NativeMethods.NIM.ADD, ref d);
            if (added)
            {
                d.uVersion = NativeMethods.NOTIFYICON_VERSION_4;
                NativeMethods.Shell_NotifyIcon(NativeMethods.NIM.SETVERSION, ref d);
            }
        }

        /// <summary>
        /// Sends only NIF.INFO so the icon and tip stay as they are. Title and text are cut to fit
        /// the 64- and 256-character buffers. An empty text becomes a space, because an empty
        /// szInfo removes a balloon rather than showing one. USER with LARGE_ICON shows
        /// hBalloonIcon at large-icon size.
        /// </summary>
        public void ShowBalloon(string title, string text, bool silent)
        {
            if (disposed) return;
            if (!added) Apply();
            NativeMethods.NOTIFYICONDATA d = Data();
            d.uFlags = NativeMethods.NIF.INFO;
            d.szInfoTitle = Fmt.Short(title ?? string.Empty, 63);
            d.szInfo = Fmt.Short(string.IsNullOrEmpty(text) ? " " : text, 255);
            d.dwInfoFlags = NativeMethods.NIIF.USER | NativeMethods.NIIF.LARGE_ICON
                          | (silent ? NativeMethods.NIIF.NOSOUND : 0);
            d.hBalloonIcon = BalloonIcon();
            NativeMethods.Shell_NotifyIcon(NativeMethods.NIM.MODIFY, ref d);
        }

        /// <summary>
        /// Returns true only for the tray callback message, which it consumes. TaskbarCreated is
        /// left unconsumed so the form still sees it.
        /// </summary>
        public bool HandleMessage(ref Message m)
        {
            if (disposed) return false;
            if (m.Msg == TaskbarCreated && TaskbarCreated != 0)
            {
                added = false;
                Refresh();
                return false;
            }
            if (m.Msg != CallbackMessage) return false;
            // wParam packs the anchor x in its low word and y in its high word. The short casts
            // keep negative coordinates on monitors left of or above the primary: a low word of
            // 0xFF9C becomes x = -100.
            int ev = (int)((long)m.LParam & 0xFFFF);
            long wp = (long)m.WParam;
            switch (ev)
            {
                case NativeMethods.WM_CONTEXTMENU:
                    ShowMenu(new Point((short)(wp & 0xFFFF), (short)((wp >> 16) & 0xFFFF)));
                    break;
                case NativeMethods.WM_LBUTTONDBLCLK:
                // Double-click, selection by mouse or keyboard, and a click on a balloon all raise
                // Activated.
                case NativeMethods.NIN_SELECT:
                case NativeMethods.NIN_KEYSELECT:
                case NativeMethods.NIN_BALLOONUSERCLICK:
                    if (Activated != null) Activated();
                    break;
            }
            m.Result = IntPtr.Zero;
            return true;
        }

        /// <summary>
        /// MenuOpening runs first so handlers can update items before the menu is shown. A (0,0)
        /// anchor falls back to the cursor. The menu opens toward the screen centre: a point in the
        /// bottom-right quarter gives AboveLeft. Bringing the owner to the foreground lets the menu
        /// close when the user clicks elsewhere.
        /// </summary>
        private void ShowMenu(Point p)
        {
            if (MenuOpening != null) MenuOpening();
            if (p.X == 0 && p.Y == 0) p = Cursor.Position;
            Screen scr = Screen.FromPoint(p);
            bool upper = p.Y > scr.Bounds.Top + scr.Bounds.Height / 2;
            bool right = p.X > scr.Bounds.Left + scr.Bounds.Width / 2;
            ToolStripDropDownDirection d = upper
                ? (right ? ToolStripDropDownDirection.AboveLeft : ToolStripDropDownDirection.AboveRight)
                : (right ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
            NativeMethods.SetForegroundWindow(owner.Handle);
            Menu.Show(p, d);
        }

        /// <summary>
        /// Uses the taskbar window's DPI, then the system DPI, then 96.
        /// </summary>
        private static int TrayDpi()
        {
            try
            {
                IntPtr tray = NativeMethods.FindWindow("Shell_TrayWnd", null);
                uint dpi = tray != IntPtr.Zero ? NativeMethods.GetDpiForWindow(tray) : 0;
                if (dpi == 0) dpi = NativeMethods.GetDpiForSystem();
                return dpi > 0 ? (int)dpi : 96;
            }
            catch (EntryPointNotFoundException) { return 96; }     // before Win 10 1607
        }

        /// <summary>
        /// Uses the small-icon metric at the tray DPI; without that API, 16 px is scaled, e.g. 144
        /// dpi gives round(16 × 1.5) = 24.
        /// </summary>
        private static int IconSize()
        {
            int dpi = TrayDpi();
            try
            {
                int px = NativeMethods.GetSystemMetricsForDpi(NativeMethods.SM_CXSMICON, (uint)dpi);
                if (px > 0) return px;
            }
            catch (EntryPointNotFoundException) { }
            return (int)Math.Round(16 * dpi / 96.0);
        }

        /// <summary>
        /// Large-icon metric at the tray DPI, or 32 px without that API. GetHicon makes a new
        /// handle, which Dispose destroys.
        /// </summary>
        private IntPtr BalloonIcon()
        {
            if (balloonIcon != IntPtr.Zero) return balloonIcon;
            int px = 32;
            try
            {
                int v = NativeMethods.GetSystemMetricsForDpi(NativeMethods.SM_CXICON, (uint)TrayDpi());
                if (v > 0) px = v;
            }
            catch (EntryPointNotFoundException) { }
            using (Bitmap bmp = AppArt.MarkBitmap(px)) balloonIcon = bmp.GetHicon();
            return balloonIcon;
        }

        /// <summary>
        /// Calling it again does nothing. It removes the shell entry, destroys both icon handles
        /// and disposes the menu; the owner form is left alone.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (added)
            {
                NativeMethods.NOTIFYICONDATA d = Data();
                NativeMethods.Shell_NotifyIcon(NativeMethods.NIM.DELETE, ref d);
                added = false;
            }
            if (icon != IntPtr.Zero) NativeMethods.DestroyIcon(icon);
            if (balloonIcon != IntPtr.Zero) NativeMethods.DestroyIcon(balloonIcon);
            icon = balloonIcon = IntPtr.Zero;
            Menu.Dispose();
        }
    }

    internal static class AppArt
    {
        public static Color From { get { return MarkStyle.BtBattery.From; } }

        /// <summary>
        /// Six points of a polyline given in a fixed design grid, scaled by s and offset by (ox,
        /// oy).
        /// </summary>
        public static PointF[] Rune(float ox, float oy, float s)
        {
            float[] xy = { 25.5f, 26f, 37.5f, 38f, 31.5f, 44f, 31.5f, 20f, 37.5f, 26f, 25.5f, 38f };
            PointF[] p = new PointF[6];
            for (int i = 0; i < 6; i++) p[i] = new PointF(ox + xy[i * 2] * s, oy + xy[i * 2 + 1] * s);
            return p;
        }

        public static Bitmap MarkBitmap(int size) { return Ui.MarkBitmap(MarkStyle.BtBattery, size); }

    }

    internal static class TrayArt
    {
        /// <summary>
        /// Any look not listed, Good included, gets the blue default.
        /// </summary>
        public static Color Back(TrayLook look)
        {
            switch (look)
            {
                case TrayLook.Warn: return Palette.Amber;
                case TrayLook.Critical: return Palette.Red;
                case TrayLook.Stale: return Color.FromArgb(0x64, 0x74, 0x8B);
                case TrayLook.NoData: return AppArt.From;
                default: return Color.FromArgb(0x1D, 0x4E, 0xD8);
            }
        }

        /// <summary>
        /// The caller owns the returned bitmap. In the NoData branch the rune is shifted by (17.5,
        /// 18) and scaled by size/28: at 28 px, (25.5, 26) maps to (8, 8) and the points span x
        /// 8–20 and y 2–26. The pen width grows with size/32 but never goes below 1.3.
        /// </summary>
        public static Bitmap Draw(int size, TrayLook look, int percent)
        {
            Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                Ui.Smooth(g);
                RectangleF r = new RectangleF(0, 0, size, size);
                Ui.Fill(g, Back(look), r, size * 0.22f);
                if (look == TrayLook.NoData)
                {
                    float th = size / 32f;
                    using (Pen ink = new Pen(Color.White, Math.Max(1.3f, 2.6f * th)))
                    {
                        ink.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                        ink.StartCap = ink.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        float rs = size / 28f;
                        PointF[] b = AppArt.Rune(0, 0, 1f);
                        for (int i = 0; i < b.Length; i++)
                            b[i] = new PointF((b[i].X - 17.5f) * rs, (b[i].Y - 18f) * rs);
                        g.DrawLines(ink, b);
                    }
                    return bmp;
                }
                // The percent is clamped to 0–100, and "100" uses the smaller 0.60 em so three
                // digits fit.
                string t = Math.Max(0, Math.Min(100, percent)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                bool three = t.Length >= 3;
                float em = size * (three ? 0.60f : 0.80f);
                using (Font f = new Font("Segoe UI", em, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush ink = new SolidBrush(Color.White))
                using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    // Grid-fit hinting is used below 24 px, where crisp stems matter more than
                    // smooth shapes.
                    g.TextRenderingHint = size >= 24 ? TextRenderingHint.AntiAlias
                                                     : TextRenderingHint.AntiAliasGridFit;
                    SizeF m = g.MeasureString(t, f, 1000, sf);
                    float capH = em * 0.7f;
                    float asc = em * f.FontFamily.GetCellAscent(FontStyle.Bold)
                              / f.FontFamily.GetEmHeight(FontStyle.Bold);
                    float maxW = size * (three ? 0.96f : 0.90f);
                    // Text wider than the allowed width is squeezed horizontally only. At 16 px
                    // with two digits the em is 12.8 and the limit 14.4 px.
                    float sx = m.Width > maxW ? maxW / m.Width : 1f;
                    float x = (size - m.Width * sx) / 2f;
                    // capH approximates cap height as 0.7 em; subtracting asc - capH moves the cap
                    // tops, not the ascent line, into the vertically centred box.
                    float y0 = (size - capH) / 2f - (asc - capH);
                    // Whole-pixel top edge so the stems land on the same row at both sizes.
                    var saved = g.Save();
                    g.TranslateTransform(x, (float)Math.Round(y0));
                    g.ScaleTransform(sx, 1f);
                    g.DrawString(t, f, ink, 0, 0, sf);
                    g.Restore(saved);
                }
            }
            return bmp;
        }

        public static IntPtr Create(int size, TrayLook look, int percent)
        {
            // GetHicon makes a new handle that the caller must free with DestroyIcon, as TrayIcon
            // does; the bitmap itself is disposed here.
            using (Bitmap bmp = Draw(size, look, percent)) return bmp.GetHicon();
        }

        /// <summary>
        /// Writes tray-art.png: each look at each size, blown up 6× into 200 px cells with
        /// nearest-neighbour so pixels stay visible. A bottom strip shows each icon at real size,
        /// and an extra column holds the mark. With six looks and five sizes the sheet is 1408 ×
        /// 1056; the largest tile, 32 × 6 = 192, fits its cell.
        /// </summary>
        public static void Sample(string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            TrayLook[] looks = { TrayLook.Good, TrayLook.Warn, TrayLook.Critical, TrayLook.Stale, TrayLook.NoData, TrayLook.Good };
            int[] pct = { 64, 18, 9, 45, 0, 100 };
            int[] sizes = { 16, 20, 24, 28, 32 };      // 100% scaling and up (+25 % steps)
            int cols = looks.Length + 1, W = cols * 200 + 8, H = sizes.Length * 200 + 8 + 48;
            using (Bitmap sheet = new Bitmap(W, H))
            using (Graphics g = Graphics.FromImage(sheet))
            {
                g.Clear(Color.FromArgb(0x20, 0x20, 0x20));
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                for (int s = 0; s < sizes.Length; s++)
                for (int c = 0; c < looks.Length; c++)
                {
                    using (Bitmap b = Draw(sizes[s], looks[c], pct[c]))
                    {
                        g.DrawImage(b, new Rectangle(8 + c * 200, 8 + s * 200, sizes[s] * 6, sizes[s] * 6));
                        g.DrawImageUnscaled(b, 8 + c * 40, H - 40);   // real size on dark
                    }
                }
                // Mark at the app-icon sizes.
                using (Bitmap big = AppArt.MarkBitmap(192)) g.DrawImageUnscaled(big, 8 + looks.Length * 200, 8);
                using (Bitmap small = AppArt.MarkBitmap(32)) g.DrawImageUnscaled(small, 8 + looks.Length * 40, H - 40);
                sheet.Save(System.IO.Path.Combine(dir, "tray-art.png"),
                    System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    /// <summary>
    /// Plain holder; every property but Container is nullable, so a missing value stays distinct
    /// from zero or false.
    /// </summary>
    internal sealed class AepInfo
    {
        public Guid Container { get; set; }
        public bool? Connected { get; set; }
        public int? Appearance { get; set; }
        public int? CodMajor { get; set; }
        public int? CodMinor { get; set; }
    }

}
