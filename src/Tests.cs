/*
 * Runs the command-line diagnostics: a self-test suite that writes PASS/FAIL lines and a tally to
 * a file, a scan report of the real Bluetooth discovery, and a helper that shows or switches the
 * launch-at-login entry. The self-test uses synthetic devices and a fixed clock to exercise
 * device-kind mapping, salted device keys, settings JSON, the alert engine, history logging,
 * estimates and tray choices. It then feeds DeviceMonitor a fake PnP tree through FakePnp, with
 * injected WinRT and GATT delegates, and finally touches the real adapter and power status. One
 * Checker collects every result in order, and its failure count sets the exit code. AddressLike is
 * used to prove that reports and device keys hold nothing shaped like a hardware address, and the
 * scan report is scrubbed with it before being written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    /// <summary>
    /// Self-tests (--selftest), the discovery report (--dump) and the
    /// launch-at-login helper (--startup-cli).
    ///
    /// The simulated stack feeds the discovery engine a fake device tree with
    /// Classic and LE nodes, hands-free and audio endpoints, Battery Service
    /// child nodes with their device interfaces, and an injected GATT read, so
    /// the pipeline from device id to tray tooltip runs without hardware.
    /// </summary>
    static class Tests
    {
        /// <summary>Matches address-like substrings; used to prove dumps and exports carry none.</summary>
        static readonly Regex AddressLike = new Regex(
            @"([0-9A-Fa-f]{2}[:\-]){5}[0-9A-Fa-f]{2}|(?<![0-9A-Fa-f])[0-9A-Fa-f]{12}(?![0-9A-Fa-f])",
            RegexOptions.CultureInvariant);

        // ------------------------------------------------------------------

        sealed class Checker
        {
            /// <summary>
            /// Running tallies that ToString prints at the end; SelfTest turns Failed into its exit
            /// code, so a single failing Check makes the process return 1.
            /// </summary>
            public int Failed, Passed;
            /// <summary>
            /// Accumulates one line per Check or Note in call order, so the written file reads in
            /// the same order as the tests in SelfTest.
            /// </summary>
            readonly StringBuilder sb = new StringBuilder();

            /// <summary>
            /// Records a result without throwing, so one failing check never stops the checks after
            /// it; the label is written verbatim after the PASS or FAIL prefix.
            /// </summary>
            public void Check(bool ok, string what)
            {
                // Exactly one of the two counters moves per call, so Passed + Failed always equals
                // the number of Check calls.
                if (ok) Passed++; else Failed++;
                sb.AppendLine((ok ? "PASS " : "FAIL ") + what);
            }

            /// <summary>
            /// Notes are indented five spaces to line up under the check labels and are not counted
            /// in either tally, so they are information only.
            /// </summary>
            public void Note(string text) { sb.AppendLine("     " + text); }

            /// <summary>
            /// Appends a tally after a blank line; for example three passes and one failure end the
            /// text with "3 passed, 1 failed".
            /// </summary>
            public override string ToString()
            {
                // The tally uses "\r\n" line breaks regardless of platform, matching the
                // AppendLine output on Windows.
                return sb.ToString() + "\r\n" + Passed + " passed, " + Failed + " failed\r\n";
            }
        }

        // ------------------------------------------------------------------

        /// <summary>--dump: a real discovery report, carrying no addresses or ids.</summary>
        public static int ScanReport(string path, Options opt)
        {
            // Every line goes into this builder first, so the address scrub at the end can inspect
            // and rewrite the whole report before anything reaches disk.
            StringBuilder sb = new StringBuilder();
            // The timestamp uses the invariant culture so the report format does not change with
            // the user's regional settings.
            sb.AppendLine("# " + AppInfo.Banner + " scan report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            try
            {
                // A new settings object with a salt gives DeviceMonitor a key function, so devices
                // appear in the report only under salted hashed keys, never by their raw ids.
                AppSettings s = new AppSettings();
                s.EnsureSalt();
                DeviceMonitor mon = new DeviceMonitor(id => s.KeyFor(id));
                mon.NoWinRt = opt.NoWinRt;
                // Process CPU time is sampled before and after each scan so the report can show
                // CPU cost next to the wall time each ScanResult measures itself.
                TimeSpan cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
                // The full scan runs first and the poll scan second; the poll then reuses whatever
                // the full scan set up, which is why the report notes that the first call includes
                // JIT time.
                ScanResult full = mon.Read(true);
                TimeSpan cpu1 = Process.GetCurrentProcess().TotalProcessorTime;
                ScanResult poll = mon.Read(false);
                TimeSpan cpu2 = Process.GetCurrentProcess().TotalProcessorTime;
                sb.AppendLine("full scan: " + full.Milliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms wall, " +
                    (cpu1 - cpu0).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms CPU (first call includes JIT)");
                sb.AppendLine("poll scan: " + poll.Milliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms wall, " +
                    (cpu2 - cpu1).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms CPU");
                // Only the count of device instance ids is printed, never the ids themselves.
                sb.AppendLine("all device instance ids known to Windows: " + CfgMgr.AllDeviceIds().Length);
                sb.AppendLine(mon.Describe());
                // Errors from both scans are shown side by side, with "none" standing in for a
                // null Error.
                sb.AppendLine("adapter found: " + full.AdapterFound + ", errors: " + (full.Error ?? "none") + " / " + (poll.Error ?? "none"));
                sb.AppendLine("winrt ok: " + poll.WinRtOk + (poll.WinRtNote != null ? " (" + poll.WinRtNote + ")" : ""));
                // With NoWinRt set, all the direct WinRT probes below are skipped, matching the
                // monitor, which was also told not to use WinRT.
                if (!opt.NoWinRt)
                {
                    // One stopwatch is restarted before each probe, so each printed figure covers
                    // only that probe's call.
                    Stopwatch w = Stopwatch.StartNew();
                    // A null result means the endpoint query failed; otherwise the report prints
                    // how many containers came back and whether the extra appearance and class
                    // properties were accepted.
                    Dictionary<Guid, AepInfo> eps = WinRtBt.PairedEndpoints(6000);
                    sb.AppendLine("winrt paired endpoints query: " + (eps == null ? "failed" : eps.Count + " endpoint container(s)") +
                        ", " + w.ElapsedMilliseconds + " ms, appearance/class properties " + (WinRtBt.ExtendedProperties ? "accepted" : "not accepted") +
                        (WinRtBt.Note != null ? " (" + WinRtBt.Note + ")" : ""));
                    w.Restart();
                    // A negative count is the query's failure signal and is printed as "query
                    // failed" rather than as a number.
                    int interfaces = WinRtBt.CountBatteryServices(6000);
                    sb.AppendLine("winrt LE Battery Service (0x180F) interfaces: " + (interfaces < 0 ? "query failed" : interfaces.ToString(CultureInfo.InvariantCulture)) + ", " + w.ElapsedMilliseconds + " ms");
                    w.Restart();
                    string gattNote;
                    // An uncached read is aimed at a fixed path that the report labels a missing
                    // service; the report line then shows the value or "no value", the returned
                    // note, and whether WinRtBt.Usable still holds after the failed read.
                    int? level = WinRtBt.ReadBatteryLevel(@"\\?\BTHLEDevice#{0000180f-0000-1000-8000-00805f9b34fb}_Dev_VID&000000_PID&0000_REV&0000_gone#0&0&0_0#{6e3bb679-4372-40c8-9eaa-4509df260cd8}", true, 6000, out gattNote);
                    sb.AppendLine("winrt bind check: " + WinRtBt.BindCheck());
                    sb.AppendLine("gatt read of a missing service: " + (level == null ? "no value" : level + "%") + " (" + (gattNote ?? "no note") + "), " + w.ElapsedMilliseconds + " ms, winrt still usable: " + WinRtBt.Usable);
                }
                // The device list comes from the poll scan, not the full scan, so it shows what
                // the regular polling path produces.
                int n = 0;
                foreach (var d in poll.Devices)
                {
                    n++;
                    // Each device line lists kind, transport flags, level and its source,
                    // connection (printed "?" when unknown), presence, hands-free and GATT battery
                    // flags, part levels when there is more than one part, any GATT note, and the
                    // hashed key.
                    sb.AppendLine("device " + n + ": kind=" + d.Kind + " " + (d.IsClassic ? "Classic " : "") + (d.IsLe ? "LE " : "") +
                        "level=" + (d.Level == null ? "-" : d.Level + "%") + " source=" + d.Source +
                        " connected=" + (d.Connected == null ? "?" : d.Connected.Value.ToString()) + " present=" + d.Present +
                        " handsFree=" + d.HasHandsFree + " gattBattery=" + d.HasGattBattery + (d.Parts.Count > 1 ? " parts=" + string.Join("/", d.Parts.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToArray()) : "") +
                        (d.GattNote != null ? " gattNote=\"" + d.GattNote + "\"" : "") + " key=" + d.Key);
                }
                // The PC's own battery is read through NativeMethods and reported separately from
                // the Bluetooth devices, including whether the read itself succeeded.
                LaptopBattery lb = NativeMethods.ReadLaptopBattery();
                sb.AppendLine("this PC battery: " + (lb.HasBattery ? lb.Percent + "%" + (lb.Charging ? " charging" : (lb.OnAc ? " plugged in" : " on battery")) : "none") + " (read=" + lb.Read + ")");
            }
            catch (Exception ex)
            {
                // Any exception stops the scanning but not the report: its type and message are
                // appended, and the file is still scrubbed and written below.
                sb.AppendLine("exception: " + ex.GetType().Name + ": " + ex.Message);
            }

            string report = sb.ToString();
            // Names, notes and messages gathered above can carry address-shaped text; every match
            // is replaced and a warning is appended, so a written report never contains a match of
            // AddressLike.
            if (AddressLike.IsMatch(report))
            {
                report = AddressLike.Replace(report, "<removed>") + "\r\nWARNING: an address-like value was removed from this report.\r\n";
            }
            // UTF8Encoding(true) writes a byte-order mark, and the file is overwritten if it
            // already exists.
            File.WriteAllText(path, report, new UTF8Encoding(true));
            // The exit code is 0 even when an exception was recorded; the outcome is only in the
            // report text.
            return 0;
        }

        // ------------------------------------------------------------------

        static BtDevice Dev(string key, int? level, bool connected)
        {
            // A minimal device for AlertEngine, HistoryStore and tray tests: it is always present
            // and a mouse, and its source is Windows only when a level is given, otherwise None.
            return new BtDevice
            {
                Key = key,
                Name = "Test " + key,
                Kind = DeviceKind.Mouse,
                Level = level,
                Source = level.HasValue ? LevelSource.Windows : LevelSource.None,
                Connected = connected,
                Present = true
            };
        }

        /// <summary>
        /// Evaluates a single device at a chosen time, so tests control the clock; the engine keeps
        /// state between calls, so the order of Feed calls on one engine matters.
        /// </summary>
        static List<Alert> Feed(AlertEngine engine, BtDevice d, DateTime when)
        {
            bool ignored;
            // The boolean out value from Evaluate is not used by any of these tests.
            return engine.Evaluate(new BtDevice[] { d }, when, out ignored);
        }

        // ------------------------------------------------------------------
        //  --selftest
        // ------------------------------------------------------------------

        public static int SelfTest(string path)
        {
            // One Checker collects the result of every check in this method and in SimulatedStack.
            Checker t = new Checker();
            // A fixed clock keeps the time-based checks (repeat suppression, quiet hours, pause,
            // heartbeat, estimates) deterministic from run to run.
            DateTime t0 = new DateTime(2026, 11, 25, 12, 0, 0);

            // Device kinds: class of device, appearance, name, and refinement.
            t.Check(Kinds.FromClassOfDevice(0x240404) == DeviceKind.Headset, "class of device 0x240404 = headset");
            // Each check pairs an input with the kind the label names, covering classic
            // class-of-device values, LE appearance values, name matching, and Refine correcting a
            // headset class to earbuds from a name.
            t.Check(Kinds.FromClassOfDevice(0x240418) == DeviceKind.Headphones, "class of device 0x240418 = headphones");
            t.Check(Kinds.FromClassOfDevice(0x240414) == DeviceKind.Speaker, "class of device 0x240414 = loudspeaker");
            t.Check(Kinds.FromClassOfDevice(0x002580) == DeviceKind.Mouse, "class of device 0x002580 = mouse");
            t.Check(Kinds.FromClassOfDevice(0x002540) == DeviceKind.Keyboard, "class of device 0x002540 = keyboard");
            t.Check(Kinds.FromClassOfDevice(0x002508) == DeviceKind.Controller, "class of device 0x002508 = gamepad");
            t.Check(Kinds.FromClassOfDevice(0x5A020C) == DeviceKind.Phone, "class of device 0x5A020C = phone");
            t.Check(Kinds.FromAppearance(0x03C2) == DeviceKind.Mouse, "LE appearance 0x03C2 = mouse");
            t.Check(Kinds.FromAppearance(0x03C1) == DeviceKind.Keyboard, "LE appearance 0x03C1 = keyboard");
            t.Check(Kinds.FromAppearance(0x03C4) == DeviceKind.Controller, "LE appearance 0x03C4 = gamepad");
            t.Check(Kinds.FromAppearance(0x0941) == DeviceKind.Earbuds, "LE appearance 0x0941 = earbud");
            t.Check(Kinds.FromAppearance(0x0943) == DeviceKind.Headphones, "LE appearance 0x0943 = headphones");
            t.Check(Kinds.FromAppearance(0x0841) == DeviceKind.Speaker, "LE appearance 0x0841 = speaker");
            t.Check(Kinds.FromName("Galaxy Buds2 Pro") == DeviceKind.Earbuds, "name: Galaxy Buds2 Pro = earbuds");
            t.Check(Kinds.FromName("WH-1000XM4") == DeviceKind.Headphones, "name: WH-1000XM4 = headphones");
            t.Check(Kinds.FromName("MX Master 3") == DeviceKind.Mouse, "name: MX Master 3 = mouse");
            t.Check(Kinds.FromName("Xbox Wireless Controller") == DeviceKind.Controller, "name: Xbox Wireless Controller = controller");
            t.Check(Kinds.FromName("JBL Flip 5") == DeviceKind.Speaker, "name: JBL Flip 5 = speaker");
            t.Check(Kinds.FromName("Keychron K2") == DeviceKind.Keyboard, "name: Keychron K2 = keyboard");
            t.Check(Kinds.Refine(DeviceKind.Headset, "Galaxy Buds Live") == DeviceKind.Earbuds, "headset class + 'Buds' name = earbuds");

            // Device keys.
            AppSettings s1 = new AppSettings(); s1.EnsureSalt();
            // A second salted settings object exists only to show that the same container id
            // hashes to a different key under another salt.
            AppSettings s2 = new AppSettings(); s2.EnsureSalt();
            // The container id ends in a twelve-hex-digit group, which the next checks use to
            // prove that the key and the settings JSON never contain it.
            string containerId = "4f3c2b1a-0000-4c5d-9e8f-a1b2c3d4e5f6";
            string k = s1.KeyFor(containerId);
            // Upper-casing the input must not change the key, so ids that differ only in letter
            // case map to the same device.
            t.Check(k == s1.KeyFor(containerId.ToUpperInvariant()), "device key is stable (case-insensitive input)");
            t.Check(k != s2.KeyFor(containerId), "device key depends on the per-install salt");
            // The checks require a 13-character key that does not contain the id's last group.
            t.Check(k.Length == 13 && !k.Contains("a1b2c3d4e5f6"), "device key is a short hash, not the input");
            t.Check(!AddressLike.IsMatch(k), "device key doesn't look like an address");

            // Settings round trip.
            s1.Warn = 25; s1.Critical = 15; s1.QuietOn = true;
            // A device name with a comma and double quotes checks escaping in the JSON writer and
            // reader; per-device critical level and CritFired flag ride along.
            s1.For(k).Name = "Travel, \"Mouse\""; s1.For(k).Critical = 5; s1.For(k).CritFired = true;
            // Serialise then parse: the checks compare globals, the salt, and per-device fields
            // after the round trip.
            AppSettings reloaded = AppSettings.FromJson(s1.ToJson());
            t.Check(reloaded.Warn == 25 && reloaded.Critical == 15 && reloaded.QuietOn && reloaded.Salt == s1.Salt, "settings JSON round trip (globals)");
            // CriticalFor(k) must return the per-device value 5 here, not the global 15, so a
            // per-device override survives the round trip.
            t.Check(reloaded.Find(k) != null && reloaded.Find(k).Name == "Travel, \"Mouse\"" && reloaded.CriticalFor(k) == 5 && reloaded.Find(k).CritFired, "settings JSON round trip (per device)");
            t.Check(!s1.ToJson().Contains("a1b2c3d4e5f6"), "settings never contain the container id");

            // AlertEngine against synthetic devices.
            AppSettings esettings = new AppSettings();
            // Default settings: the checks below expect a low alert at 20% and a critical alert at
            // 10%, with nothing above 20%.
            AlertEngine eng = new AlertEngine(esettings);

            // The sequence on one engine is 25, 20, 18, 10, 9, 60, 20: only 20 (low), 10
            // (critical) and the final 20 after charging to 60 alert, so each threshold fires once
            // until a charge re-arms it.
            t.Check(Feed(eng, Dev("m", 25, true), t0).Count == 0, "25% (above 20%): no alert");
            List<Alert> a1 = Feed(eng, Dev("m", 20, true), t0.AddMinutes(1));
            t.Check(a1.Count == 1 && a1[0].Type == AlertKind.Low, "20%: low alert");
            t.Check(Feed(eng, Dev("m", 18, true), t0.AddMinutes(2)).Count == 0, "18%: no repeat");
            List<Alert> a2 = Feed(eng, Dev("m", 10, true), t0.AddMinutes(3));
            t.Check(a2.Count == 1 && a2[0].Type == AlertKind.Critical, "10%: critical alert");
            t.Check(Feed(eng, Dev("m", 9, true), t0.AddMinutes(4)).Count == 0, "9%: no repeat");
            t.Check(Feed(eng, Dev("m", 60, true), t0.AddMinutes(30)).Count == 0, "charged to 60%: no alert, re-armed");
            List<Alert> a3 = Feed(eng, Dev("m", 20, true), t0.AddMinutes(60));
            t.Check(a3.Count == 1 && a3[0].Type == AlertKind.Low, "after a charge, 20% alerts again");

            // A device that disconnected while low must not alert.
            AlertEngine eng2 = new AlertEngine(new AppSettings());
            // The device reports 5% but is not connected, so the level is treated as last known
            // and produces no alert on this fresh engine.
            t.Check(Feed(eng2, Dev("s", 5, false), t0).Count == 0,
                "a disconnected device's last known 5% never alerts");

            // 100% alert.
            AlertEngine eng3 = new AlertEngine(new AppSettings { FullAlert = true });
            // With FullAlert on, a device first seen already at 100% stays silent; the alert needs
            // a rise to 100% that the engine has watched.
            t.Check(Feed(eng3, Dev("h", 100, true), t0).Count == 0,
                "first sighting at 100%: silent");
            // These two feeds set up the rise 80 to 90, so the next reading at 100% counts as a
            // completed charge.
            Feed(eng3, Dev("h", 80, true), t0.AddHours(1));
            Feed(eng3, Dev("h", 90, true), t0.AddHours(2));
            List<Alert> fa = Feed(eng3, Dev("h", 100, true), t0.AddHours(3));
            t.Check(fa.Count == 1 && fa[0].Type == AlertKind.Full, "80% → 100% with full alert on: fully charged");
            // A second 100% reading an hour later produces nothing, so the full alert fires once
            // per charge.
            t.Check(Feed(eng3, Dev("h", 100, true), t0.AddHours(4)).Count == 0, "100% again: no repeat");

            // Per-device thresholds, alerts off, quiet hours, posture.
            AppSettings noAlerts = new AppSettings();
            // For("x") creates or returns the per-device entry; turning its alerts off silences
            // even 5%.
            noAlerts.For("x").Alerts = false;
            t.Check(Feed(new AlertEngine(noAlerts), Dev("x", 5, true), t0).Count == 0,
                "alerts off for a device: none");
            AppSettings ownLevel = new AppSettings();
            // The per-device warn level of 40 overrides the global one, so 35% alerts as low here
            // while it would not under the defaults.
            ownLevel.For("p").Warn = 40;
            List<Alert> pt = Feed(new AlertEngine(ownLevel), Dev("p", 35, true), t0);
            t.Check(pt.Count == 1 && pt[0].Type == AlertKind.Low, "per-device level 40%: 35% alerts");

            // Quiet hours are minutes since midnight, 1320 to 420; a start later than the end
            // means the window wraps past midnight.
            AppSettings quietHours = new AppSettings { QuietOn = true, QuietFrom = 22 * 60, QuietTo = 7 * 60 };
            AlertEngine eng4 = new AlertEngine(quietHours);
            DateTime night = new DateTime(2026, 11, 25, 23, 0, 0);
            // 23:00 is inside the window and 23:00 plus 9 hours, 08:00, is outside it.
            t.Check(quietHours.InQuietHours(night) && !quietHours.InQuietHours(night.AddHours(9)), "quiet hours 22:00–07:00 wrap midnight");
            // In quiet hours the alert is not returned but kept in Held; the count of 1 shows it
            // was queued rather than dropped.
            t.Check(Feed(eng4, Dev("q", 15, true), night).Count == 0 && eng4.Held.Count == 1, "15% at 23:00 in quiet hours: held");
            // 8.1 hours after 23:00 is 07:06, past the 07:00 end; the held low alert comes out
            // with this call even though the level has moved to 14%.
            List<Alert> morning = Feed(eng4, Dev("q", 14, true), night.AddHours(8.1));
            t.Check(morning.Count == 1 && morning[0].Type == AlertKind.Low, "07:06: the held alert is delivered");

            // A device that charged back up during the night drops its own held alert.
            AlertEngine engQ = new AlertEngine(quietHours);
            // Queue a held alert at 8% during quiet hours, then report 70% after the window ends.
            Feed(engQ, Dev("r", 8, true), night);
            // Because the device charged while the alert was held, the morning call returns
            // nothing and empties Held.
            t.Check(Feed(engQ, Dev("r", 70, true), night.AddHours(8.1)).Count == 0 && engQ.Held.Count == 0,
                "charged during the night: held alert dropped");

            // Pause.
            AlertEngine eng5 = new AlertEngine(new AppSettings { PausedUntil = t0.AddHours(1) });
            t.Check(Feed(eng5, Dev("z", 9, true), t0).Count == 0, "paused: held");
            t.Check(Feed(eng5, Dev("z", 9, true), t0.AddHours(1.1)).Count == 1, "pause over: delivered");

            // Two batteries at once: one combined notification.
            string ct, cb;
            // Compose merges several alerts into one title and body, written to the two out
            // strings.
            AlertEngine.Compose(new List<Alert> { Mk("A", AlertKind.Critical, 9), Mk("B", AlertKind.Low, 18) }, out ct, out cb);
            // The expected title counts the devices, and the body begins with "A 9%", the first
            // alert in the list.
            t.Check(ct == "2 Bluetooth devices need charging" && cb.StartsWith("A 9%"), "two alerts at once: one combined notification");

            // History store.
            HistoryStore store = new HistoryStore(null);
            // History rules traced on one device: the first level logs, the same level a minute
            // later does not, a connected heartbeat logs after 31 minutes, a change to 49 logs, a
            // disconnect logs, a later disconnected repeat does not, and a null level logs
            // nothing.
            BtDevice hd = Dev("h1", 50, true);
            t.Check(store.Record(hd, t0), "first level: logged");
            t.Check(!store.Record(hd, t0.AddMinutes(1)), "same level a minute later: not logged");
            t.Check(store.Record(hd, t0.AddMinutes(31)), "connected, 31 min later: heartbeat logged");
            hd.Level = 49;
            t.Check(store.Record(hd, t0.AddMinutes(32)), "level change: logged");
            hd.Connected = false;
            t.Check(store.Record(hd, t0.AddMinutes(33)), "disconnect: logged");
            t.Check(!store.Record(hd, t0.AddMinutes(200)), "disconnected, same last known level: not logged again");
            hd.Level = null;
            t.Check(!store.Record(hd, t0.AddMinutes(201)), "no level: nothing logged");
            // CSV export hygiene: spreadsheets treat a leading '=', '+', '-', '@'
            // as a formula, and quoting alone doesn't stop that.
            Sample[] edge = new[] { new Sample(t0, "k", 42, true) };
            // The name function returns text with a leading '=', a comma and quotes; the expected
            // field is "'=cmd|x, ""q""": an apostrophe prefix, doubled quotes, and the whole field
            // quoted.
            string csv = HistoryStore.ToCsv(edge, key => "=cmd|x, \"q\"", key => "Mouse");
            // The second half checks the level and the connected flag, written as "yes", in the
            // rest of the row.
            t.Check(csv.Contains("\"'=cmd|x, \"\"q\"\"\"") && csv.Contains(",42,yes"), "CSV: quoting and formula-injection guard");

            // Estimates over the demo data set, noted for reading.
            DataSet demo = DemoData.Create(t0);
            // The demo data set gives each device a history; each device's estimate is written as
            // a Note for reading, not counted as a check.
            foreach (var d in demo.Devices)
            {
                // Only samples within the last HistoryStore.ShowDays days before t0 are passed to
                // the estimate.
                List<Sample> hist = demo.History.For(d.Key, t0.AddDays(-HistoryStore.ShowDays));
                Estimate e = Estimate.For(hist, d.Level, d.LevelIsLive, t0);
                t.Note(d.Name + ": " + (d.Level == null ? "no level" : d.Level + "%") + ", " + hist.Count + " samples, " + e.Headline + (e.Detail != null ? " — " + e.Detail : ""));
            }

            BtDevice mouseDemo = demo.Devices.First(d => d.Key == "demo-mouse");
            // The mouse's own history is reused with the level forced to 9% and marked live, so
            // the check tests the projection from a low level, not the demo's stored level.
            Estimate mouseEstimate = Estimate.For(demo.History.For(mouseDemo.Key, t0.AddDays(-HistoryStore.ShowDays)), 9, true, t0);
            t.Check(mouseEstimate.HoursLeft.HasValue && mouseEstimate.HoursLeft.Value > 24 && mouseEstimate.HoursLeft.Value < 24 * 30,
                "demo mouse 9%: time left between 1 and 30 days");
            // The demo set must hold six devices with exactly five having a level, which the notes
            // above rely on.
            t.Check(demo.Devices.Count == 6 && demo.Devices.Count(d => d.Level.HasValue) == 5,
                "demo: 6 devices, 5 with a level");
            // Worked example: 80% to 60% over 10 hours is 2% per hour, so at 60% the estimate must
            // be 30 hours, within half an hour.
            List<Sample> draining = new List<Sample> { new Sample(t0.AddHours(-10), "x", 80, true), new Sample(t0.AddHours(-5), "x", 70, true), new Sample(t0, "x", 60, true) };
            Estimate edrain = Estimate.For(draining, 60, true, t0);
            t.Check(edrain.HoursLeft.HasValue && Math.Abs(edrain.HoursLeft.Value - 30) < 0.5,
                "estimate: 20% in 10 h at 60% = 30 h left");
            // A rising series of 20, 50, 80 over two hours must be reported as charging rather
            // than given a time left.
            List<Sample> rising = new List<Sample> { new Sample(t0.AddHours(-2), "x", 20, true), new Sample(t0.AddHours(-1), "x", 50, true), new Sample(t0, "x", 80, true) };
            Estimate echarge = Estimate.For(rising, 80, true, t0);
            t.Check(echarge.Charging, "estimate: rising level = charging");

            // Tray tooltip fits, pin wins, icons, tints.
            List<BtDevice> many = new List<BtDevice>();
            // Nine connected devices at 10% through 90%, which is enough to test that the tooltip
            // text is trimmed to fit.
            for (int i = 0; i < 9; i++) many.Add(Dev("t" + i, 10 + i * 10, true));
            string tip = Agent.Tooltip(many, new AppSettings(), t0);
            // The tooltip must stay within 127 characters; the actual length is put in the label
            // so a failure shows how far over it went.
            t.Check(tip.Length <= 127, "tray tooltip stays within 127 characters (" + tip.Length + ")");
            AppSettings pin = new AppSettings { PinnedKey = "t5" };
            t.Check(Agent.TrayDevice(many, pin).Key == "t5", "tray shows the pinned device");
            // With no pin the tray picks the lowest level, t0 at 10%; with PinnedKey set, the
            // pinned t5 wins despite its 60%.
            t.Check(Agent.TrayDevice(many, new AppSettings()).Key == "t0", "tray shows the lowest level");
            // Under default settings 10% maps to the critical look, and a disconnected device
            // keeps only a stale look whatever its level.
            t.Check(Agent.LookFor(many[0], new AppSettings()) == TrayLook.Critical, "10% tray look = critical");
            t.Check(Agent.LookFor(Dev("u", 50, false), new AppSettings()) == TrayLook.Stale, "disconnected last known level = grey tray icon");

            // Spare batteries are offered only for a mouse, keyboard or controller
            // at or below 20%, never for devices with built-in batteries.
            Func<DeviceKind, int?, string> spareFor = (devKind, lv) =>
            {
                BtDevice sd = Dev("s", lv, true);
                sd.Kind = devKind;
                return DeviceCard.SpareType(sd);
            };
            // The boundary is inclusive: 20% offers AA for a keyboard, while 21% and a missing
            // level offer nothing.
            t.Check(spareFor(DeviceKind.Mouse, 9) == "aa" && spareFor(DeviceKind.Keyboard, 20) == "aa",
                "spare batteries: mouse 9% and keyboard 20% → AA");
            t.Check(spareFor(DeviceKind.Controller, 15) == "controller",
                "spare batteries: controller 15% → controller packs");
            t.Check(spareFor(DeviceKind.Keyboard, 21) == null && spareFor(DeviceKind.Mouse, null) == null,
                "spare batteries: not above 20% or without a level");
            t.Check(spareFor(DeviceKind.Headphones, 5) == null && spareFor(DeviceKind.Earbuds, 5) == null
                && spareFor(DeviceKind.Headset, 5) == null && spareFor(DeviceKind.Speaker, 5) == null,
                "spare batteries: never for headphones, earbuds, headsets or speakers (built-in batteries)");

            // Notification texts carry no shopping links or spare-battery wording.
            bool actionsRight = true;
            // Three alert kinds times three device kinds gives nine notifications; any one
            // containing the blocked words or "http" fails the single check below.
            foreach (AlertKind kind in new[] { AlertKind.Low, AlertKind.Critical, AlertKind.Full })
                foreach (DeviceKind dk in new[] { DeviceKind.Mouse, DeviceKind.Controller, DeviceKind.Headphones })
                {
                    Alert a = Mk("Dev", kind, 9);
                    a.Kind = dk;
                    string words = a.Title + " " + a.Body;
                    // The first two words are matched case-insensitively, while "http" is matched
                    // case-sensitively with Contains.
                    if (words.IndexOf("spare", StringComparison.OrdinalIgnoreCase) >= 0
                        || words.IndexOf("lanmelio", StringComparison.OrdinalIgnoreCase) >= 0
                        || words.Contains("http")) actionsRight = false;
                }
            t.Check(actionsRight, "notifications contain no shopping links or 'spare batteries' text");

            // The full discovery pipeline against a simulated Windows stack.
            SimulatedStack(t);

            // And the real machine's adapter.
            try
            {
                // The real-machine check builds its own monitor without the fake PnP, so it reads
                // this PC's Bluetooth tree; a throw is recorded as a failure instead of ending the
                // run.
                AppSettings eps = new AppSettings();
                DeviceMonitor mon = new DeviceMonitor(id => eps.KeyFor(id));
                ScanResult r = mon.Read(true);
                // The pass condition is only that Error is null; the device count and time go into
                // the label for reading.
                t.Check(r.Error == null, "real discovery runs without errors (" + r.Devices.Count + " device(s), " + r.Milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms)");
                // Every real device must have a key, and none may look like an address.
                t.Check(r.Devices.All(d => d.Key != null && !AddressLike.IsMatch(d.Key)), "real devices have hashed keys only");
            }
            catch (Exception ex) { t.Check(false, "real discovery threw " + ex.GetType().Name); }

            // This PC's own battery must read, when a battery is present.
            LaptopBattery lb = NativeMethods.ReadLaptopBattery();
            // This checks only that the power status read succeeded; a PC without a battery still
            // passes.
            t.Check(lb.Read, "GetSystemPowerStatus works (" + (lb.HasBattery ? lb.Percent + "%" : "no battery") + ")");

            // The self-test file is written with a byte-order mark and overwrites any earlier run.
            File.WriteAllText(path, t.ToString(), new UTF8Encoding(true));
            // The exit code is 0 only when no check failed, so scripts can test the result without
            // parsing the file.
            return t.Failed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------

        sealed class FakePnp : IPnp
        {
            /// <summary>
            /// Node ids in insertion order; AllDeviceIds returns them in this order, and a node's
            /// handle is its 1-based position here.
            /// </summary>
            readonly List<string> ids = new List<string>();
            /// <summary>
            /// Id lookups ignore letter case, so Locate, Set and the interfaces table match ids
            /// however they are cased.
            /// </summary>
            readonly Dictionary<string, int> handles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each handle maps to its property bag, keyed by the text form that K builds from a
            /// property key.
            /// </summary>
            readonly Dictionary<int, Dictionary<string, object>> props = new Dictionary<int, Dictionary<string, object>>();
            /// <summary>
            /// Device interface paths per node id, returned by InterfacesOf whatever interface
            /// class is asked for.
            /// </summary>
            readonly Dictionary<string, string[]> ifaces = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A property key becomes its format id in "N" form, a slash, and the property id, so
            /// two keys match only when both parts are equal.
            /// </summary>
            static string K(CfgMgr.DEVPROPKEY k) { return k.fmtid.ToString("N") + "/" + k.pid; }

            /// <summary>
            /// Adds a node with alternating key/value arguments; a trailing unpaired argument is
            /// ignored, and the node is marked present unless IsPresent is given.
            /// </summary>
            public void Node(string id, params object[] kv)
            {
                ids.Add(id);
                // The handle is read after the add, so the first node gets handle 1 and Locate can
                // use 0 to mean not found.
                int h = ids.Count;
                handles[id] = h;
                Dictionary<string, object> p = new Dictionary<string, object>();
                for (int i = 0; i + 1 < kv.Length; i += 2) p[K((CfgMgr.DEVPROPKEY)kv[i])] = kv[i + 1];
                // Default presence means only the adapter-off test has to mark nodes absent,
                // through Set.
                if (!p.ContainsKey(K(CfgMgr.IsPresent))) p[K(CfgMgr.IsPresent)] = true;
                props[h] = p;
            }

            /// <summary>
            /// Registering again for the same id replaces its interface paths.
            /// </summary>
            public void Interface(string id, params string[] paths) { ifaces[id] = paths; }
            /// <summary>
            /// Set goes through the handles table, so using an id that was never added throws
            /// KeyNotFoundException.
            /// </summary>
            public void Set(string id, CfgMgr.DEVPROPKEY key, object value) { props[handles[id]][K(key)] = value; }

            /// <summary>
            /// Null means either an unknown handle or a property the node does not have; the typed
            /// getters turn a wrong type into null as well.
            /// </summary>
            object Get(int h, CfgMgr.DEVPROPKEY key)
            {
                Dictionary<string, object> p;
                object v;
                return props.TryGetValue(h, out p) && p.TryGetValue(K(key), out v) ? v : null;
            }

            /// <summary>
            /// A copy is returned, so the caller can iterate while Set changes property values.
            /// </summary>
            public string[] AllDeviceIds() { return ids.ToArray(); }
            /// <summary>
            /// Handle 0 is returned for unknown ids, mirroring the not-found case of the real
            /// locate call.
            /// </summary>
            public int Locate(string deviceId) { int h; return handles.TryGetValue(deviceId, out h) ? h : 0; }
            /// <summary>
            /// A value of any other type reads as null through the as cast.
            /// </summary>
            public string GetString(int h, CfgMgr.DEVPROPKEY key) { return Get(h, key) as string; }
            public Guid? GetGuid(int h, CfgMgr.DEVPROPKEY key) { return Get(h, key) is Guid ? (Guid)Get(h, key) : (Guid?)null; }
            public bool? GetBool(int h, CfgMgr.DEVPROPKEY key) { return Get(h, key) is bool ? (bool)Get(h, key) : (bool?)null; }
            /// <summary>
            /// Only a boxed int is recognised as a number; a long or short value reads as null.
            /// Numeric properties passed to Node must therefore be ints.
            /// </summary>
            public long? GetNumber(int h, CfgMgr.DEVPROPKEY key) { return Get(h, key) is int ? (int)Get(h, key) : (long?)null; }
            /// <summary>
            /// Only a boxed DateTime is accepted, so the speaker's last-connected time has to be
            /// given as a DateTime.
            /// </summary>
            public DateTime? GetFileTime(int h, CfgMgr.DEVPROPKEY key) { return Get(h, key) is DateTime ? (DateTime)Get(h, key) : (DateTime?)null; }
            /// <summary>
            /// Unknown ids yield an empty array, not null, so callers can enumerate the result
            /// directly.
            /// </summary>
            public string[] InterfacesOf(Guid cls, string id) { string[] p; return ifaces.TryGetValue(id, out p) ? p : new string[0]; }
        }

        /// <summary>
        /// Builds a fake device tree covering headphones, a mouse, earbuds, a speaker, a keyboard
        /// and a USB receiver, then checks grouping, level sources, GATT read limits, key hashing,
        /// diagnostics and the adapter going off.
        /// </summary>
        static void SimulatedStack(Checker t)
        {
            // New container GUIDs on every run, so device keys differ between runs; the key check
            // below recomputes the expected key from the same GUID.
            Guid container1 = Guid.NewGuid(), container2 = Guid.NewGuid(), container3 = Guid.NewGuid(),
                container4 = Guid.NewGuid(), container5 = Guid.NewGuid(), container6 = Guid.NewGuid();

            FakePnp pnp = new FakePnp();

            // The adapter node.
            pnp.Node(@"BTH\MS_BTHBRB\7&1A2B&0&1");

            // Headphones: the Classic device node claims the container; its
            // hands-free node carries the same container and the level.
            pnp.Node(@"BTHENUM\DEV_A0B1C2D3E4F5\7&2&0&BLUETOOTHDEVICE_A0B1C2D3E4F5",
                CfgMgr.ContainerId, container1, CfgMgr.FriendlyName, "WH-Studio 700",
                CfgMgr.ClassOfDevice, 0x240404, CfgMgr.IsConnected, true, CfgMgr.Class, "Bluetooth");
            // This node shares the headphones' container and carries the battery property at 70;
            // the check below expects the level to be taken from here.
            pnp.Node(@"BTHENUM\{0000111E-0000-1000-8000-00805F9B34FB}_VID&0001005D_PID&A001\7&3&0&A0B1C2D3E4F5_C00000000",
                CfgMgr.ContainerId, container1, CfgMgr.Class, "Bluetooth", CfgMgr.BluetoothBattery, 70);
            // The MEDIA and AudioEndpoint nodes share the same container too, so grouping has to
            // fold them into the one headphones device.
            pnp.Node(@"BTHHFENUM\BTHHFPAUDIO\8&4&0&97",
                CfgMgr.ContainerId, container1, CfgMgr.Class, "MEDIA");
            pnp.Node(@"SWD\MMDEVAPI\{0.0.0.00000000}.{11111111-2222-3333-4444-555555555555}",
                CfgMgr.ContainerId, container1, CfgMgr.Class, "AudioEndpoint");

            // A mouse: the LE node, its HID service node and Mouse child, and
            // a Battery Service child node with its device interface.
            pnp.Node(@"BTHLE\DEV_C1C2C3C4C5C6\7&5&0&C1C2C3C4C5C6",
                CfgMgr.ContainerId, container2, CfgMgr.FriendlyName, "Office Pointer", CfgMgr.IsConnected, true);
            // The HID service node and its Mouse-class child share the mouse's container; the
            // check expects the kind to come from the Mouse child.
            pnp.Node(@"BTHLEDEVICE\{00001812-0000-1000-8000-00805F9B34FB}_DEV_VID&02046D_PID&B023_REV&0003_C1C2C3C4C5C6\8&6&0&0014",
                CfgMgr.ContainerId, container2, CfgMgr.Class, "HIDClass");
            pnp.Node(@"HID\{00001812-0000-1000-8000-00805F9B34FB}_DEV_VID&02046D_PID&B023_REV&0003_C1C2C3C4C5C6&COL01\9&7&0&0000",
                CfgMgr.ContainerId, container2, CfgMgr.Class, "Mouse");
            // This interface path is the key the injected GATT read uses to return 57 for the
            // mouse.
            string mouseBattery = @"\\?\SIM#mouse-battery";
            // The mouse's Battery Service child node; the interface registered for it leads
            // discovery to mouseBattery.
            pnp.Node(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_VID&02046D_PID&B023_REV&0003_C1C2C3C4C5C6\8&8&0&0012",
                CfgMgr.ContainerId, container2, CfgMgr.Class, "Bluetooth");
            pnp.Interface(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_VID&02046D_PID&B023_REV&0003_C1C2C3C4C5C6\8&8&0&0012", mouseBattery);

            // Earbuds, not connected: two Battery Service child nodes sharing
            // one container.
            pnp.Node(@"BTHLE\DEV_D1D2D3D4D5D6\7&9&0&D1D2D3D4D5D6",
                CfgMgr.ContainerId, container3, CfgMgr.FriendlyName, "Buds X", CfgMgr.IsConnected, false);
            // Two interface paths for one earbud container; the cached values are 80 and 60, and
            // the lower one should be shown.
            string left = @"\\?\SIM#left";
            string right = @"\\?\SIM#right";
            // Both Battery Service nodes carry only the container id, so the parts are tied to the
            // earbuds through the container alone.
            pnp.Node(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_D1D2D3D4D5D6\8&10&0&0020",
                CfgMgr.ContainerId, container3);
            pnp.Node(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_D1D2D3D4D5D6\8&11&0&0030",
                CfgMgr.ContainerId, container3);
            pnp.Interface(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_D1D2D3D4D5D6\8&10&0&0020", left);
            pnp.Interface(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_D1D2D3D4D5D6\8&11&0&0030", right);

            // A speaker that's off: Classic node only, with a last-connected
            // time and no level anywhere (class of device 0x240414).
            DateTime lastConnected = DateTime.Now.AddHours(-5);
            // Last connected five hours before now, with no battery property anywhere in its
            // container, so the speaker must have no level.
            pnp.Node(@"BTHENUM\DEV_E1E2E3E4E5E6\7&12&0&BLUETOOTHDEVICE_E1E2E3E4E5E6",
                CfgMgr.ContainerId, container4, CfgMgr.FriendlyName, "Garden Box",
                CfgMgr.ClassOfDevice, 0x240414, CfgMgr.IsConnected, false,
                CfgMgr.LastConnectedTime, lastConnected);

            // An LE keyboard whose level is on the device node itself.
            pnp.Node(@"BTHLE\DEV_F1F2F3F4F5F6\7&13&0&F1F2F3F4F5F6",
                CfgMgr.ContainerId, container5, CfgMgr.FriendlyName, "Desk Board", CfgMgr.BluetoothBattery, 88);

            // A USB receiver: no Bluetooth node, must be ignored.
            pnp.Node(@"USB\VID_046D&PID_C52B\5&1234&0&3", CfgMgr.ContainerId, container6, CfgMgr.Class, "USB");
            // These nodes have no Bluetooth node in their container, so the check expects the
            // whole container to be left out of the device list.
            pnp.Node(@"HID\VID_046D&PID_C52B&MI_00\7&99&0&0000", CfgMgr.ContainerId, container6, CfgMgr.Class, "Mouse");

            // WinRT supplies the keyboard's connection and appearance; the
            // injected GATT read gives the mouse a live value, while the earbuds
            // only answer from the cache (80/60).
            Dictionary<string, int> gattCalls = new Dictionary<string, int>();
            // Values per interface path, which the fake GATT read returns for any read it does not
            // fail.
            Dictionary<string, int?> values =
                new Dictionary<string, int?> { { mouseBattery, 57 }, { left, 80 }, { right, 60 } };

            // The salt is created before the monitor so that every key computed in this test uses
            // the same salt.
            AppSettings s = new AppSettings();
            s.EnsureSalt();

            // The constructor overload taking pnp makes the monitor read the fake tree instead of
            // the system's device tree.
            DeviceMonitor mon = new DeviceMonitor(id => s.KeyFor(id), pnp);
            // WinRT is declared usable so the monitor calls the injected AepQuery and GattRead
            // instead of the real WinRT calls.
            mon.WinRtUsable = () => true;
            // Only the keyboard's container gets endpoint data, connected with appearance 0x03C1,
            // which the earlier appearance check maps to a keyboard.
            mon.AepQuery = ms => new Dictionary<Guid, AepInfo>
            {
                { container5, new AepInfo { Container = container5, Connected = true, Appearance = 0x03C1 } }  // keyboard
            };
            // Counts each call by path and by "/live" or "/cached", so the tests can tell how many
            // uncached reads each device received.
            mon.GattRead = (string path, bool uncached, int timeout, out string note) =>
            {
                note = null;
                string key = path + (uncached ? "/live" : "/cached");
                int c; gattCalls[key] = gattCalls.TryGetValue(key, out c) ? c + 1 : 1;
                // Uncached reads of the earbuds fail with a note, so their levels can only come
                // from cached reads, which returns 80 and 60.
                if (uncached && (path.EndsWith("left") || path.EndsWith("right")))
                {
                    note = "it is out of range or asleep";
                    return null;
                }
                // Paths missing from the table return null, as a read that found no value.
                int? v; return values.TryGetValue(path, out v) ? v : null;
            };

            // A full scan first, which is where the tests expect the one uncached read for the
            // connected mouse.
            ScanResult r = mon.Read(true);
            Func<string, BtDevice> pick = name => r.Devices.FirstOrDefault(d => d.Name == name);
            t.Check(r.Error == null && r.AdapterFound, "simulated stack: scan without errors, adapter found");
            // Six containers were built; the adapter and the USB receiver are not counted, leaving
            // five devices, and the label prints the actual count on failure.
            t.Check(r.Devices.Count == 5, "simulated stack: 5 paired devices grouped by container (USB receiver ignored) — got " + r.Devices.Count);

            var headphones = pick("WH-Studio 700");
            var mouse = pick("Office Pointer");
            var earbuds = pick("Buds X");
            var speaker = pick("Garden Box");
            var board = pick("Desk Board");

            // Each check picks a device by its friendly name and tests level, source, connection
            // and kind together, so a null pick fails the check instead of throwing.
            t.Check(headphones != null && headphones.Level == 70 && headphones.Source == LevelSource.Windows
                && headphones.IsConnected && headphones.HasHandsFree && headphones.Kind == DeviceKind.Headphones,
                "Classic headphones: 70% from the hands-free node's PnP property, connected, headphones");
            t.Check(mouse != null && mouse.Level == 57 && mouse.Source == LevelSource.Gatt
                && mouse.Kind == DeviceKind.Mouse && mouse.HasGattBattery,
                "LE mouse: 57% read live from the Battery Service, type from its Mouse child node");
            // The earbuds hold two parts, so the shown level is the lower cached value, 60 out of
            // 80 and 60, and its source is the cached GATT source.
            t.Check(earbuds != null && earbuds.Level == 60 && earbuds.Parts.Count == 2
                && earbuds.Source == LevelSource.GattCached && earbuds.Connected == false && earbuds.Kind == DeviceKind.Earbuds,
                "LE earbuds, disconnected: two Battery Services, cached 80/60, lowest shown");
            // With no level, NoLevelReason must start with "Not connected", since the speaker is
            // off.
            t.Check(speaker != null && speaker.Level == null && speaker.Kind == DeviceKind.Speaker
                && speaker.LastConnected != null && Look.NoLevelReason(speaker).StartsWith("Not connected"),
                "Classic speaker: no level, last connected time, 'not connected' reason");
            // The keyboard level comes from the node property, and its connection and kind come
            // only from the injected endpoint data.
            t.Check(board != null && board.Level == 88 && board.Connected == true && board.Kind == DeviceKind.Keyboard,
                "LE keyboard: level on the device node, connection and type from WinRT");
            t.Check(r.Devices.All(d => d.Key != null && d.Key.Length == 13 && !AddressLike.IsMatch(d.Key)),
                "simulated devices: hashed keys only");
            // The key must equal the salted hash of the container GUID written in "D" form, the
            // same input KeyFor gets in the settings test.
            t.Check(s.KeyFor(container1.ToString("D")) == headphones.Key, "device key = salted hash of the container id");

            // The uncached read happens once per device: the second scan uses
            // Windows' cached value and only refreshes every 5 minutes.
            int gattNow = gattCalls.ContainsKey(mouseBattery + "/live") ? gattCalls[mouseBattery + "/live"] : 0;
            t.Check(gattNow == 1 && !gattCalls.ContainsKey(left + "/live"), "live GATT read only for the connected device (disconnected earbuds: cached only)");
            // A poll scan straight after the full scan: the expected count stays at 1 and the
            // mouse keeps 57% from the Gatt source.
            ScanResult poll = mon.Read(false);
            int gattLater = gattCalls[mouseBattery + "/live"];
            var mousePoll = poll.Devices.Where(d => d.Name == "Office Pointer").FirstOrDefault();
            t.Check(gattLater == 1 && mousePoll != null && mousePoll.Level == 57 && mousePoll.Source == LevelSource.Gatt,
                "next minute: no new live read (5-minute limit), Windows' cached value used");

            // A changed PnP level on the hands-free node.
            pnp.Set(@"BTHENUM\{0000111E-0000-1000-8000-00805F9B34FB}_VID&0001005D_PID&A001\7&3&0&A0B1C2D3E4F5_C00000000",
                CfgMgr.BluetoothBattery, 60);
            // After the hands-free node's property is changed to 60, a poll must report 60,
            // showing that polls reread PnP properties.
            ScanResult poll2 = mon.Read(false);
            t.Check(poll2.Devices.First(d => d.Name == "WH-Studio 700").Level == 60, "poll picks up a changed PnP level");

            // Diagnostics: commands and counts only, never ids or addresses.
            string dump = mon.Describe();
            // The description must contain nothing address-shaped, no fake interface path and no
            // Classic node id prefix.
            t.Check(!AddressLike.IsMatch(dump) && !dump.Contains("SIM#") && !dump.Contains("BTHENUM\\DEV_A0"),
                "diagnostics contain no ids or addresses");

            // Adapter off: devices vanish from the tree, but the scan succeeds
            // and the last known level is kept, not live.
            foreach (string id in pnp.AllDeviceIds()) pnp.Set(id, CfgMgr.IsPresent, false);
            // Every node has been marked absent, including the adapter, before this full scan.
            ScanResult off = mon.Read(true);
            var headphonesOff = off.Devices.FirstOrDefault(d => d.Name == "WH-Studio 700");
            t.Check(!off.AdapterFound || off.Devices.Count > 0, "adapter off: devices still listed");
            // The headphones must stay listed as absent and not connected, keeping 60% but marked
            // not live, so alerts skip them.
            t.Check(headphonesOff != null && !headphonesOff.Present && headphonesOff.Connected == false && headphonesOff.Level == 60 && headphonesOff.LevelIsLive == false,
                "adapter off: not connected, last known level kept, no alerts from it");
        }

        /// <summary>
        /// A discovery engine over a fake PnP stack and a counting battery source,
        /// for tests that are about polling cadence rather than Bluetooth details.
        /// </summary>
        public static DeviceMonitor SimulatedMonitor(AppSettings s)
        {
            // A smaller fake tree with fixed GUIDs, so keys stay the same for one salt across
            // calls; it is built for tests about how often reads happen.
            FakePnp pnp = new FakePnp();
            Guid audio = new Guid("0f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0");
            Guid mouse = new Guid("1a2b3c4d-5e6f-4071-8293-a4b5c6d7e8f9");

            // The adapter, Classic headphones, and an LE mouse with a Battery Service.
            pnp.Node(@"BTH\MS_BTHBRB\7&1A2B&0&1");
            pnp.Node(@"BTHENUM\DEV_A0B1C2D3E4F5\7&2&0&BLUETOOTHDEVICE_A0B1C2D3E4F5",
                CfgMgr.ContainerId, audio, CfgMgr.FriendlyName, "Sim Headphones",
                CfgMgr.ClassOfDevice, 0x240418, CfgMgr.IsConnected, true);
            pnp.Node(@"BTHENUM\{0000111E-0000-1000-8000-00805F9B34FB}_VID&0001005D_PID&A001\7&3&0&A0B1C2D3E4F5_C00000000",
                CfgMgr.ContainerId, audio, CfgMgr.BluetoothBattery, 64);

            pnp.Node(@"BTHLE\DEV_C1C2C3C4C5C6\7&5&0&C1C2C3C4C5C6",
                CfgMgr.ContainerId, mouse, CfgMgr.FriendlyName, "Sim Mouse", CfgMgr.IsConnected, true);
            string svc = @"\\?\SIM#mouse-battery";
            pnp.Node(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_C1C2C3C4C5C6\8&8&0&0012",
                CfgMgr.ContainerId, mouse);
            pnp.Interface(@"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}_DEV_C1C2C3C4C5C6\8&8&0&0012", svc);

            // The settings passed in supply the key function, so keys depend on that object's
            // salt.
            DeviceMonitor mon = new DeviceMonitor(id => s.KeyFor(id), pnp);
            // The counter is captured by the GATT delegate and shared by every read through this
            // monitor for as long as it lives.
            int scans = 0;
            mon.WinRtUsable = () => true;
            // An empty endpoint result: there is no WinRT data about any container.
            mon.AepQuery = ms => new Dictionary<Guid, AepInfo>();

            // The level drops seven percent per read, down to 5%, so a test can
            // see how many times the read ran.
            mon.GattRead = (string path, bool uncached, int timeout, out string note) =>
            {
                note = null;
                scans++;
                // Successive reads return 30, 23, 16, 9 and then 5, since 30 − 7 × 4 = 2 is raised
                // to the floor of 5, which lets a test infer the number of reads from the level.
                return Math.Max(5, 30 - 7 * (scans - 1));
            };
            return mon;
        }

        // ------------------------------------------------------------------

        static Alert Mk(string name, AlertKind k, int level)
        {
            // Key and Name are both set to the given name; Kind keeps its default unless the
            // caller sets it, as the notification-wording test does.
            return new Alert { Key = name, Name = name, Type = k, Level = level };
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// --startup-cli reports the launch-at-login entry and, with `on`/`off`,
        /// changes it, but only on a test run key or when packaged.
        /// </summary>
        public static int StartupCli(string cmd, string outFile)
        {
            // All output goes into this log, which is written only when an output file was given.
            StringBuilder log = new StringBuilder();
            try
            {
                // The packaged flag and run-key path are printed before any change, with markers
                // for a test key or a locked key.
                log.AppendLine("packaged: " + Startup.IsPackaged);
                log.AppendLine("run key: HKCU\\" + Startup.RunKeyPath + (Startup.TestKey ? " (test key)" : "") + (Startup.Locked ? " (locked)" : ""));
                StartupInfo before = Startup.Query();
                log.AppendLine("before: " + before.State + " - " + before.Detail);
                // A null command means status; the comparison is case-insensitive because the text
                // is lower-cased first.
                cmd = (cmd ?? "status").ToLowerInvariant();
                if (cmd == "on" || cmd == "off")
                {
                    // Changes are refused unless a test run key was given or the app is packaged,
                    // so the status path never writes the registry.
                    if (!Startup.TestKey && !Startup.IsPackaged)
                    {
                        log.AppendLine("refused: pass --run-key <HKCU test key> to change it from the command line");
                    }
                    else
                    {
                        // SetEnabled returns the new state, which is logged with the command line
                        // the entry will launch.
                        StartupInfo after = Startup.SetEnabled(cmd == "on");
                        log.AppendLine("after " + cmd + ": " + after.State + " - " + after.Detail);
                        log.AppendLine("command: " + Startup.RunCommand);
                    }
                }
            }
            catch (Exception ex) { log.AppendLine("exception: " + ex); }
            // The file is written with a byte-order mark; with a null outFile the log is
            // discarded.
            if (outFile != null) File.WriteAllText(outFile, log.ToString(), new UTF8Encoding(true));
            // The exit code is 0 even after a refusal or an exception; only the log shows the
            // result.
            return 0;
        }
    }
}
