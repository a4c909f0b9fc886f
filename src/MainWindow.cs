/*
 * Main window of the Bluetooth battery app. It takes a DataSet from the agent's live scan or from
 * generated demo data, and rebuilds its whole card list from that data on every Render. The
 * agent's Updated event, the header buttons, F5 and the card events all end in Render, or in agent
 * calls whose results return through Updated. The demo flag decides whether an action changes the
 * local sample data or goes to the agent. Device cards are cached by device key across renders,
 * and Export writes the kept history of the current data as CSV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;
using Encoding = System.Text.Encoding;

namespace LanmeLio.BtBattery {
    internal sealed class MainWindow : AppWindow {
        public static readonly MarkStyle AppMark = MarkStyle.BtBattery;

        private const string CellGlyph = "\uEBAA"; // replaceable AA / AAA cells
        private const string CoinGlyph = "\uE91F"; // a coin cell

        private readonly Agent agent;
        private readonly NoticeCard demoNotice;
        private readonly NoticeCard statusNotice;
        private readonly LaptopCard laptopCard;
        private readonly HistoryCard historyCard;
        private readonly SettingsCard settingsCard;
        private readonly ItemsCard help;
        private readonly ItemsCard batteries;
        private readonly CtaCard cta;
        private readonly ToolsCard tools;
        private readonly FlatButton demoButton;
        /// <summary>
        /// Device cards cached by BtDevice.Key. Entries are never removed, only hidden, so a device
        /// that shows up again gets back the same card and its state, such as being expanded.
        /// </summary>
        private readonly Dictionary<string, DeviceCard> cards = new Dictionary<string, DeviceCard>();
        /// <summary>
        /// Null until the first scan is shown or the demo starts, and again right after leaving the
        /// demo. Render and Export do nothing while it is null.
        /// </summary>
        private DataSet data;
        private bool demo;
        /// <summary>
        /// False until the first Render. ShowCards gets true and ContentReady is called on that
        /// render only.
        /// </summary>
        private bool shownOnce;
	/// <summary>
	/// Makes the startup state be read once per live session. Leaving the demo resets it so the
	/// state is read again.
	/// </summary>
	private bool startupAsked;
        /// <summary>
        /// Device shown in the history chart. Render replaces it with the first device that has
        /// history when it is null or matches none of them.
        /// </summary>
        private string selectedKey;

        public MainWindow(Agent agent, bool startDemo) : base(AppMark) {
            this.agent = agent;
            demo = startDemo;

            InitialSize = new Size(1200, 840);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText = "Reads the name, type, connection state and battery level of your paired Bluetooth devices from Windows. Bluetooth addresses and serial numbers are never shown or stored: devices are kept under a one-way key. The battery history stays on this PC for 30 days. Nothing is uploaded; links only open lanmelio.com in your browser.";

            AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary, "Check the devices again (F5)", RefreshNow);
            demoButton = AddHeaderButton(demo ? "Exit demo" : "Demo", Glyphs.Play, ButtonKind.Secondary,
                "Show sample devices with a week of history", ToggleDemo);
            AddHeaderButton("Export", Glyphs.Download, ButtonKind.Secondary,
                "Save the battery history (30 days) as a CSV file", Export);
            AddStandardButtons("/apps/bluetooth-battery-level");

            demoNotice = new NoticeCard(T);
            statusNotice = new NoticeCard(T);
            laptopCard = new LaptopCard(T);
            laptopCard.AnalyzerClicked += delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
            historyCard = new HistoryCard(T);
            historyCard.Picked += delegate(string key) { selectedKey = key; Render(); };
            settingsCard = new SettingsCard(T);
            settingsCard.SettingsChanged += OnSettingsChanged;
            // The demo sends no real notification and only shows a note in the window.
            settingsCard.TestClicked += delegate {
                if (demo) ShowDemoNote("In the demo, alerts show only in this window.");
                else agent.TestNotification();
            };
            settingsCard.BluetoothSettingsClicked += Agent.OpenBluetoothSettings;
            // The demo never changes startup. The callback checks IsDisposed because it can arrive
            // after the window has closed.
            settingsCard.StartupToggled += delegate(bool on) {
                if (demo) return;
                agent.StartupAsync(on, delegate(StartupInfo info) { if (!IsDisposed) settingsCard.SetStartup(info); });
            };
            help = new ItemsCard(T, "Why is a device's battery not showing?");
            batteries = new ItemsCard(T, "Batteries & charging for your devices");
            batteries.TitleNote = "for devices with replaceable batteries";
            batteries.SetItems(BatteryItems());
            cta = new CtaCard(T);
            cta.Set("Bluetooth battery guide",
                "How Windows reads the battery of headphones, earbuds, mice, keyboards and controllers, why a level sometimes doesn't show, and how to make those batteries last longer.",
                "Read the guide", "Battery Analyzer");
            cta.PrimaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "bluetooth-battery"))); };
            cta.SecondaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
            tools = new ToolsCard(T, this);
        }

        /// <summary>
        /// Subscribing here means updates reach only a shown window. There are three starting
        /// states: the demo, an existing scan shown at once, or a busy screen until the first
        /// Updated.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            agent.Updated += OnAgentUpdated;
            if (demo) EnterDemo();
            else if (agent.HasScan) ShowLive();
            else ShowBusy("Looking for your Bluetooth devices", "Reading the paired devices and their battery levels…");
        }

        /// <summary>
        /// The agent is passed in from outside, so the handler is removed to stop it calling into a
        /// closed window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            agent.Updated -= OnAgentUpdated;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Returning true marks F5 as handled, so it goes no further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F5) { RefreshNow(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Live updates are ignored during the demo so they don't replace the samples. ShowLive
        /// picks up the live data when the demo is left.
        /// </summary>
        private void OnAgentUpdated() {
            if (IsDisposed || demo) return;
            ShowLive();
        }

        /// <summary>
        /// The first live show asks the agent for the startup state, passing null rather than a
        /// chosen setting. A result that arrives after the demo was entered is dropped.
        /// </summary>
        private void ShowLive() {
            data = agent.Live;
            if (!startupAsked) {
                startupAsked = true;
                agent.StartupAsync(null, delegate(StartupInfo info) { if (!IsDisposed && !demo) settingsCard.SetStartup(info); });
            }
            Render();
        }

        // --- demo mode ----------------------------------------------------

        private void EnterDemo() {
            // Samples are built from the current time, and the mouse is preselected for the chart.
            demo = true;
            data = DemoData.Create(DateTime.Now);
            selectedKey = "demo-mouse";
            Header.Relabel(demoButton, "Exit demo");
            Render();
            // Scenario data: open the notification editor for the mouse or open the history of the headphones.
            if (string.Equals(agent.Opt.DemoView, "editor", StringComparison.OrdinalIgnoreCase)) {
                DeviceCard card;
                if (cards.TryGetValue("demo-mouse", out card)) card.Expanded = true;
            } else if (string.Equals(agent.Opt.DemoView, "history", StringComparison.OrdinalIgnoreCase)) {
                selectedKey = "demo-headphones";
                Render();
            }
        }

        /// <summary>
        /// Leaving the demo clears the samples, the selection and the startup flag, and collapses
        /// every cached card so no demo expansion carries over. It then shows the live scan, or a
        /// busy screen until the first Updated.
        /// </summary>
        private void ToggleDemo() {
            if (demo) {
                demo = false;
                // Dropped so that nothing, Export included, uses the sample data until the first scan.
                data = null;
                selectedKey = null;
		startupAsked = false;
                Header.Relabel(demoButton, "Demo");
                foreach (DeviceCard card in cards.Values) card.Expanded = false;
                agent.EnsureMonitoring();
                if (agent.HasScan) ShowLive();
                else ShowBusy("Looking for your Bluetooth devices", "Reading the paired devices and their battery levels…");
            } else EnterDemo();
        }

        /// <summary>
        /// In the demo, a refresh regenerates the samples at the current time. Live, it sets a
        /// waiting subtitle and polls. Render later replaces that subtitle when the result arrives
        /// through Updated.
        /// </summary>
        private void RefreshNow() {
            if (demo) {
                data = DemoData.Create(DateTime.Now);
                Render();
            } else {
                SetSubtitle("Checking your Bluetooth devices…");
                agent.EnsureMonitoring();
                agent.Poll(true);
            }
        }

        // --- rendering ----------------------------------------------------

        private void OnSettingsChanged() {
            if (!demo) agent.SettingsChanged();
            Render();
        }

        /// <summary>
        /// Reuses the demo notice card with new text and only relays it out. The next Render sets
        /// the standard demo text again.
        /// </summary>
        private void ShowDemoNote(string text) {
            demoNotice.Set(Tone.Info, text, "Exit demo", ToggleDemo);
            Relayout();
        }

        /// <summary>
        /// Builds the card list in this order: demo notice, status, device cards, laptop, then
        /// history, settings and help with spans that depend on the device count, then batteries,
        /// guide and tools. Each card is rebound from data on every call.
        /// </summary>
        private void Render() {
            if (data == null || IsDisposed) return;
            // One instant is used for every history window, tone and subtitle in this pass.
            DateTime now = DateTime.Now;
            AppSettings s = data.Settings;
            // Subtitle and Status treat the first device with a level as the lowest, so they
            // depend on this order.
            List<BtDevice> ordered = Agent.Ordered(data.Devices);
            List<CardBase> list = new List<CardBase>();

            if (demo) {
                demoNotice.Set(Tone.Info,
                    "Demo: six sample Bluetooth devices with a week of history. Your own devices and settings are not shown or changed.",
                    "Exit demo", ToggleDemo);
                list.Add(demoNotice);
            }

            Tone tone; string action; Action onAction;
            string status = Status(ordered, s, out tone, out action, out onAction);
            statusNotice.Set(tone, status, action, onAction);
            list.Add(statusNotice);

            // Device cards, ordered by battery. Cards of devices that disappeared are hidden, not removed.
            foreach (string key in cards.Keys.Where(delegate(string k) { return ordered.All(delegate(BtDevice d) { return d.Key != k; }); }).ToList())
                cards[key].Visible = false;
            foreach (BtDevice device in ordered) {
                DeviceCard card;
                // A card is created once per key. Handlers are attached only here, so re-renders
                // never attach them twice.
                if (!cards.TryGetValue(device.Key, out card)) {
                    card = new DeviceCard(T);
                    card.HistoryClicked += delegate(string key) { selectedKey = key; Render(); };
                    card.PinClicked += OnPin;
                    card.SettingsChanged += OnSettingsChanged;
                    card.SpareClicked += OpenBatteries;
                    cards[device.Key] = card;
                }
                // Each card gets its history from now minus ShowDays, and is marked pinned when
                // its key equals the stored PinnedKey.
                card.Bind(device, s, data.History.For(device.Key, now.AddDays(-HistoryStore.ShowDays)), s.PinnedKey == device.Key, now);
                list.Add(card);
            }

            laptopCard.Bind(data.Laptop);
            list.Add(laptopCard);

            // Devices with a history: the chart shows the last week
            List<BtDevice> seen = ordered.Where(delegate(BtDevice d) { return data.History.Last(d.Key) != null; }).ToList();
            if (seen.Count > 0) {
                // This fallback guarantees the selected key is in seen, so the First call below
                // always finds a device.
                if (selectedKey == null || seen.All(delegate(BtDevice d) { return d.Key != selectedKey; })) selectedKey = seen[0].Key;
                BtDevice sel = seen.First(delegate(BtDevice d) { return d.Key == selectedKey; });
                historyCard.SetDevices(seen.Select(delegate(BtDevice d) { return new KeyValuePair<string, string>(d.Key, d.Name); }).ToList(), selectedKey);
                // The chart gets the device's own warn and critical levels and the tone of its
                // current level.
                historyCard.SetData(sel.Name, data.History.For(sel.Key, now.AddDays(-HistoryStore.ShowDays)), s.WarnFor(sel.Key), s.CriticalFor(sel.Key),
                    sel.LevelIsLive, Look.ToneOf(sel.Level, s.WarnFor(sel.Key), s.CriticalFor(sel.Key)), now);
            }

            settingsCard.Bind(s, demo);
            // In the demo the startup info is reset with null. Live startup info comes only from
            // the StartupAsync callbacks.
            if (demo) settingsCard.SetStartup(null);

            help.SetItems(HelpItems(ordered));

            // Third card of the first row: whichever of the three fits.
            int third = (ordered.Count + 1) % 3;
            if (seen.Count > 0) {
                if (third == 1) { Add(list, historyCard, 8); Add(list, settingsCard, 4); Add(list, help, 8); }
                else if (third == 2) { Add(list, settingsCard, 4); Add(list, historyCard, 12); Add(list, help, 12); }
                else { Add(list, historyCard, 8); Add(list, settingsCard, 4); Add(list, help, 12); }
            } else {
                if (third == 1) { Add(list, settingsCard, 8); Add(list, help, 12); }
                else if (third == 2) { Add(list, settingsCard, 4); Add(list, help, 12); }
                else { Add(list, settingsCard, 4); Add(list, help, 8); }
            }
            Add(list, batteries, 12);
            list.Add(cta);
            list.Add(tools);
            // Only the first call passes true to ShowCards.
            ShowCards(!shownOnce, list.ToArray());
            SetSubtitle(Subtitle(ordered, now));
            if (!shownOnce) { shownOnce = true; ContentReady(); }
        }

        private static void Add(List<CardBase> list, CardBase card, int span) {
            card.Span = span;
            list.Add(card);
        }

        /// <summary>
        /// In the demo, pinning the pinned key clears it and any other key replaces it, so at most
        /// one device is pinned. Live pins go to the agent.
        /// </summary>
        private void OnPin(string key) {
            if (demo) { data.Settings.PinnedKey = data.Settings.PinnedKey == key ? null : key; Render(); }
            else agent.TogglePin(key);
        }

        /// <summary>
        /// Parts are joined with " · ". With no devices, only the checked time can follow the text,
        /// and it appears in the demo too when the data has a scan. Otherwise the checked time
        /// appears only live. The lowest entry is the first device that has a level, live or not.
        /// </summary>
        private string Subtitle(List<BtDevice> ordered, DateTime now) {
            string s = demo ? "Demo · " : string.Empty;
            if (ordered.Count == 0) return s + "No paired Bluetooth devices" + (data.Scan != null ? " · checked " + Txt.Clock(data.Scan.Time) : string.Empty);
            BtDevice low = ordered.FirstOrDefault(delegate(BtDevice d) { return d.Level.HasValue; });
            string t = s + Fmt.Plural(ordered.Count, "Bluetooth device", "Bluetooth devices");
            if (low != null) t += " · lowest: " + low.Name + " " + low.Level.Value + "%";
            if (!demo && data.Scan != null) t += " · checked " + Txt.Clock(data.Scan.Time);
            if (data.Settings.IsPaused(now)) t += " · alerts paused";
            return t;
        }

        // One status card: warnings and alerts first, then the good news
        private string Status(List<BtDevice> ordered, AppSettings s, out Tone tone, out string action, out Action onAction) {
            action = null; onAction = null;
            ScanResult scan = data.Scan;
            // A scan error is reported only when no devices came back. With devices, the status
            // describes them instead.
            if (!demo && scan != null && scan.Error != null && ordered.Count == 0) {
                tone = Tone.Warn;
                return "Couldn't read the Bluetooth devices this time (" + scan.Error + "). The app tries again every minute.";
            }
            if (ordered.Count == 0) {
                if (scan != null && !scan.AdapterFound) {
                    tone = Tone.Warn; action = "Show demo"; onAction = ToggleDemo;
                    return "No Bluetooth adapter found. This PC has no Bluetooth, or it is turned off (in Windows, in Device Manager or in the BIOS). A small USB Bluetooth adapter adds it. The demo shows what the app does.";
                }
                tone = Tone.Info; action = "Bluetooth settings"; onAction = Agent.OpenBluetoothSettings;
                return "No paired Bluetooth devices yet. Pair your headphones, mouse or keyboard in Bluetooth settings and they appear here within a minute.";
            }

            // Only live levels can raise an alert, so a last-known low level never does.
            List<BtDevice> live = ordered.Where(delegate(BtDevice d) { return d.Level.HasValue && d.LevelIsLive; }).ToList();
            List<BtDevice> critical = live.Where(delegate(BtDevice d) { return d.Level.Value <= s.CriticalFor(d.Key); }).ToList();
            // With warn 20 and critical 10, 8% counts as critical, 15% as low and 25% as neither.
            List<BtDevice> low = live.Where(delegate(BtDevice d) { return d.Level.Value > s.CriticalFor(d.Key) && d.Level.Value <= s.WarnFor(d.Key); }).ToList();
            if (critical.Count > 0 || low.Count > 0) {
                tone = critical.Count > 0 ? Tone.Bad : Tone.Warn;
                // Critical devices are named before low ones.
                List<BtDevice> need = critical.Concat(low).ToList();
                if (need.Count == 1) {
                    BtDevice d = need[0];
                    // Mice, keyboards, controllers and remotes also get the advice to change
                    // batteries.
                    bool replaceable = d.Kind == DeviceKind.Mouse || d.Kind == DeviceKind.Keyboard || d.Kind == DeviceKind.Controller || d.Kind == DeviceKind.Remote;
                    return d.Name + " is at " + d.Level.Value + "%: " + (critical.Count > 0
                        ? (replaceable ? "charge it or change its batteries now." : "charge it now.")
                        : (replaceable ? "charge it or change its batteries soon." : "charge it soon."));
                }
                return "Time to charge: " + string.Join(", ", need.Select(delegate(BtDevice d) { return d.Name + " " + d.Level.Value + "%"; }).ToArray()) + ".";
            }
            List<BtDevice> levels = ordered.Where(delegate(BtDevice d) { return d.Level.HasValue; }).ToList();
            if (levels.Count == 0) {
                tone = Tone.Info;
                return "None of your Bluetooth devices reports a battery level to Windows right now. The reasons and what to try are below.";
            }
            tone = Tone.Good;
            // The lowest level may be a last-known one, which the text then marks.
            BtDevice lowest = levels[0];
            return "All devices are above their alert levels. Lowest: " + lowest.Name + " " + lowest.Level.Value + "%"
                + (lowest.LevelIsLive ? "" : " (last known)") + ". Checked every minute.";
        }

        // Things that can explain a missing battery level
        private List<Item> HelpItems(List<BtDevice> ordered) {
            List<Item> list = new List<Item>();
            foreach (BtDevice d in ordered.Where(delegate(BtDevice x) { return !x.Level.HasValue; })) {
                var it = new Item(Tone.Warn, d.Name + ": no battery level", Look.NoLevelReason(d));
                it.Glyph = Kinds.Glyph(d.Kind);
                list.Add(it);
            }
            Item b = Info("Not every device reports its battery", "Windows can show a level only when the device sends one over Bluetooth. Many speakers, older headsets and some earbuds report their battery only to the maker's phone app.");
            b.WithAction("Bluetooth settings", Glyphs.Settings, Agent.OpenBluetoothSettings);
            list.Add(b);
            list.Add(Info("Connect it and wait a minute", "Windows reads the level while the device is connected. Turn it on, connect it (play a sound on headphones) and give it a minute. A disconnected device keeps its last known level."));
            list.Add(Info("Keep the hands-free service on", "Headphones and earbuds send their level through the hands-free (call) profile. If \"Handsfree Telephony\" is turned off for the device in Control Panel › Devices and Printers › Properties › Services, the level stops showing."));
            list.Add(Info("Update Windows and the Bluetooth driver", "Battery levels for Bluetooth devices need Windows 10 version 1809 or later. An old Bluetooth adapter driver can hide them: get the current one from your PC or adapter maker."));
            list.Add(Info("Remove the device and pair it again", "After a firmware update, a reset or a pairing on another PC, removing the device in Bluetooth settings and pairing it again often brings the level back."));
            list.Add(Info("Devices with their own USB receiver aren't Bluetooth", "Mice, keyboards and headsets that use a 2.4 GHz dongle report their battery only to the maker's software, not to Windows."));
            return list;
        }

        private void OpenBatteries(string type) {
            // CR2032 cells lead to the cmos-battery page. Every other type goes to device-battery
            // with its type.
            string path = type == "cr2032" ? SiteLinks.Go("cmos-battery", SiteLinks.P("type", "cr2032")) : SiteLinks.Go("device-battery", SiteLinks.P("type", type));
            Links.Open(this, path);
        }

        private List<Item> BatteryItems() {
            return new List<Item>(new[] {
                Shop(CellGlyph, "AA rechargeable batteries", "Many mice, keyboards and Xbox controllers take AA cells. If yours does, a charged spare pair means no waiting when it runs low.", "Find AA batteries", "aa"),
                Shop(CellGlyph, "AAA rechargeable batteries", "For slim mice, keyboards, remotes and pens, if your device takes AAA cells.", "Find AAA batteries", "aaa"),
                Shop(Kinds.Glyph(DeviceKind.Controller), "Controller battery packs", "Rechargeable packs for game controllers that have a battery compartment: charge one while you play on the other.", "Find controller packs", "controller"),
                Shop(CoinGlyph, "Coin cells (CR2032)", "Some keyboards, trackers and remotes use a coin cell. Check the marking on the old one first; headphones and earbuds have built-in batteries instead.", "Find CR2032 cells", "cr2032")
            });
        }

        /// <summary>
        /// Each item's click handler captures its own type string, so every button opens its own
        /// battery page.
        /// </summary>
        private Item Shop(string glyph, string title, string detail, string action, string type) {
            Item it = new Item(Tone.Info, title, detail);
            it.Glyph = glyph;
            it.WithAction(action, Glyphs.Cart, delegate { OpenBatteries(type); });
            return it;
        }

        private static Item Info(string title, string detail) {
            Item it = new Item(Tone.Info, title, detail);
            it.Glyph = Glyphs.Info;
            return it;
        }

        // --- export -------------------------------------------------------

        private void Export() {
            if (data == null) return;
            DateTime now = DateTime.Now;
            List<Sample> samples = data.History.AllKept(now);
            if (samples.Count == 0) {
                MessageBox.Show(this, "There is no battery history yet. Levels are logged whenever they change.", AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.Title = "Export the Bluetooth battery history";
                dialog.Filter = "CSV file (*.csv)|*.csv";
                dialog.FileName = "bluetooth-battery-history-" + now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The name comes from the current device list, then the stored settings, then
                // "Removed device" for history of keys found in neither.
                Func<string, string> name = delegate(string key) {
                    BtDevice live = data.Devices.FirstOrDefault(delegate(BtDevice x) { return x.Key == key; });
                    DeviceSettings stored = data.Settings.Find(key);
                    return live != null ? live.Name : (stored != null && stored.Name != null ? stored.Name : "Removed device");
                };
                // The kind is looked up the same way and falls back to Other.
                Func<string, string> kind = delegate(string key) {
                    BtDevice live = data.Devices.FirstOrDefault(delegate(BtDevice x) { return x.Key == key; });
                    DeviceSettings stored = data.Settings.Find(key);
                    return Kinds.Label(live != null ? live.Kind : (stored != null ? stored.Kind : DeviceKind.Other));
                };
                try {
                    // UTF8Encoding(true) writes a UTF-8 byte order mark before the text.
                    File.WriteAllText(dialog.FileName, HistoryStore.ToCsv(samples, name, kind), new UTF8Encoding(true));
                } catch (IOException ex) {
                    MessageBox.Show(this, "Couldn't save the file.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } catch (UnauthorizedAccessException ex) {
                    MessageBox.Show(this, "Couldn't save the file.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
