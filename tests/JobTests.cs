/*
 * Runs each feature end to end. Most tests start an agent in this process through Running with
 * command-line options and wait for its scans. They then inspect its state and window with
 * Running.On, which runs the code on the agent's UI thread, and act on controls through Act. Other
 * tests call the one-shot entry points directly (SelfTest, ScanReport, StartupCli, TrayArt.Sample,
 * HistoryStore, SiteLinks). Tests without --readonly write the real settings and history under
 * Paths.Dir, and WindowAgent reads MainWindow's private agent field so window code can reach the
 * live data.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Microsoft.Win32;
using Xunit;

namespace LanmeLio.BtBattery
{
    /// <summary>One test for each job of the program, run the way the program joins its parts.</summary>
    public class JobTests
    {
        /// <summary>
        /// Each call makes its own folder, so files of different tests never meet.
        /// </summary>
        private static string Temp(string name) { return Path.Combine(Act.TempDir(), name); }

        /// <summary>An agent on the simulated stack, writing nothing and showing no balloons, after its first scan.</summary>
        private static Running Simulated()
        {
            var r = new Running("--simstack", "--readonly", "--test", "--quiet");
            r.WaitUpdate();
            return r;
        }

        private static DeviceCard Card(MainWindow w, string name)
        {
            // Goes from the name to the device key through the live data, then to the visible card
            // with that key; First throws if no device has the name.
            string key = w.Agent().Live.Devices.First(d => d.Name == name).Key;
            return Act.Find<DeviceCard>(w, c => c.Visible && c.Key == key);
        }

        [Fact]
        public void StartOpensTheWindowScansAndPollsWithTheTrayIcon()
        {
            // A 1-second poll makes the second update come within the 5 seconds waited below.
            using (var r = new Running("--simstack", "--readonly", "--test", "--quiet", "--poll", "1"))
            {
                r.WaitUpdate();
                Assert.True(r.On(() => r.Agent.HasTray && r.Agent.Live.Scan.Discovered && Act.Window() != null && Act.Window().Visible));
                r.WaitUpdate(5);
                // The first update is a full discovery; the next one, from the poll, is not.
                Assert.False(r.On(() => r.Agent.Live.Scan.Discovered));
            }
        }

        [Fact]
        public void TrayStartIsHiddenAndTheTooltipListsTheDevices()
        {
            // --tray clears ShowWindowAtStart in Options.Parse, so the agent starts with no
            // MainWindow.
            using (var r = new Running("--tray", "--simstack", "--readonly", "--test"))
            {
                r.WaitUpdate();
                Assert.Null(r.On(() => Act.Window()));
                Assert.True(r.On(() => r.Agent.HasTray));
                // The live data is read on the UI thread; the tooltip and tray look are then
                // computed from it on the test thread.
                DataSet live = r.On(() => r.Agent.Live);
                Assert.Equal("Bluetooth battery\nSim Mouse 30%\nSim Headphones 64%", Agent.Tooltip(live.Devices, live.Settings, DateTime.Now));
                Assert.Equal(TrayLook.Good, Agent.LookFor(Agent.TrayDevice(live.Devices, live.Settings), live.Settings));
            }
        }

        [Fact]
        public void APlainStartSeesThisMachinesEmptyDeviceTree()
        {
            // Without --simstack the scan goes to this machine's own stack. The test expects no
            // adapter there, no scan error, and a notice card that explains it.
            using (var r = new Running("--readonly", "--test", "--quiet"))
            {
                r.WaitUpdate();
                ScanResult scan = r.On(() => r.Agent.Live.Scan);
                Assert.True(scan.Error == null && !scan.AdapterFound && scan.Devices.Count == 0);
                Assert.StartsWith("No Bluetooth adapter found", r.On(() => Act.Find<NoticeCard>(Act.Window(), c => c.Visible).AccessibleName));
            }
        }

        [Fact]
        public void TheWindowShowsEveryCardAndTheSubtitle()
        {
            using (Running r = Simulated())
            {
                r.On(delegate
                {
                    MainWindow w = Act.Window();
                    var cards = Act.All(w).OfType<CardBase>().Where(c => c.Visible).ToList();
                    // The simulated stack gives two devices, hence two device cards.
                    Assert.Equal(2, cards.OfType<DeviceCard>().Count());
                    foreach (Type t in new[] { typeof(LaptopCard), typeof(HistoryCard), typeof(SettingsCard), typeof(CtaCard), typeof(ToolsCard), typeof(NoticeCard) })
                        Assert.Contains(cards, c => c.GetType() == t);
                    Assert.Equal(2, cards.OfType<ItemsCard>().Count());
                    // Only the start is compared, because the subtitle ends with the time of the
                    // check.
                    Assert.StartsWith("2 Bluetooth devices · lowest: Sim Mouse 30% · checked ", w.Header.Subtitle);
                });
            }
        }

        [Fact]
        public void TheAlertEditorKeepsCriticalAtOrBelowLowAndResets()
        {
            using (Running r = Simulated())
            {
                r.On(delegate
                {
                    DeviceCard card = Card(Act.Window(), "Sim Mouse");
                    // The Alerts button opens the card's alert editor.
                    Act.Click(Act.Find<Control>(card, c => c.Text.StartsWith("Alerts")));
                    Assert.True(card.Expanded);
                    Stepper low = Act.Find<Stepper>(card, s => s.AccessibleName == "Low battery alert level");
                    // After three steps down both Warn and Critical are at 5, so lowering the low
                    // level has pulled the critical level down with it.
                    for (int i = 0; i < 3; i++) Act.Key(low, Keys.Down);
                    DeviceSettings ds = r.Agent.Live.Settings.Find(card.Key);
                    Assert.True(ds.Warn == 5 && ds.Critical == 5);
                    Act.Click(Act.Button(card, "Use the default levels"));
                    // The reset clears the device's own levels, so it follows the defaults again.
                    Assert.False(ds.HasOwnLevels);
                });
            }
        }

        [Fact]
        public void ThePinButtonPinsAndUnpinsTheTrayDevice()
        {
            using (Running r = Simulated())
            {
                r.On(delegate
                {
                    DeviceCard card = Card(Act.Window(), "Sim Headphones");
                    Act.Click(Act.Find<FlatButton>(card, b => b.AccessibleName == "Show this device in the tray icon"));
                    Assert.Equal("Sim Headphones", Agent.TrayDevice(r.Agent.Live.Devices, r.Agent.Live.Settings).Name);
                    // Found again rather than reused, so the second click goes to whatever card
                    // shows this device after pinning.
                    card = Card(Act.Window(), "Sim Headphones");
                    Act.Click(Act.Find<FlatButton>(card, b => b.AccessibleName == "Unpin from the tray icon"));
                    Assert.Null(r.Agent.Live.Settings.PinnedKey);
                });
            }
        }

        [Fact]
        public void TheHistoryButtonsPickTheChartedDevice()
        {
            using (var r = new Running("--demo-view", "history", "--readonly", "--test"))
            {
                // The test waits for the history card to appear rather than for a scan update.
                Act.Until(r, () => Act.Window() != null && Act.All(Act.Window()).OfType<HistoryCard>().Any(h => h.Visible));
                r.On(delegate
                {
                    HistoryCard history = Act.Find<HistoryCard>(Act.Window(), h => h.Visible);
                    // The sample headphones are charted first; the Travel Mouse button then
                    // switches the chart to the sample mouse.
                    Assert.Equal("demo-headphones", history.Selected);
                    Act.Click(Act.Button(history, "Travel Mouse"));
                    Assert.Equal("demo-mouse", history.Selected);
                    Assert.StartsWith("Lowest ", (string)Act.Field(history, "summary"));
                });
            }
        }

        [Fact]
        public void ExportWritesTheKeptHistoryAsCsv()
        {
            string dir = Act.TempDir();
            var store = new HistoryStore(dir);
            DateTime now = DateTime.Now;
            var mouse = new BtDevice { Key = "k1", Name = "Mouse", Level = 40, Connected = true, Present = true };
            store.Record(mouse, now.AddDays(-20));
            mouse.Level = 35;
            store.Record(mouse, now);
            // A second store on the same folder reads the records back from disk, and the
            // 20-day-old record is still among those kept.
            string csv = HistoryStore.ToCsv(new HistoryStore(dir).AllKept(now), k => "=Mouse", k => "Mouse");
            string[] lines = csv.TrimEnd().Split('\n');
            // One header line and two rows.
            Assert.Equal(3, lines.Length);
            // The second record supplies 35 and yes; the device text that starts with = comes out
            // prefixed with an apostrophe, while the plain name is written as is.
            Assert.EndsWith(",'=Mouse,Mouse,35,yes", lines[2].TrimEnd('\r'));
        }

        [Fact]
        public void TheDemoShowsSixSampleDevicesAndExitsToTheLiveData()
        {
            using (var r = new Running("--demo", "--simstack", "--readonly", "--test"))
            {
                // Six sample devices and no scan show that the demo stands in for the live data.
                Act.Until(r, () => Act.Window() != null && Act.Window().Header.Subtitle.StartsWith("Demo · 6 Bluetooth devices"));
                Assert.False(r.On(() => r.Agent.HasScan));
                r.On(delegate { Act.Click(Act.Button(Act.Window(), "Exit demo")); });
                // Exiting the demo goes back to the two simulated devices.
                Act.Until(r, () => Act.Window().Header.Subtitle.StartsWith("2 Bluetooth devices"));
                Assert.Equal(2, r.On(() => Act.All(Act.Window()).OfType<DeviceCard>().Count(c => c.Visible)));
            }
        }

        [Fact]
        public void RefreshRunsAFullScanNow()
        {
            using (Running r = Simulated())
            {
                DateTime first = r.On(() => r.Agent.Live.Scan.Time);
                r.On(delegate { Act.Click(Act.Button(Act.Window(), "Refresh")); });
                r.WaitUpdate(5);
                // The click starts a discovery scan at once, later than the first one.
                Assert.True(r.On(() => r.Agent.Live.Scan.Discovered && r.Agent.Live.Scan.Time > first));
            }
        }

        [Fact]
        public void AlertsAreLoggedAsTheSimulatedLevelDrops()
        {
            string log = Temp("alerts.log");
            using (var r = new Running("--simstack", "--tray", "--poll", "1", "--readonly", "--test", "--alertlog", log))
            {
                // With a 1-second poll, four updates let the simulated mouse fall through the low
                // and then the critical level.
                for (int i = 0; i < 4; i++) r.WaitUpdate();
            }
            // Read after the agent is disposed, so the EXIT line has been written.
            string text = File.ReadAllText(log);
            foreach (string line in new[] { "START ", "SCAN ", "ALERT   LOW Sim Mouse 16%", "NOTIFY  \"Sim Mouse: battery at 16%\"", "ALERT   CRITICAL Sim Mouse 9%", "EXIT" })
                Assert.Contains(line, text);
        }

        [Fact]
        public void TheTrayMenuPausesAlertsForAnHourAndResumes()
        {
            string log = Temp("pause.log");
            using (var r = new Running("--simstack", "--tray", "--readonly", "--test", "--alertlog", log))
            {
                r.WaitUpdate();
                // Menu items are matched by the start of their text.
                Func<string, ToolStripItem> item = text => ((TrayIcon)Act.Field(r.Agent, "tray")).Menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
                r.On(delegate { item("Pause alerts for 1 hour").PerformClick(); });
                DateTime? until = r.On(() => r.Agent.Live.Settings.PausedUntil);
                // One hour from the click, allowing for the time the test itself took.
                Assert.InRange((until.Value - DateTime.Now).TotalMinutes, 59, 60);
                // BuildMenu is called first so the menu is rebuilt for the paused state and offers
                // Resume alerts.
                r.On(delegate { Act.Call(r.Agent, "BuildMenu"); item("Resume alerts").PerformClick(); });
                Assert.Null(r.On(() => r.Agent.Live.Settings.PausedUntil));
            }
            Assert.Contains("PAUSE ", File.ReadAllText(log));
        }

        [Fact]
        public void TheSettingsCardChangesTheSavedSettings()
        {
            // No --readonly, so changes are saved to the real settings file, which is read back
            // after the agent exits.
            using (var r = new Running("--simstack", "--test", "--quiet"))
            {
                r.WaitUpdate();
                r.On(delegate
                {
                    SettingsCard card = Act.Find<SettingsCard>(Act.Window(), c => c.Visible);
                    Act.Key(Act.Find<Stepper>(card, s => s.AccessibleName == "Default low battery alert level"), Keys.Down);
                    for (int i = 0; i < 3; i++) Act.Key(Act.Find<Stepper>(card, s => s.AccessibleName == "Default critical alert level"), Keys.Up);
                    Act.Key(Act.Find<ToggleSwitch>(card, s => s.AccessibleName == "Quiet hours"), Keys.Space);
                });
            }
            AppSettings saved = AppSettings.Load(Paths.SettingsFile);
            // One step down on the default low level and three steps up on the default critical
            // level leave both at 15, and Space switched quiet hours on.
            Assert.True(saved.Warn == 15 && saved.Critical == 15 && saved.QuietOn);
        }

        [Fact]
        public void TheStartupSwitchAndCliWriteTheRunEntryOnATestKey()
        {
            const string key = @"Software\BtBatteryTests\Run";
            // Points the startup entry at a test subkey of the current user, so the real run entry
            // is left untouched.
            Startup.UseTestKey(key);
            Func<object> entry = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(Startup.ValueName); };
            string report = Temp("startup.txt");
            Assert.Equal(0, Tests.StartupCli("on", report));
            Assert.Contains("after on: On", File.ReadAllText(report));
            Assert.Equal(Startup.RunCommand, entry());
            // No --test here, because test mode locks Startup in Main and the switch must be able
            // to change the entry.
            using (var r = new Running("--simstack", "--readonly", "--quiet"))
            {
                r.WaitUpdate();
                Func<ToggleSwitch> sw = () => Act.Find<ToggleSwitch>(Act.Window(), s => s.AccessibleName == "Start with Windows");
                // Waits until the switch is enabled and shows on, matching the entry written
                // above.
                Act.Until(r, () => sw().Enabled && sw().On);
                r.On(delegate { Act.Key(sw(), Keys.Space); });
                Act.Until(r, () => sw().Enabled && !sw().On);
            }
            // Turning the switch off removed the entry.
            Assert.Null(entry());
        }

        [Fact]
        public void TheSelfTestPasses()
        {
            string report = Temp("selftest.txt");
            Assert.Equal(0, Tests.SelfTest(report));
            Assert.EndsWith("0 failed", File.ReadAllText(report).TrimEnd());
        }

        [Fact]
        public void TheScanReportHoldsNoAddress()
        {
            string report = Temp("dump.txt");
            // Options from no arguments are the defaults, so the scan goes to this machine's own
            // stack.
            Assert.Equal(0, Tests.ScanReport(report, Options.Parse(new string[0])));
            string text = File.ReadAllText(report);
            Assert.Contains("adapter found: False, errors: none / none", text);
            Assert.DoesNotMatch("([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}", text);
        }

        [Fact]
        public void ASecondStartSignalsTheFirstAndExits()
        {
            // Main is private, so it is called through reflection.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int code = -1;
            var watch = Stopwatch.StartNew();
            var t = new Thread(delegate ()
            {
                // Holding the named mutex first makes Main's own Mutex report created as false. No
                // --test is passed, since test mode skips the mutex.
                using (new Mutex(true, @"Local\LanmeLio.BluetoothBattery"))
                    code = (int)main.Invoke(null, new object[] { new[] { "--simstack", "--readonly", "--exit-after", "8" } });
            });
            t.Start();
            Assert.True(t.Join(20000));
            Assert.Equal(0, code);
            // A real agent would run for the 8 seconds of --exit-after, so ending in under 5
            // seconds shows Main only signalled and returned.
            Assert.True(watch.Elapsed.TotalSeconds < 5, "the second start ran its own agent");
        }

        [Fact]
        public void ClosingTheWindowKeepsWatchingOnlyWithSomethingToWatch()
        {
            using (Running r = Simulated())
            {
                r.On(delegate { Act.Window().Close(); });
                // With simulated devices the agent keeps running after its window closes and
                // records that the close was explained.
                Assert.False(r.WaitEnd(2));
                Assert.True(r.On(() => r.Agent.Live.Settings.CloseExplained));
            }
            using (var r = new Running("--readonly", "--test", "--quiet"))
            {
                r.WaitUpdate();
                r.On(delegate { Act.Window().Close(); });
                Assert.True(r.WaitEnd(5));
            }
            // A tray start with nothing to watch still ends through --exit-after.
            using (var r = new Running("--tray", "--readonly", "--test", "--exit-after", "1"))
                Assert.True(r.WaitEnd(10));
        }

        [Fact]
        public void LinksPointAtTheSite()
        {
            // The space in the value is encoded as %20.
            Assert.Equal("https://lanmelio.com/device-battery?type=cr%202032", SiteLinks.Go("device-battery", SiteLinks.P("type", "cr 2032")));
            Assert.Equal("https://lanmelio.com/battery-analyzer", AppInfo.SiteUrl("/battery-analyzer"));
        }

        [Fact]
        public void TheTrayArtSheetHasEveryLookAtEverySize()
        {
            string dir = Act.TempDir();
            TrayArt.Sample(dir);
            using (var sheet = new Bitmap(Path.Combine(dir, "tray-art.png")))
                Assert.Equal(new Size(7 * 200 + 8, 5 * 200 + 8 + 48), sheet.Size);
        }

        [Fact]
        public void SettingsAndHistoryArePersistedWithoutAddresses()
        {
            // No --readonly, so the real settings file and today's history file are written.
            using (var r = new Running("--simstack", "--tray", "--test", "--quiet"))
                r.WaitUpdate();
            string json = File.ReadAllText(Paths.SettingsFile);
            AppSettings saved = AppSettings.FromJson(json);
            Assert.Contains(saved.Devices.Values, d => d.Name == "Sim Mouse");
            // Every saved device key must be d followed by 12 lowercase hex digits.
            Assert.All(saved.Devices.Keys, k => Assert.Matches("^d[0-9a-f]{12}$", k));
            Assert.DoesNotContain("0f1e2d3c", json);
            // One history file per local day, named yyyy-MM-dd.csv, with the header line first.
            string day = Path.Combine(Paths.HistoryDir, DateTime.Now.ToString("yyyy-MM-dd") + ".csv");
            Assert.StartsWith("time,device,level,connected", File.ReadAllText(day));
        }

        [Fact]
        public void ADeviceChangeRescansAfterItSettles()
        {
            using (Running r = Simulated())
            {
                DateTime first = r.On(() => r.Agent.Live.Scan.Time);
                r.On(delegate
                {
                    // Calls the protected WndProc directly with a device-change message for
                    // changed device nodes.
                    Message m = Message.Create(r.Agent.Handle, NativeMethods.WM_DEVICECHANGE, (IntPtr)NativeMethods.DBT_DEVNODES_CHANGED, IntPtr.Zero);
                    Act.Call(r.Agent, "WndProc", m);
                });
                // Right after the message the scan has not run yet, because the rescan waits for
                // the change to settle.
                Assert.False(r.On(() => r.Agent.Live.Scan.Time > first));
                r.WaitUpdate(6);
                // A discovery scan follows within 6 seconds.
                Assert.True(r.On(() => r.Agent.Live.Scan.Discovered && r.Agent.Live.Scan.Time > first));
            }
        }
    }

    internal static class WindowAgent
    {
        /// <summary>
        /// Reads MainWindow's private agent field by reflection; Act.Field fails if that field is
        /// renamed.
        /// </summary>
        public static Agent Agent(this MainWindow w) { return (Agent)Act.Field(w, "agent"); }
    }
}
