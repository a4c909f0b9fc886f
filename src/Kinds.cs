using System;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // What kind of gear a device is, from the Bluetooth assigned numbers or its name, and how
    // each kind is shown.
    internal static class Kinds
    {
        // First match wins, so earbuds and headphones come before phone ("earphone", "headphone").
        private static readonly Tuple<DeviceKind, Regex>[] Names =
        {
            Name(DeviceKind.Earbuds, @"buds|earbud|airpods|earphone|\bwf-|in-ear"),
            Name(DeviceKind.Headphones, @"headphone|\bwh-|over-ear|on-ear|quietcomfort"),
            Name(DeviceKind.Headset, @"headset|hands-?free"),
            Name(DeviceKind.Speaker, @"speaker|soundbar|soundlink|boombox|\bflip\b|\bcharge\b|\bxtreme\b"),
            Name(DeviceKind.Keyboard, @"keyboard|keychron|\bkeys\b"),
            Name(DeviceKind.Mouse, @"mouse|trackball|\bmx (master|anywhere|ergo|vertical)"),
            Name(DeviceKind.Controller, @"controller|gamepad|joy-?con|dualsense|dualshock"),
            Name(DeviceKind.Pen, @"\bpen\b|stylus"),
            Name(DeviceKind.Watch, @"watch"),
            Name(DeviceKind.Remote, @"remote"),
            Name(DeviceKind.Phone, @"phone"),
        };

        private static Tuple<DeviceKind, Regex> Name(DeviceKind kind, string pattern)
        {
            return Tuple.Create(kind, new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        // Major class in bits 8-12, minor class in bits 2-7.
        public static DeviceKind FromClassOfDevice(int cod)
        {
            int major = (cod >> 8) & 0x1F, minor = (cod >> 2) & 0x3F;
            switch (major)
            {
                case 2:
                    return DeviceKind.Phone;
                case 4:
                    switch (minor)
                    {
                        case 1: case 2: return DeviceKind.Headset;   // wearable headset, hands-free
                        case 5: case 7: case 10: return DeviceKind.Speaker;   // loudspeaker, portable audio, HiFi
                        case 6: return DeviceKind.Headphones;
                    }
                    break;
                case 5:
                    // Peripheral: keyboard/pointing bits on top, the device type below.
                    if ((minor & 0x10) != 0) return DeviceKind.Keyboard;
                    if ((minor & 0x20) != 0) return DeviceKind.Mouse;
                    switch (minor & 0x0F)
                    {
                        case 1: case 2: return DeviceKind.Controller;   // joystick, gamepad
                        case 3: return DeviceKind.Remote;
                        case 7: return DeviceKind.Pen;
                    }
                    break;
                case 7:
                    if (minor == 1) return DeviceKind.Watch;
                    break;
                case 8:
                    if (minor == 4) return DeviceKind.Controller;   // toy controller
                    break;
            }
            return DeviceKind.Other;
        }

        // GAP appearance: category in bits 6-15, subcategory in bits 0-5.
        public static DeviceKind FromAppearance(int appearance)
        {
            int category = appearance >> 6, sub = appearance & 0x3F;
            switch (category)
            {
                case 0x01: return DeviceKind.Phone;
                case 0x03: return DeviceKind.Watch;
                case 0x06: return DeviceKind.Remote;
                case 0x0F:   // human interface device
                    switch (sub)
                    {
                        case 1: return DeviceKind.Keyboard;
                        case 2: case 9: return DeviceKind.Mouse;   // mouse, touchpad
                        case 3: case 4: return DeviceKind.Controller;   // joystick, gamepad
                        case 7: return DeviceKind.Pen;
                        case 0x0A: return DeviceKind.Remote;   // presentation remote
                    }
                    break;
                case 0x21:   // audio sink
                    return sub >= 1 && sub <= 5 ? DeviceKind.Speaker : DeviceKind.Other;
                case 0x25:   // wearable audio device
                    switch (sub)
                    {
                        case 1: return DeviceKind.Earbuds;
                        case 2: case 4: return DeviceKind.Headset;   // headset, neck band
                        default: return DeviceKind.Headphones;
                    }
            }
            return DeviceKind.Other;
        }

        public static DeviceKind FromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return DeviceKind.Other;
            foreach (var n in Names)
                if (n.Item2.IsMatch(name)) return n.Item1;
            return DeviceKind.Other;
        }

        // Audio gear often reports a plain headset class; the name tells earbuds and headphones apart.
        public static DeviceKind Refine(DeviceKind kind, string name)
        {
            if (kind != DeviceKind.Headset && kind != DeviceKind.Headphones) return kind;
            DeviceKind byName = FromName(name);
            return byName == DeviceKind.Earbuds || byName == DeviceKind.Headphones ? byName : kind;
        }

        // Segoe MDL2 Assets code points.
        public static string Glyph(DeviceKind kind)
        {
            switch (kind)
            {
                case DeviceKind.Headphones:
                case DeviceKind.Earbuds: return "\uE7F6";
                case DeviceKind.Headset: return "\uE95B";
                case DeviceKind.Speaker: return "\uE7F5";
                case DeviceKind.Mouse: return Glyphs.Mouse;
                case DeviceKind.Keyboard: return Glyphs.Keyboard;
                case DeviceKind.Controller: return "\uE7FC";
                case DeviceKind.Pen: return "\uE70F";
                case DeviceKind.Phone: return "\uE8EA";
                case DeviceKind.Watch: return "\uE916";
                case DeviceKind.Remote: return "\uE8AF";
                default: return Glyphs.Bluetooth;
            }
        }

        public static string Label(DeviceKind kind)
        {
            return kind == DeviceKind.Other ? "Bluetooth device" : kind.ToString();
        }

        // Other for null, unknown names and numbers outside the enum.
        public static DeviceKind Parse(string text)
        {
            DeviceKind kind;
            return text != null && Enum.TryParse(text, true, out kind) && Enum.IsDefined(typeof(DeviceKind), kind)
                ? kind : DeviceKind.Other;
        }
    }
}
