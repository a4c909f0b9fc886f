/*
 * Shared UI vocabulary for the Kit layer: enums that pick a button style, a chart style, a drawn
 * mark and a color tone, plus string constants that hold Segoe MDL2 Assets icon code points.
 */
namespace LanmeLio.Kit
{
    /// <summary>
    /// None of these enums set explicit values, so each member's underlying int follows declaration
    /// order from zero, and inserting or reordering members renumbers the members after it.
    /// </summary>
    internal enum ButtonKind
    {
        Primary,
        Secondary,
        Link,
    }

    internal enum ChartKind
    {
        Line,
        Bars,
    }

    /// <summary>Segoe MDL2 Assets glyphs.</summary>
    internal static class Glyphs
    {
        /// <summary>
        /// Each constant is a one-character string that can be drawn as text in a font carrying the
        /// Segoe MDL2 Assets glyphs; because these are const fields, their values are compiled into
        /// the code that uses them.
        /// </summary>
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";
        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";
        public const string Settings = "\uE713";
        public const string Shield = "\uEA18";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string CheckMark = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Cart = "\uE7BF";
        public const string Link = "\uE71B";
        public const string Plug = "\uE83E";
        public const string Lightning = "\uE945";
        public const string Fan = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart = "\uE9D2";
        public const string Clock = "\uE823";
        public const string Mouse = "\uE962";
        public const string Touchpad = "\uEFA5";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Help = "\uE897";
        public const string Star = "\uE734";
    }

    /// <summary>
    /// These members name marks without carrying any code point, so the code that draws them must
    /// map each value to a shape itself.
    /// </summary>
    internal enum MarkGlyph
    {
        Bolt,
        Magnifier,
        ArrowUp,
        Disk,
        Plug,
        Thermo,
        Usb,
        Wifi,
        Display,
        Info,
        Gauge,
        Pie,
        Chip,
        Alert,
        Keys,
        Scan,
        Bell,
        Pulse,
        Moon,
        Calibrate,
        BatteryCheck,
        Fleet,
        Clock,
        Stopwatch,
        BtBattery,
    }

    /// <summary>
    /// Neutral is the zero value, so a Tone field that was never assigned reads as Neutral.
    /// </summary>
    internal enum Tone
    {
        Neutral,
        Good,
        Warn,
        Bad,
        Info,
    }
}
