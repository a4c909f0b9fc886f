/*
 * Unit tests pin down the rules the battery tool's jobs depend on: settings that fall back to
 * defaults or are clamped, a JSON reader and writer that round-trip, the startup registry entry,
 * per-day history files, command-line options and text helpers. Each test builds its own input,
 * calls a public entry point and checks the result with xUnit asserts. The startup test redirects
 * registry access to a test key before touching anything. It resets the static Startup.Locked in a
 * finally block so later calls are not left locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanmeLio.Kit;
using Microsoft.Win32;
using Xunit;

namespace LanmeLio.BtBattery
{
    /// <summary>The rules the jobs rest on that the --selftest doesn't already check.</summary>
    public class RuleTests
    {
        [Fact]
        public void ADamagedSettingsFileGivesDefaults()
        {
            string path = Path.Combine(Act.TempDir(), "settings.json");
            // Each sample is broken in a different way: a truncated object, an unterminated array,
            // a bad literal and a leading control character. Every one must yield the defaults of
            // warn 20, critical 10, tray on and no devices.
            foreach (string damaged in new[] { "{\"warn\": 30,", "[1, 2", "{\"warn\": tru}", "\u0000garbage" })
            {
                File.WriteAllText(path, damaged);
                AppSettings s = AppSettings.Load(path);
                Assert.True(s.Warn == 20 && s.Critical == 10 && s.KeepInTray && s.Devices.Count == 0, damaged);
            }
        }

        [Fact]
        public void OutOfRangeSettingsAreClampedAndRepaired()
        {
            // Out-of-range globals must clamp: warn 75 becomes 60, critical 3 becomes 5, quietFrom
            // 5000 becomes 1439 and quietTo -4 becomes 0, while a non-boolean keepInTray reads as
            // false.
            AppSettings s = AppSettings.FromJson("{\"warn\": 75, \"critical\": 3, \"quietFrom\": 5000, \"quietTo\": -4, \"keepInTray\": \"yes\","
                + " \"devices\": {\"d1\": {\"warn\": 19.9, \"critical\": 99, \"lastLevel\": 140, \"kind\": \"Toaster\"}}}");
            Assert.True(s.Warn == 60 && s.Critical == 5 && s.QuietFrom == 1439 && s.QuietTo == 0 && !s.KeepInTray);
            DeviceSettings d = s.Find("d1");
            // Per-device values: warn 19.9 is cut to 19, critical 99 is clamped to 60, lastLevel
            // 140 is capped at 100, an unknown kind falls back to Other, and Alerts stays on when
            // absent.
            Assert.True(d.Alerts && d.Warn == 19 && d.Critical == 60 && d.LastLevel == 100 && d.Kind == DeviceKind.Other);
            // CriticalFor gives 19 although the device's critical is 60, so the effective critical
            // is held no higher than that device's warn.
            Assert.Equal(19, s.CriticalFor("d1"));
            // A critical above warn is lowered to warn, so 40 becomes 20.
            Assert.Equal(20, AppSettings.FromJson("{\"warn\": 20, \"critical\": 40}").Critical);
        }

        [Fact]
        public void JsonRoundTripsEscapedTextAndReadsTypedKeys()
        {
            var inner = new JsonObject();
            // The text mixes a tab, quotes, a backslash, a non-ASCII letter and a control
            // character, so every escape path of the serializer is exercised.
            inner.Add("name", "Tab\there \"quoted\" \\ é \u0001");
            var root = new JsonObject();
            root.Add("n", 3);
            root.Add("ok", true);
            root.Add("none", null);
            root.Add("inner", inner);
            // Both indented and compact output must parse back to the same values.
            foreach (bool indented in new[] { true, false })
            {
                object parsed = Json.Parse(Json.Serialize(root, indented));
                Assert.Equal(3.0, Json.Num(parsed, "n"));
                Assert.True(Json.Bool(parsed, "ok"));
                Assert.Null(Json.Str(parsed, "none"));
                Assert.Equal("Tab\there \"quoted\" \\ é \u0001", Json.Str(Json.Obj(parsed, "inner"), "name"));
            }
            // The typed readers return false or null on a wrong type instead of converting: the
            // string "1" is neither bool nor number, and an array is not an object.
            object o = Json.Parse("{\"a\": \"1\", \"b\": 1.5, \"c\": [1]}");
            Assert.False(Json.Bool(o, "a"));
            Assert.Null(Json.Num(o, "a"));
            Assert.Equal(1.5, Json.Num(o, "b"));
            Assert.Null(Json.Obj(o, "c"));
            Assert.Null(Json.Str(o, "missing"));
            // Malformed input throws FormatException rather than returning partial data.
            Assert.Throws<FormatException>(() => Json.Parse("{\"a\": }"));
        }

        [Fact]
        public void StartupHonoursStartupApprovedRepairsAMovedPathAndStaysLockedInTests()
        {
            const string key = @"Software\BtBatteryTests\Run";
            Startup.UseTestKey(key);
            Assert.Equal(StartupState.On, Startup.SetEnabled(true).State);
            using (RegistryKey approved = Registry.CurrentUser.CreateSubKey(key + @"\StartupApproved"))
            {
                // A binary value with the same name under StartupApproved overrides an existing
                // Run entry, so Query reports DisabledByUser.
                approved.SetValue(Startup.ValueName, new byte[] { 3, 0, 0, 0 }, RegistryValueKind.Binary);
                Assert.Equal(StartupState.DisabledByUser, Startup.Query().State);
                approved.DeleteValue(Startup.ValueName);
            }
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(key, true))
                run.SetValue(Startup.ValueName, "\"/old/place/app.exe\" --tray");
            Startup.RepairPath();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(key))
                Assert.Equal(Startup.RunCommand, run.GetValue(Startup.ValueName));
            Startup.Locked = true;
            try
            {
                // While locked, disabling reports Unavailable and leaves the Run value in place.
                Assert.Equal(StartupState.Unavailable, Startup.SetEnabled(false).State);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(key))
                    Assert.NotNull(run.GetValue(Startup.ValueName));
            }
            finally { Startup.Locked = false; }
            Assert.Equal(StartupState.Off, Startup.SetEnabled(false).State);
            // A second disable must still report Off rather than fail when the value is already
            // gone.
            Assert.Equal(StartupState.Off, Startup.SetEnabled(false).State);
        }

        [Fact]
        public void HistoryDayFilesAreReadBackAndPrunedAfterThirtyDays()
        {
            string dir = Act.TempDir();
            DateTime now = DateTime.Now;
            var store = new HistoryStore(dir);
            var d = new BtDevice { Key = "k", Level = 50, Connected = true, Present = true };
            // Two records forty minutes apart go into today's file, but its header line must
            // appear only once.
            store.Record(d, now.AddMinutes(-40));
            d.Level = 45;
            store.Record(d, now);
            string today = Path.Combine(dir, now.ToString("yyyy-MM-dd") + ".csv");
            Assert.Single(Array.FindAll(File.ReadAllLines(today), l => l.StartsWith("time,")));
            // An unparseable row and a row with level 140 are appended, and a fresh store must
            // still report 45 as the last level for k.
            File.AppendAllText(today, "not,a,valid,row\r\n2026-01-01T00:00:00,k,140,1\r\n");
            Assert.Equal(45, new HistoryStore(dir).Last("k").Level);

            // Files dated 31 days back are deleted, those dated 30 days back are kept, and a name
            // that is not a date is left alone.
            string old = Path.Combine(dir, now.AddDays(-31).ToString("yyyy-MM-dd") + ".csv");
            string kept = Path.Combine(dir, now.AddDays(-30).ToString("yyyy-MM-dd") + ".csv");
            string other = Path.Combine(dir, "notes-day.csv");
            foreach (string f in new[] { old, kept, other }) File.WriteAllText(f, "time,device,level,connected\r\n");
            store.Prune(now);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept) && File.Exists(other) && File.Exists(today));
        }

        [Fact]
        public void OptionsTakeOneOrTwoDashesAndTheirValues()
        {
            // Option names ignore case and take one or two dashes, and --tray turns off showing
            // the window at start.
            Options o = Options.Parse(new[] { "-alertlog", "a.log", "--POLL", "5", "--demo-view", "editor", "--exit-after", "2.5", "--tray", "--quiet" });
            Assert.True(o.AlertLog == "a.log" && o.PollSeconds == 5 && o.Demo && o.DemoView == "editor" && o.ExitAfterSeconds == 2.5 && !o.ShowWindowAtStart && o.Quiet);
            // A non-numeric poll value is ignored, which leaves Agent.PollSeconds in place.
            Options plain = Options.Parse(new[] { "--poll", "soon" });
            Assert.True(plain.ShowWindowAtStart && plain.PollSeconds == Agent.PollSeconds && !plain.Demo && !plain.TestMode && plain.AlertLog == null);
        }

        [Fact]
        public void TextHelpersCutAndSpanSensibly()
        {
            // ShortName counts the ellipsis in the limit, so nine letters plus '…' gives 10.
            Assert.Equal("Galaxy Bu…", Txt.ShortName("Galaxy Buds2 Pro", 10));
            Assert.Null(Txt.Span(-1));
            Assert.Null(Txt.Span(double.NaN));
            Assert.Equal("3 days", Txt.Span(72));
            Assert.Equal("1 Bluetooth device", Fmt.Plural(1, "Bluetooth device", "Bluetooth devices"));
        }
    }
}
