using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // Per-device settings. A device that has never been named or adjusted has no entry here and
    // uses the global thresholds; an entry only records what the user actually changed.
    internal sealed class DeviceSettings
    {
        /// <summary>
        /// A missing "alerts" key in the file also reads as true, matching this default.
        /// </summary>
        public DeviceSettings()
        {
            Alerts = true;
        }

        public string Name { get; set; }
        public DeviceKind Kind { get; set; }
        public bool Alerts { get; set; }

        // Null means "use the global value" -- so changing a global threshold later still
        // reaches every device that never said otherwise.
        public int? Warn { get; set; }
        public int? Critical { get; set; }
        public bool? Full { get; set; }

        /// <summary>
        /// Persisted with the device, so they survive a restart.
        /// </summary>
        public bool WarnFired { get; set; }
        public bool CritFired { get; set; }
        public bool FullFired { get; set; }

        // The last level seen and its time.
        public int? LastLevel { get; set; }
        public DateTime? LastSeen { get; set; }

        public bool HasOwnLevels
        {
            get { return Warn.HasValue || Critical.HasValue || Full.HasValue; }
        }
    }

    // Everything the app remembers between runs. Plain values, serialised through the shared
    // JsonObject builder; a file that cannot be read falls back to defaults. A device's address
    // is never written at all; see KeyFor.
    internal sealed class AppSettings
    {
        public const int MinLevel = 5;

        public AppSettings()
        {
            Warn = 20;
            Critical = 10;
            // 22 * 60 = 1320 (22:00) to 7 * 60 = 420 (07:00). The default window wraps past
            // midnight.
            QuietFrom = 22 * 60;
            QuietTo = 7 * 60;
            KeepInTray = true;
            Devices = new Dictionary<string, DeviceSettings>();
        }

        public int Warn { get; set; }
        public int Critical { get; set; }
        public bool FullAlert { get; set; }           // also announce "fully charged" by default

        // Quiet hours, in minutes from midnight.
        public bool QuietOn { get; set; }
        public int QuietFrom { get; set; }
        public int QuietTo { get; set; }

        public bool KeepInTray { get; set; }
        public bool CloseExplained { get; set; }       // shown the "still running" tip once
        public string PinnedKey { get; set; }          // the device the tray icon follows
        public DateTime? PausedUntil { get; set; }
        public string Salt { get; set; }

        public Dictionary<string, DeviceSettings> Devices { get; private set; }

        /// <summary>
        /// Creates and stores an entry on demand. Find never adds one.
        /// </summary>
        public DeviceSettings For(string key)
        {
            // A null key gets a fresh entry that is not stored, so changes made to it are not
            // kept.
            if (key == null) return new DeviceSettings();
            DeviceSettings d;
            if (!Devices.TryGetValue(key, out d))
            {
                d = new DeviceSettings();
                Devices[key] = d;
            }
            return d;
        }

        public DeviceSettings Find(string key)
        {
            DeviceSettings d;
            return key != null && Devices.TryGetValue(key, out d) ? d : null;
        }

        public int WarnFor(string key)
        {
            var d = Find(key);
            return (d != null && d.Warn.HasValue) ? d.Warn.Value : Warn;
        }

        public int CriticalFor(string key)
        {
            var d = Find(key);
            int critical = (d != null && d.Critical.HasValue) ? d.Critical.Value : Critical;

            // A device's own critical is not allowed above its own warning.
            return Math.Min(critical, WarnFor(key));
        }

        public bool FullFor(string key)
        {
            var d = Find(key);
            return (d != null && d.Full.HasValue) ? d.Full.Value : FullAlert;
        }

        public bool AlertsFor(string key)
        {
            var d = Find(key);
            return d == null || d.Alerts;
        }

        public bool InQuietHours(DateTime now)
        {
            // Equal bounds mean no quiet window, not a whole day. Resolution is one minute, and
            // seconds are ignored.
            if (!QuietOn || QuietFrom == QuietTo) return false;
            int minute = now.Hour * 60 + now.Minute;
            if (QuietFrom < QuietTo) return minute >= QuietFrom && minute < QuietTo;
            // With 1320 to 420, 23:30 (1410) and 06:59 (419) are quiet, but 07:00 (420) is not.
            return minute >= QuietFrom || minute < QuietTo;   // wraps past midnight
        }

        public bool IsPaused(DateTime now)
        {
            // The pause ends exactly at PausedUntil. That instant is no longer paused.
            return PausedUntil.HasValue && now < PausedUntil.Value;
        }

        // A per-install secret. It only has to make the device keys unguessable from the
        // settings file -- a stable address is effectively a fingerprint and this file is not a
        // place to keep one.
        public void EnsureSalt()
        {
            if (!string.IsNullOrEmpty(Salt)) return;
            var raw = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            // 16 random bytes become a 24-character Base64 string.
            Salt = Convert.ToBase64String(raw);
        }

        // HMAC, not a raw hash: a settings file written elsewhere with a known salt would
        // otherwise let someone confirm "is this earbud among my paired devices" offline.
        public string KeyFor(string stableId)
        {
            // The salt may be created here, so keys only stay the same across runs once the
            // settings are saved.
            EnsureSalt();
            byte[] salt;
            try
            {
                salt = Convert.FromBase64String(Salt);
            }
            catch (FormatException)
            {
                // A hand-edited settings file with a mangled salt. Regenerating it loses the
                // device names, which is the lesser harm -- the alternative is crashing.
                Salt = null;
                EnsureSalt();
                salt = Convert.FromBase64String(Salt);
            }
            using (var h = new HMACSHA256(salt))
            {
                // Lower-cased first, so ids that differ only in case give the same key. A null id
                // is treated as empty.
                byte[] bytes = h.ComputeHash(Encoding.UTF8.GetBytes(
                    (stableId ?? string.Empty).ToLowerInvariant()));
                // The first 6 bytes become 12 hex digits behind a "d", 13 characters in all.
                // Changing the length, the prefix or the salt orphans every stored device entry
                // and PinnedKey.
                return "d" + BitConverter.ToString(bytes, 0, 6).Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }

        // A copy for the dialog, so "cancel" has nothing to undo and there is no
        // half-applied state between the open and the click.
        public AppSettings Copy()
        {
            // The round trip runs through FromJson's clamping and repair, and times lose fractions
            // of a second. The copy is therefore the normalised form, not an exact clone.
            return FromJson(ToJson());
        }

        public string ToJson()
        {
            var devices = new JsonObject();
            // Ordinal order keeps the file byte-identical between saves of the same content.
            foreach (var pair in Devices.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var d = pair.Value;
                var o = new JsonObject();
                o.Add("name", d.Name);
                o.Add("kind", d.Kind.ToString());
                o.Add("alerts", d.Alerts);
                if (d.Warn.HasValue) o.Add("warn", d.Warn.Value);
                if (d.Critical.HasValue) o.Add("critical", d.Critical.Value);
                if (d.Full.HasValue) o.Add("full", d.Full.Value);
                o.Add("warnFired", d.WarnFired);
                o.Add("critFired", d.CritFired);
                o.Add("fullFired", d.FullFired);
                if (d.LastLevel.HasValue) o.Add("lastLevel", d.LastLevel.Value);
                if (d.LastSeen.HasValue)
                    o.Add("lastSeen", d.LastSeen.Value.ToString("s", CultureInfo.InvariantCulture));
                devices.Add(pair.Key, o);
            }

            var root = new JsonObject();
            root.Add("version", 1);
            root.Add("warn", Warn);
            root.Add("critical", Critical);
            root.Add("fullAlert", FullAlert);
            root.Add("quietOn", QuietOn);
            root.Add("quietFrom", QuietFrom);
            root.Add("quietTo", QuietTo);
            root.Add("keepInTray", KeepInTray);
            root.Add("closeExplained", CloseExplained);
            root.Add("pinned", PinnedKey);
            if (PausedUntil.HasValue)
                root.Add("pausedUntil", PausedUntil.Value.ToString("s", CultureInfo.InvariantCulture));
            root.Add("salt", Salt);
            root.Add("devices", devices);
            return Json.Serialize(root, true);
        }

        public static AppSettings FromJson(string json)
        {
            var s = new AppSettings();
            object root = Json.Parse(json);

            // Clamped to 5..60 after rounding, so a stored 3 becomes 5 and 75 becomes 60.
            s.Warn = Clamp(Num(root, "warn", s.Warn), MinLevel, 60);
            s.Critical = Clamp(Num(root, "critical", s.Critical), MinLevel, 60);
            s.FullAlert = Json.Bool(root, "fullAlert");
            s.QuietOn = Json.Bool(root, "quietOn");
            // 0..1439, the last minute being 23:59.
            s.QuietFrom = Clamp(Num(root, "quietFrom", s.QuietFrom), 0, 23 * 60 + 59);
            s.QuietTo = Clamp(Num(root, "quietTo", s.QuietTo), 0, 23 * 60 + 59);
            var dict = root as IDictionary<string, object>;
            // An absent key leaves it on, which is the constructor default.
            s.KeepInTray = dict == null || !dict.ContainsKey("keepInTray") || Json.Bool(root, "keepInTray");
            s.CloseExplained = Json.Bool(root, "closeExplained");
            s.PinnedKey = Json.Str(root, "pinned");
            s.PausedUntil = Date(Json.Str(root, "pausedUntil"));
            s.Salt = Json.Str(root, "salt");

            var devices = Json.Obj(root, "devices");
            if (devices != null)
                foreach (var pair in devices)
                {
                    object o = pair.Value;
                    var d = new DeviceSettings();
                    d.Name = Json.Str(o, "name");
                    d.Kind = Kinds.Parse(Json.Str(o, "kind"));
                    var obj = o as IDictionary<string, object>;
                    d.Alerts = obj == null || !obj.ContainsKey("alerts") || Json.Bool(o, "alerts");
                    double? warn = Json.Num(o, "warn");
                    double? crit = Json.Num(o, "critical");
                    double? last = Json.Num(o, "lastLevel");
                    // The cast truncates, so 19.9 becomes 19 before the clamp.
                    if (warn.HasValue) d.Warn = Clamp((int)warn.Value, MinLevel, 60);
                    if (crit.HasValue) d.Critical = Clamp((int)crit.Value, MinLevel, 60);
                    // Only set when the key is present. An absent key stays null and follows the
                    // global setting.
                    if (obj != null && obj.ContainsKey("full")) d.Full = Json.Bool(o, "full");
                    d.WarnFired = Json.Bool(o, "warnFired");
                    d.CritFired = Json.Bool(o, "critFired");
                    d.FullFired = Json.Bool(o, "fullFired");
                    if (last.HasValue) d.LastLevel = Clamp((int)last.Value, 0, 100);
                    d.LastSeen = Date(Json.Str(o, "lastSeen"));
                    s.Devices[pair.Key] = d;
                }

            // A critical above the warning makes the warning unreachable on the way down.
            if (s.Critical > s.Warn) s.Critical = s.Warn;
            return s;
        }

        public static AppSettings Load(string path)
        {
            try
            {
                // A missing file gives defaults. Only format, I/O and access errors are caught and
                // logged.
                if (path != null && File.Exists(path))
                    return FromJson(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (FormatException ex) { KitProgram.LogError(ex); }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
            return new AppSettings();
        }

        public void Save(string path)
        {
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // Write beside and swap, so a crash mid-write leaves the old file rather than
                // a truncated one -- and a truncated file reads as "all defaults", which would
                // quietly forget every device the user had named.
                string tmp = path + ".tmp";
                // UTF-8 without a byte order mark.
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        private static int Num(object o, string key, int fallback)
        {
            double? d = Json.Num(o, key);
            // Math.Round rounds halves to even: 20.5 becomes 20, 21.5 becomes 22.
            return d.HasValue ? (int)Math.Round(d.Value) : fallback;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static DateTime? Date(string s)
        {
            DateTime d;
            // Empty or unparsable text gives null rather than an error.
            return !string.IsNullOrEmpty(s)
                   && DateTime.TryParseExact(s, "s", CultureInfo.InvariantCulture,
                          DateTimeStyles.None, out d)
                ? d : (DateTime?)null;
        }
    }
}
