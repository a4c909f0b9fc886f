/*
 * Starts the program. Main reads the command line and handles the one-shot modes (self-test
 * report, scan dump, startup command line, tray art sheet) by returning their exit code. Otherwise
 * it runs the hidden agent on a Windows Forms message loop. Options turns the arguments into
 * settings, and Has and Value share one lookup that accepts any number of leading dashes and
 * ignores case. Paths names the per-user data folder. Main must call Startup.UseTestKey before
 * Options.Parse, because Parse asks Startup whether the run came from the startup task, and a
 * named mutex keeps one agent per session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.BtBattery
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Before anything reads the startup entry.
            string runKey = Options.Value(args, "run-key");
            if (runKey != null) Startup.UseTestKey(runKey);

            string path;
            // The self-test runs before Options.Parse, so it needs no other option.
            if ((path = Options.Value(args, "selftest")) != null) return Tests.SelfTest(path);
            Options o = Options.Parse(args);
            if ((path = Options.Value(args, "dump")) != null) return Tests.ScanReport(path, o);
            if (Options.Has(args, "startup-cli"))
            {
                string cmd = Options.Value(args, "startup-cli");
                // Value returns whatever follows the option, so when the next argument is another
                // option (--startup-cli --out r.txt) the command goes in as null rather than
                // "--out"; with --startup-cli on it is "on".
                return Tests.StartupCli(cmd != null && cmd.StartsWith("-") ? null : cmd, Options.Value(args, "out"));
            }
            if ((path = Options.Value(args, "tray-art")) != null) { TrayArt.Sample(path); return 0; }

            // Set before the agent is built, so demo and test runs start with Startup locked.
            if (o.Demo || o.TestMode) Startup.Locked = true;

            Mutex single = null;
            try
            {
                // Test mode takes no mutex, so a test agent neither blocks another instance in the
                // session nor is blocked by one.
                if (!o.TestMode)
                {
                    bool created;
                    // Local\ scopes the name to the logon session; created is false when the name
                    // already exists, and initial ownership is granted only when this call creates
                    // it.
                    single = new Mutex(true, @"Local\LanmeLio.BluetoothBattery", out created);
                    if (!created)
                    {
                        // A second start only signals the running instance and returns 0 without
                        // building any window.
                        Agent.SignalFirstInstance(Agent.AgentTitle);
                        return 0;
                    }
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // CatchException sends UI-thread exceptions to ThreadException, where they are
                // logged instead of raising the default error dialog.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Kit.KitProgram.LogError(e.Exception);
                // The agent stays hidden. Shown before the loop rather than handed to it as its main
                // form, because Mono's loop stops firing timers for a main form that is never shown.
                Agent agent = new Agent(o);
                agent.Show();
                // The context has no main form, so closing a form never ends this loop by itself;
                // it runs until ExitThread or Application.Exit is called.
                Application.Run(new ApplicationContext());
                return 0;
            }
            finally
            {
                // Runs on every exit path, including the early return after signalling.
                if (single != null) single.Dispose();
            }
        }
    }

    /// <summary>The command line, with one or two leading dashes: --tray, -alertlog PATH, ...</summary>
    internal sealed class Options
    {
        /// <summary>
        /// Starts from the agent's default poll interval, which --poll may replace.
        /// </summary>
        public Options() { PollSeconds = Agent.PollSeconds; }

        public bool TestMode { get; set; }
        public string AlertLog { get; set; }
        public bool ReadOnly { get; set; }
        public bool SimStack { get; set; }
        public bool NoWinRt { get; set; }
        public int PollSeconds { get; set; }
        public bool NoTray { get; set; }
        public bool Demo { get; set; }
        public string DemoView { get; set; }
        public bool ShowWindowAtStart { get; set; }
        public double ExitAfterSeconds { get; set; }
        public bool Background { get; set; }
        public bool Capture { get; set; }
        public bool Quiet { get; set; }

        public static Options Parse(string[] args)
        {
            var o = new Options();
            o.TestMode = Has(args, "test");
            o.AlertLog = Value(args, "alertlog");
            o.ReadOnly = Has(args, "readonly");
            o.SimStack = Has(args, "simstack");
            o.NoWinRt = Has(args, "nowinrt");
            int poll;
            // A missing or non-numeric --poll leaves the default: --poll 1 gives 1, while --poll x
            // keeps Agent.PollSeconds.
            if (int.TryParse(Value(args, "poll"), NumberStyles.Integer, CultureInfo.InvariantCulture, out poll)) o.PollSeconds = poll;
            o.NoTray = Has(args, "notray");
            o.DemoView = Value(args, "demo-view");
            // --demo-view turns on demo mode even without --demo.
            o.Demo = Has(args, "demo") || o.DemoView != null;
            double exit;
            // Parsed with the invariant culture, so --exit-after 1.5 means 1.5 on any locale; a
            // bad or missing value leaves 0.
            if (double.TryParse(Value(args, "exit-after"), NumberStyles.Float, CultureInfo.InvariantCulture, out exit)) o.ExitAfterSeconds = exit;
            o.Background = Has(args, "background");
            o.Capture = Has(args, "capture");
            o.Quiet = Has(args, "quiet");
            // A plain start shows the window; the startup entry (--tray) and the startup task start hidden.
            o.ShowWindowAtStart = !Has(args, "tray") && !Startup.LaunchedByStartupTask();
            return o;
        }

        /// <summary>
        /// Returns the first argument that starts with a dash and equals the name once all its
        /// leading dashes are stripped, ignoring case. For example, -AlertLog and --alertlog both
        /// match alertlog, but a bare alertlog does not.
        /// </summary>
        private static int IndexOf(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i].TrimStart('-'), name, StringComparison.OrdinalIgnoreCase) && args[i].StartsWith("-")) return i;
            return -1;
        }

        public static bool Has(string[] args, string name) { return IndexOf(args, name) >= 0; }

        /// <summary>The argument after the option, or null.</summary>
        public static string Value(string[] args, string name)
        {
            int i = IndexOf(args, name);
            // The next argument is returned even when it is itself an option; the result is null
            // when the option is the last argument.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }

    internal static class Paths
    {
        /// <summary>The app's data folder: settings, history and errors.log.</summary>
        public static string Dir
        {
            // Built afresh on every read; the folder is not created here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "BluetoothBattery"); }
        }

        public static string SettingsFile { get { return Path.Combine(Dir, "settings.json"); } }
        public static string HistoryDir { get { return Path.Combine(Dir, "history"); } }
    }
}
