/*
 * Runs as a hidden window that owns the app's lifetime. It loads settings, creates the tray icon,
 * starts polling and reacts to session, power, device and display messages. Each poll reads
 * devices on a background thread and hands the ScanResult back to the UI thread through Post. On
 * that thread, Apply records history, evaluates alerts, saves settings and refreshes the tray and
 * any open window through the Updated event. The busy and pendingFull flags keep at most one read
 * running and queue a single follow-up full read. The exiting flag, set once by ExitApp, stops
 * later polls, deferred actions and posted callbacks. Alert turns one alert record into the
 * notification title, body, tone and log text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace LanmeLio.BtBattery
{
    /// <summary>
    /// The form is never shown. It exists for its window handle, which receives broadcast messages
    /// and lets worker threads marshal work back onto the UI thread.
    /// </summary>
    internal sealed class Agent : Form
    {
        /// <summary>
        /// Window title another instance passes to SignalFirstInstance to locate this one with
        /// FindWindow. Test mode sets a different title in the constructor.
        /// </summary>
        public const string AgentTitle = "LanmeLio.BluetoothBattery.Agent";
        public const int PollSeconds = 60;

        /// <summary>
        /// WM_DPICHANGED, handled together with display and setting changes by refreshing the tray
        /// icon.
        /// </summary>
        private const int WmDpiChanged = 0x02E0;

        /// <summary>
        /// Every process that registers the same string gets the same id, and a second instance
        /// posts it to ask this one to open its window. RegisterWindowMessage returns 0 on failure,
        /// which is why WndProc checks for 0.
        /// </summary>
        public static readonly int ShowMessage = NativeMethods.RegisterWindowMessage("LanmeLio.BluetoothBattery.Show");

        private readonly Options opt;
        private readonly AppSettings settings;
        private readonly HistoryStore history;
        private readonly DeviceMonitor monitor;
        private readonly AlertEngine engine;
        private readonly AlertLog log;
        private readonly Timer pollTimer = new Timer();
        private readonly Timer changeTimer = new Timer();    // coalesces PnP arrival bursts

        private TrayIcon tray;
        // Made once: a font set on a menu item is not released when the item is disposed.
        private Font menuBold;
        private ToolStripMenuItem pauseItem;
        private MainWindow window;
        /// <summary>
        /// Last applied ScanResult, null until the first read completes.
        /// </summary>
        private ScanResult scan;

        /// <summary>
        /// Replaced as a whole by each Apply rather than edited in place.
        /// </summary>
        private List<BtDevice> devices = new List<BtDevice>();
        private LaptopBattery laptop = new LaptopBattery();   // this computer's own battery
        /// <summary>
        /// Makes SetVisibleCore run startup only once.
        /// </summary>
        private bool started;
        private bool exiting;
        /// <summary>
        /// True while a read thread is running. A full poll requested meanwhile is remembered in
        /// pendingFull.
        /// </summary>
        private bool busy;
        private bool pendingFull;
        private bool monitoring;
        /// <summary>
        /// Starts at MinValue so the first Apply prunes history.
        /// </summary>
        private DateTime lastPrune = DateTime.MinValue;

        public Agent(Options o)
        {
            opt = o;
            Text = o.TestMode ? "LanmeLio.BluetoothBattery.Agent.Test" : AgentTitle;

            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Places the form off-screen at 1x1 pixels. SetVisibleCore also keeps it hidden.
            Bounds = new Rectangle(-32000, -32000, 1, 1);

            // Logging is on only when an alert-log path was given. Otherwise log stays null, which
            // is why every write checks it.
            if (o.AlertLog != null) log = new AlertLog(o.AlertLog);

            // Read-only mode starts from defaults and never writes; SaveSettings checks the same
            // flag.
            settings = o.ReadOnly ? new AppSettings() : AppSettings.Load(Paths.SettingsFile);
            // The salt is generated on the first run and saved at once, unless read-only, so later
            // runs load the same one.
            if (string.IsNullOrEmpty(settings.Salt))
            {
                settings.EnsureSalt();
                if (!o.ReadOnly) settings.Save(Paths.SettingsFile);
            }

            // A null directory is passed in read-only mode.
            history = new HistoryStore(o.ReadOnly ? null : Paths.HistoryDir);
            // SimStack swaps in a simulated monitor built from the same settings.
            monitor = o.SimStack ? Tests.SimulatedMonitor(settings)
                                 : new DeviceMonitor(id => settings.KeyFor(id));
            monitor.NoWinRt = o.NoWinRt;
            engine = new AlertEngine(settings);

            // Converts seconds to milliseconds with a 1 s floor. For example, 60 gives 60000, and
            // 0 or a negative value gives 1000.
            pollTimer.Interval = Math.Max(1, o.PollSeconds) * 1000;
            // Regular ticks request a quick read (full false). Safe keeps any exception from
            // escaping into the message loop.
            pollTimer.Tick += delegate { Safe(delegate { Poll(false); }); };

            // Device changes come in bursts; wait for them to settle before a full scan.
            changeTimer.Interval = 3000;
            // The timer stops itself on the tick, so it fires once. WndProc restarts it on every
            // device change, so a burst produces one full poll 3 s after its last event.
            changeTimer.Tick += delegate { changeTimer.Stop(); Safe(delegate { Poll(true); }); };
        }

        // Raised after each refresh so an open window can redraw.
        public event Action Updated;

        public Options Opt { get { return opt; } }
        public bool HasTray { get { return tray != null; } }
        public bool HasScan { get { return scan != null; } }

        /// <summary>
        /// Builds a new DataSet on each call from the current references. Because Apply replaces
        /// the device list, a caller keeps the list as it was at the call.
        /// </summary>
        public DataSet Live
        {
            get { return new DataSet { Settings = settings, History = history, Devices = devices, Scan = scan, Laptop = laptop }; }
        }

        /// <summary>
        /// Does nothing if no window has that title. Otherwise it lets the owning process take the
        /// foreground, which OpenWindow's SetForegroundWindow needs, and then posts ShowMessage.
        /// </summary>
        public static void SignalFirstInstance(string title)
        {
            IntPtr other = NativeMethods.FindWindow(null, title);
            if (other == IntPtr.Zero) return;

            int pid; NativeMethods.GetWindowThreadProcessId(other, out pid);
            if (pid != 0) NativeMethods.AllowSetForegroundWindow(pid);

            NativeMethods.PostMessage(other, ShowMessage, IntPtr.Zero, IntPtr.Zero);
        }

        // --- startup --------------------------------------------------------

        protected override void SetVisibleCore(bool value)
        {
            // On the first show request, this creates the handle and queues StartAgent on the
            // message loop rather than running it inline. Passing false to the base call keeps the
            // form hidden on every call.
            if (!started)
            {
                started = true;
                CreateHandle();
                BeginInvoke(new MethodInvoker(delegate { Safe(StartAgent); }));
            }
            base.SetVisibleCore(false);
        }

        private void StartAgent()
        {
            // The tray is created before monitoring starts, so it already exists when the first
            // Apply calls UpdateTray.
            if (!opt.NoTray) CreateTray();

            // In demo mode monitoring is not started here.
            if (!opt.Demo) EnsureMonitoring();

            if (opt.ShowWindowAtStart) OpenWindow(opt.Demo);
            else if (log != null) log.Write("START", "hidden in the notification area" + (tray == null ? " (no tray icon in test mode)" : string.Empty));

            if (opt.ExitAfterSeconds > 0)
                Later((int)Math.Min(int.MaxValue, opt.ExitAfterSeconds * 1000), ExitApp);

            if (!opt.TestMode && !opt.Demo) Startup.RepairPath();

            // When starting hidden, working memory is trimmed 20 s later.
            if (!opt.ShowWindowAtStart) Later(20 * 1000, TrimMemory);
        }

        // Starts the poll timer and the first full scan.
        public void EnsureMonitoring()
        {
            // Repeated calls do nothing, and monitoring never starts once exiting.
            if (monitoring || exiting) return;
            monitoring = true;
            pollTimer.Start();
            // The first read is always a full one.
            Poll(true);
        }

        /// <summary>
        /// One-shot UI-thread timer that disposes itself on its first tick. It skips the action if
        /// exiting has begun by then.
        /// </summary>
        private void Later(int ms, Action a)
        {
            Timer t = new Timer();
            t.Interval = Math.Max(1, ms);
            t.Tick += delegate
            {
                t.Stop(); t.Dispose();
                if (!exiting) Safe(a);
            };
            t.Start();
        }

        /// <summary>
        /// Runs at most once. Cleanup errors are logged, but ExitThread still runs and ends the
        /// message loop.
        /// </summary>
        public void ExitApp()
        {
            if (exiting) return;
            exiting = true;
            try
            {
                if (log != null) log.Write("EXIT", string.Empty);
                pollTimer.Stop();
                changeTimer.Stop();
                if (window != null && !window.IsDisposed) window.Close();
                if (tray != null) tray.Dispose();
                tray = null;
            }
            catch (Exception e) { Kit.KitProgram.LogError(e); }
            Application.ExitThread();
        }

        // --- the window -----------------------------------------------------

        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Kit.KitProgram.LogError(e); }
        }

        // From a worker thread: run the action on this window's own thread through its
        // message loop, never Invoke, which would block the worker.
        private void Post(MethodInvoker a)
        {
            try
            {
                // BeginInvoke only queues the call, so the worker returns at once. The queued
                // delegate checks exiting again when it runs, since exit may have started in
                // between.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new MethodInvoker(delegate { if (!exiting) Safe(delegate { a(); }); }));
            }
            catch (InvalidOperationException) { }   // the window went while the scan was running
        }

        /// <summary>
        /// Creates the window if there is none, or restores and shows the existing one. Activation
        /// and foregrounding are skipped for the Background and Capture options.
        /// </summary>
        public void OpenWindow(bool demo)
        {
            if (exiting) return;
            if (window == null || window.IsDisposed)
            {
                window = new MainWindow(this, demo);
                window.FormClosed += OnWindowClosed;
                window.Show();
            }
            else
            {
                if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
                if (!window.Visible) window.Show();
            }
            if (!opt.Background && !opt.Capture)
            {
                window.Activate();
                NativeMethods.SetForegroundWindow(window.Handle);
            }
        }

        /// <summary>
        /// Clears the reference first so later calls create a new window.
        /// </summary>
        private void OnWindowClosed(object sender, FormClosedEventArgs e)
        {
            window = null;
            if (exiting) return;

            // Stay in the notification area only when there is a tray icon and something to watch.
            bool keep = tray != null && settings.KeepInTray && monitoring
                        && (devices.Count > 0 || (scan != null && scan.AdapterFound));
            if (!keep)
            {
                ExitApp();
                return;
            }
            // The explanation balloon appears only once, because the flag is saved immediately.
            if (!settings.CloseExplained)
            {
                settings.CloseExplained = true;
                SaveSettings();
                Info("Still watching your Bluetooth batteries",
                     "The app keeps running in the notification area and alerts you when a "
                     + "device runs low. Click its icon to open it; right-click › Exit to quit.");
            }
            // Memory is trimmed 3 s after the window goes.
            Later(3000, TrimMemory);
        }

        // --- memory ---------------------------------------------------------

        private void TrimMemory()
        {
            // Nothing is done while a window is open. Two collections with finalizers run between
            // them free what they can, and SetProcessWorkingSetSize with -1, -1 asks Windows to
            // trim the working set.
            if (window != null) return;
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    NativeMethods.SetProcessWorkingSetSize(p.Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
            catch (Exception e) { Kit.KitProgram.LogError(e); }
        }

        // --- tray icon ------------------------------------------------------

        private void CreateTray()
        {
            tray = new TrayIcon(this);
            tray.Activated += delegate { OpenWindow(false); };
            // The menu is rebuilt each time it opens, so the levels and pause label are current.
            tray.MenuOpening += BuildMenu;
            BuildMenu();
            UpdateTray();
        }

        private void BuildMenu()
        {
            if (tray == null) return;
            ToolStripItemCollection items = tray.Menu.Items;

            // Items are copied before clearing, then disposed after they are out of the
            // collection.
            List<ToolStripItem> stale = new List<ToolStripItem>();
            foreach (ToolStripItem it in items) stale.Add(it);
            items.Clear();
            foreach (ToolStripItem it in stale) it.Dispose();

            ToolStripMenuItem open = new ToolStripMenuItem("Open Bluetooth Battery Level");
            open.Font = menuBold ?? (menuBold = new Font(tray.Menu.Font, FontStyle.Bold));
            open.Click += delegate { OpenWindow(false); };
            items.Add(open);
            items.Add(new ToolStripSeparator());

            // Only devices with a level appear, in Ordered order and at most 10 of them.
            List<BtDevice> list = Ordered(devices).Where(d => d.Level.HasValue).ToList();
            if (list.Count == 0)
            {
                ToolStripMenuItem none = new ToolStripMenuItem(devices.Count == 0 ? "No paired Bluetooth devices" : "No device reports a battery level");
                none.Enabled = false;
                items.Add(none);
            }
            foreach (BtDevice d in list.Take(10))
            {
                ToolStripMenuItem it = new ToolStripMenuItem(Txt.ShortName(d.Name, 32) + "   " + d.Level.Value + "%" + (d.LevelIsLive ? string.Empty : " (last known)"));
                // The pinned device is checked. The key is copied to a local so each click handler
                // gets its own device.
                it.Checked = settings.PinnedKey == d.Key;
                string key = d.Key;
                it.ToolTipText = "Click to show this device in the tray icon";
                it.Click += delegate { TogglePin(key); };
                items.Add(it);
            }
            items.Add(new ToolStripSeparator());

            ToolStripMenuItem refresh = new ToolStripMenuItem("Check now");
            refresh.Click += delegate { Poll(true); };
            items.Add(refresh);

            // The label shows either the resume time or the one-hour pause.
            pauseItem = new ToolStripMenuItem(settings.IsPaused(DateTime.Now)
                ? "Resume alerts (paused until " + Txt.Clock(settings.PausedUntil.Value) + ")" : "Pause alerts for 1 hour");
            pauseItem.Click += delegate { TogglePause(); };
            items.Add(pauseItem);

            ToolStripMenuItem btsettings = new ToolStripMenuItem("Bluetooth settings");
            btsettings.Click += delegate { OpenBluetoothSettings(); };
            items.Add(btsettings);
            items.Add(new ToolStripSeparator());

            ToolStripMenuItem exit = new ToolStripMenuItem("Exit");
            exit.Click += delegate { ExitApp(); };
            items.Add(exit);
        }

        /// <summary>
        /// Sorts live levels first, then last-known ones, then devices without a level. Within a
        /// group, lower level comes first, with a missing level treated as 101 so it sorts after
        /// 100. Ties are broken by name, ignoring case. For example, live 20%, live 80%, stale 10%
        /// and no level sort in that order.
        /// </summary>
        public static List<BtDevice> Ordered(IEnumerable<BtDevice> list)
        {
            return list.OrderBy(d => !d.Level.HasValue ? 2 : (!d.LevelIsLive ? 1 : 0))
                       .ThenBy(d => d.Level ?? 101)
                       .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Opens the Windows Bluetooth settings page through the shell. Launch failures are logged
        /// and not thrown.
        /// </summary>
        public static void OpenBluetoothSettings()
        {
            try
            {
                using (Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true })) { }
            }
            catch (Win32Exception e) { Kit.KitProgram.LogError(e); }
            catch (InvalidOperationException e) { Kit.KitProgram.LogError(e); }
        }

        public void TogglePin(string key)
        {
            // Choosing the already pinned key unpins it.
            settings.PinnedKey = settings.PinnedKey == key ? null : key;
            SaveSettings();
            UpdateTray();
            if (Updated != null) Updated();
        }

        public void TogglePause()
        {
            DateTime now = DateTime.Now;
            // If alerts are paused, this resumes them now; otherwise it pauses them for one hour
            // from now.
            settings.PausedUntil = settings.IsPaused(now) ? (DateTime?)null : now.AddHours(1);
            SaveSettings();
            if (log != null) log.Write(settings.PausedUntil.HasValue ? "PAUSE" : "RESUME", settings.PausedUntil.HasValue ? "until " + Txt.Clock(settings.PausedUntil.Value) : string.Empty);
            UpdateTray();
            if (Updated != null) Updated();
        }

        /// <summary>
        /// Uses the pinned device if it reports a level. Otherwise it takes the first device with a
        /// level in Ordered order, which is the lowest live level if any device is live. Returns
        /// null if no device has a level.
        /// </summary>
        public static BtDevice TrayDevice(IList<BtDevice> list, AppSettings s)
        {
            BtDevice pinned = list.FirstOrDefault(d => d.Key == s.PinnedKey && d.Level.HasValue);
            if (pinned != null) return pinned;
            return Ordered(list).FirstOrDefault(d => d.Level.HasValue);
        }

        /// <summary>
        /// No level gives NoData and a last-known level gives Stale. A live level is rated against
        /// that device's own warn and critical thresholds.
        /// </summary>
        public static TrayLook LookFor(BtDevice d, AppSettings s)
        {
            if (d == null || !d.Level.HasValue) return TrayLook.NoData;
            if (!d.LevelIsLive) return TrayLook.Stale;
            switch (Look.ToneOf(d.Level, s.WarnFor(d.Key), s.CriticalFor(d.Key)))
            {
                case Kit.Tone.Bad: return TrayLook.Critical;
                case Kit.Tone.Warn: return TrayLook.Warn;
                default: return TrayLook.Good;
            }
        }

        /// <summary>
        /// Builds a header line plus one line per device with a level, in Ordered order. TrimLines
        /// then cuts the joined text to 127 characters.
        /// </summary>
        public static string Tooltip(IList<BtDevice> list, AppSettings s, DateTime now)
        {
            List<string> lines = new List<string>();
            lines.Add("Bluetooth battery" + (s.IsPaused(now) ? " (alerts paused)" : string.Empty));

            List<BtDevice> shown = Ordered(list).Where(d => d.Level.HasValue).ToList();
            if (shown.Count == 0) lines.Add(list.Count == 0 ? "No paired devices" : "No device reports a level");
            foreach (BtDevice d in shown)
                lines.Add(Txt.ShortName(d.Name, 24) + " " + d.Level.Value + "%" + (d.LevelIsLive ? string.Empty : " (last)"));

            return TrayIcon.TrimLines(string.Join("\n", lines.ToArray()), 127);
        }

        public void UpdateTray()
        {
            if (tray == null) return;
            BtDevice pick = TrayDevice(devices, settings);
            // When there is no device with a level, 0 is passed as the level alongside the NoData
            // look.
            tray.Set(LookFor(pick, settings), pick != null && pick.Level.HasValue ? pick.Level.Value : 0, Tooltip(devices, settings, DateTime.Now));
        }

        // --- session end / sleep / device and display changes ----------------

        protected override void WndProc(ref Message m)
        {
            // The tray icon handles its own messages first and consumes them.
            if (tray != null && tray.HandleMessage(ref m)) return;

            // A ShowMessage of 0 means registration failed. The check keeps message 0 from being
            // treated as a show request.
            if (m.Msg == ShowMessage && ShowMessage != 0)
            {
                Safe(delegate { OpenWindow(false); });
                return;
            }

            switch (m.Msg)
            {
                case NativeMethods.WM_ENDSESSION:
                    // A nonzero WParam means the session really is ending.
                    if (m.WParam != IntPtr.Zero) Safe(ExitApp);
                    break;

                case NativeMethods.WM_DEVICECHANGE:
                    // Restarting the timer on each event debounces the burst.
                    if ((int)m.WParam.ToInt64() == NativeMethods.DBT_DEVNODES_CHANGED && monitoring)
                    {
                        changeTimer.Stop();
                        changeTimer.Start();
                    }
                    break;

                case NativeMethods.WM_POWERBROADCAST:
                    int ev = (int)m.WParam.ToInt64();
                    if ((ev == NativeMethods.PBT_APMRESUMEAUTOMATIC || ev == NativeMethods.PBT_APMRESUMESUSPEND) && monitoring)
                    {
                        // After resume, the quick-poll interval restarts from now and a full poll
                        // follows 15 s later.
                        pollTimer.Stop(); pollTimer.Start();
                        Later(15 * 1000, delegate { Poll(true); });
                    }
                    break;

                case NativeMethods.WM_SETTINGCHANGE:
                case NativeMethods.WM_DISPLAYCHANGE:
                case WmDpiChanged:
                    // The refresh is deferred through the message loop. The tray is checked again
                    // because it may be gone by the time the delegate runs.
                    if (tray != null) BeginInvoke(new MethodInvoker(delegate { if (tray != null) tray.Refresh(); }));
                    break;
            }
            // The base handler runs for every message not consumed above, including those handled
            // in the switch.
            base.WndProc(ref m);
        }

        // --- polling --------------------------------------------------------

        public void Poll(bool full)
        {
            // A full read discovers devices, while a quick one only rereads them. If a read is
            // already running, only a full request is remembered, through pendingFull.
            if (exiting || !monitoring) return;
            if (busy) { pendingFull |= full; return; }
            busy = true;

            Thread t = new Thread(delegate ()
            {
                ScanResult r;
                // A failed read becomes an empty ScanResult carrying the exception type name.
                // Apply therefore still runs and clears busy.
                try { r = monitor.Read(full); }
                catch (Exception e) { Kit.KitProgram.LogError(e); r = new ScanResult(); r.Error = e.GetType().Name; }
                // All shared state is updated in Apply, on the UI thread.
                Post(delegate { Apply(r); });
            });
            t.IsBackground = true;
            // The read thread runs as a background MTA thread, so it does not keep the process
            // alive.
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
        }

        private void Apply(ScanResult r)
        {
            // Clearing busy first allows the pendingFull poll at the end to start.
            busy = false;
            DateTime now = DateTime.Now;
            scan = r;
            devices = r.Devices;
            laptop = NativeMethods.ReadLaptopBattery();

            bool changed = false;
            foreach (BtDevice d in devices)
            {
                DeviceSettings ds = settings.For(d.Key);
                // Stored name and kind follow what the device currently reports.
                if (ds.Name != d.Name || ds.Kind != d.Kind) { ds.Name = d.Name; ds.Kind = d.Kind; changed = true; }
                // LastSeen is written only for connected devices and at most every 10 minutes. For
                // example, after a write at 12:00, a poll at 12:05 changes nothing and one at
                // 12:10 writes again.
                if (d.IsConnected && (!ds.LastSeen.HasValue || (now - ds.LastSeen.Value).TotalMinutes >= 10))
                {
                    ds.LastSeen = now;   // once every ten minutes at most, not once a minute
                    changed = true;
                }
                history.Record(d, now);
            }

            bool persistAlert;
            // The engine may report alert state that has to be saved.
            List<Alert> alerts = engine.Evaluate(devices, now, out persistAlert);
            if (persistAlert) changed = true;
            if (changed) SaveSettings();

            Deliver(alerts);

            // History is pruned at most every 12 hours.
            if ((now - lastPrune).TotalHours >= 12) { lastPrune = now; history.Prune(now); }

            // A scan line is logged only when the read reports Discovered.
            if (log != null && r.Discovered)
                log.Write("SCAN", devices.Count + " device(s), " + devices.Count(d => d.Level.HasValue) + " with a level, adapter "
                    + (r.AdapterFound ? "found" : "not found") + ", " + r.Milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms");

            UpdateTray();
            if (Updated != null) Updated();

            // A full poll requested during this read starts now.
            if (pendingFull) { pendingFull = false; Poll(true); }
        }

        /// <summary>
        /// Re-evaluates alerts against the current devices after settings change. It saves
        /// unconditionally, so the engine's persist flag is not needed here.
        /// </summary>
        public void SettingsChanged()
        {
            bool persist;
            List<Alert> alerts = engine.Evaluate(devices, DateTime.Now, out persist);
            SaveSettings();
            Deliver(alerts);
            UpdateTray();
        }

        public void SaveSettings()
        {
            if (!opt.ReadOnly) settings.Save(Paths.SettingsFile);
        }

        // --- notifications --------------------------------------------------

        private void Deliver(IList<Alert> alerts)
        {
            if (alerts == null || alerts.Count == 0) return;
            string title, body;
            AlertEngine.Compose(alerts, out title, out body);

            if (log != null)
            {
                foreach (Alert a in alerts) log.Write("ALERT", a.LogText);
                log.Write("NOTIFY", "\"" + title + "\" " + body);
            }

            if (opt.Quiet || tray == null) return;
            int state = NativeMethods.UserNotificationState();
            // The balloon is shown quietly during presentation mode, a busy state or a full-screen
            // Direct3D app.
            bool quiet = state == NativeMethods.QUNS_PRESENTATION_MODE
                      || state == NativeMethods.QUNS_BUSY
                      || state == NativeMethods.QUNS_RUNNING_D3D_FULL_SCREEN;
            tray.ShowBalloon(title, body, quiet);
        }

        /// <summary>
        /// Informational balloons are always shown quietly.
        /// </summary>
        public void Info(string title, string text)
        {
            if (log != null) log.Write("NOTIFY", "info \"" + title + "\"");
            if (opt.Quiet || tray == null) return;
            tray.ShowBalloon(title, text, true);
        }

        public void TestNotification()
        {
            if (log != null) log.Write("NOTIFY", "test notification");
            if (opt.Quiet || tray == null) return;
            tray.ShowBalloon("Notifications work",
                "You'll get one like this when a Bluetooth device reaches its alert level.", false);
        }

        // --- launch at login ------------------------------------------------

        public void StartupAsync(bool? turnOn, Action<StartupInfo> done)
        {
            new Thread(delegate ()
            {
                StartupInfo info;
                try
                {
                    info = turnOn.HasValue ? Startup.SetEnabled(turnOn.Value) : Startup.Query();
                }
                catch (Exception e)
                {
                    Kit.KitProgram.LogError(e);
                    info = new StartupInfo();
                    info.State = StartupState.Error;
                    info.Detail = "Couldn't read the startup setting.";
                }
                if (log != null && turnOn.HasValue) log.Write("STARTUP", (turnOn.Value ? "on" : "off") + " -> " + info.State);
                Post(delegate { done(info); });
            })
            { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One alert for one device, with its level and kind at the time it was raised.
    /// </summary>
    internal sealed class Alert
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public DeviceKind Kind { get; set; }
        public AlertKind Type { get; set; }
        public int Level { get; set; }
        public DateTime Time { get; set; }

        public string Title
        {
            get
            {
                switch (Type)
                {
                    case AlertKind.Full: return Name + " is fully charged";
                    case AlertKind.Critical: return Name + ": " + Level + "% battery left";
                    default: return Name + ": battery at " + Level + "%";
                }
            }
        }

        public string Body
        {
            get
            {
                // Mice, keyboards, remotes and controllers get wording that also mentions changing
                // batteries.
                bool peripheral = Kind == DeviceKind.Mouse || Kind == DeviceKind.Keyboard
                               || Kind == DeviceKind.Remote || Kind == DeviceKind.Controller;
                switch (Type)
                {
                    case AlertKind.Full:
                        return "You can unplug the charger.";
                    case AlertKind.Critical:
                        return peripheral ? "Charge it or change its batteries now, before it turns off."
                                          : "Charge it now, before it turns off.";
                    default:
                        return peripheral ? "Charge it or change its batteries soon."
                                          : "Time to charge it soon.";
                }
            }
        }

        public Kit.Tone Tone
        {
            // Full maps to Good, Critical maps to Bad, and anything else maps to Warn.
            get { return Type == AlertKind.Full ? Kit.Tone.Good : (Type == AlertKind.Critical ? Kit.Tone.Bad : Kit.Tone.Warn); }
        }

        /// <summary>
        /// For example, Type Critical, Name "Mouse" and Level 5 give "CRITICAL Mouse 5%".
        /// </summary>
        public string LogText { get { return Type.ToString().ToUpperInvariant() + " " + Name + " " + Level + "%"; } }
    }
}
