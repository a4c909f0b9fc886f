using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeLio.BtBattery
{
    /// <summary>
    /// Whether the app starts when you sign in, for both the desktop and the store app.
    ///
    /// The desktop app writes a value under Run, which Windows lists under
    /// Startup apps, and which can be turned off later in Task Manager &gt; Startup apps. The
    /// store app uses the startup task declared in its package manifest instead.
    /// Registry calls are isolated in this file, and the store API is only loaded
    /// through PackagedStartup after IsPackaged confirms the app has package identity.
    /// </summary>
    internal static class Startup
    {
        /// <summary>The task id declared in the package manifest.</summary>
        public const string TaskId = "BluetoothBatteryStartup";

        /// <summary>The value name, shown in Task Manager &gt; Startup apps.</summary>
        public const string ValueName = "LanmeLio Bluetooth Battery Level";
        private const string DefaultRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string DefaultApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        private static string runKey = DefaultRunKey;
        private static string approvedKey = DefaultApprovedKey;
        private static bool? packaged;

        /// <summary>True when this is a test run pointed at a throwaway key.</summary>
        public static bool TestKey { get; private set; }

        /// <summary>True during demo or test runs, when the setting must not change.</summary>
        public static bool Locked { get; set; }

        /// <summary>The key this run reads and writes.</summary>
        public static string RunKeyPath { get { return runKey; } }

        /// <summary>Points every read and write at a throwaway key.</summary>
        public static void UseTestKey(string subkey)
        {
            // For example, "  Tests\Run\ " becomes "Tests\Run". The approved key is nested under
            // it, so test runs never touch the real StartupApproved key.
            runKey = subkey.Trim().Trim('\\');
            approvedKey = runKey + @"\StartupApproved";
            TestKey = true;
        }

        /// <summary>True when the process has package identity and can use the store startup task.</summary>
        public static bool IsPackaged
        {
            get
            {
                // Package identity is fixed for the process, so the answer is cached after the
                // first check.
                if (packaged.HasValue)
                {
                    return packaged.Value;
                }
                try
                {
                    int length = 0;
                    // A zero length and a null buffer only ask for the status code. Any result
                    // other than APPMODEL_ERROR_NO_PACKAGE, including a too-small-buffer result,
                    // counts as packaged.
                    int gle = NativeMethods.GetCurrentPackageFullName(ref length, null);
                    packaged = gle != NativeMethods.APPMODEL_ERROR_NO_PACKAGE;
                }
                catch (EntryPointNotFoundException)
                {
                    // If the entry point is absent, the run is treated as unpackaged.
                    packaged = false;
                }
                return packaged.Value;
            }
        }

        /// <summary>Packaged and not a test run.</summary>
        private static bool UseWinRt { get { return IsPackaged && !TestKey; } }

        /// <summary>The exact command line the startup entry runs, minimised to the tray. Kept in one place so setting and repairing the entry can never disagree.</summary>
        public static string RunCommand { get { return "\"" + Application.ExecutablePath + "\" --tray"; } }

        /// <summary>True when this process was launched by the store startup task rather than by the user.</summary>
        public static bool LaunchedByStartupTask()
        {
            // Unpackaged runs return here and never reach PackagedStartup.
            if (!IsPackaged)
            {
                return false;
            }
            try
            {
                return PackagedStartup.LaunchedByStartupTask();
            }
            catch (Exception ex)
            {
                // Any failure is logged and treated as a launch by the user.
                Kit.KitProgram.LogError(ex);
                return false;
            }
        }

        /// <summary>Whether the startup entry exists, in this process's store.</summary>
        public static StartupInfo Query()
        {
            // Locked is checked first, so even packaged runs report Unavailable.
            if (Locked)
            {
                return Info(StartupState.Unavailable, false, "Not changed in demo or test runs.");
            }
            // A test key forces the registry path even in a packaged run.
            if (UseWinRt)
            {
                try { return Packaged(PackagedStartup.Query()); }
                catch (Exception ex) { return WinRtError(ex); }
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    string cmd = key == null ? null : key.GetValue(ValueName) as string;
                    // A missing key, a missing value or a non-string value all read as Off.
                    if (cmd == null)
                    {
                        return Unpackaged(StartupState.Off);
                    }
                    // Windows' own switch lives elsewhere. If it says off, nothing starts at sign-in even though Run still has the entry.
                    return Unpackaged(ApprovedDisabled() ? StartupState.DisabledByUser : StartupState.On);
                }
            }
            catch (System.Security.SecurityException ex) { return Info(StartupState.Error, false, "Couldn't read the startup setting: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { return Info(StartupState.Error, false, "Couldn't read the startup setting: " + ex.Message); }
        }

        /// <summary>Adds or removes the startup entry. Returns the new state.</summary>
        public static StartupInfo SetEnabled(bool on)
        {
            if (Locked)
            {
                // Locked runs report the current state without changing anything.
                return Query();
            }
            if (UseWinRt)
            {
                try { return Packaged(on ? PackagedStartup.Enable() : PackagedStartup.Disable()); }
                catch (Exception ex) { return WinRtError(ex); }
            }
            try
            {
                if (on)
                {
                    // CreateSubKey also creates a test key that does not exist yet.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
                    {
                        key.SetValue(ValueName, RunCommand, RegistryValueKind.String);
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true))
                    {
                        if (key != null)
                        {
                            // Passing false means a missing value does not throw, so turning off
                            // twice is harmless.
                            key.DeleteValue(ValueName, false);
                        }
                    }
                }
                // Re-querying lets StartupApproved take part. Turning on can therefore still
                // return DisabledByUser.
                return Query();
            }
            catch (System.Security.SecurityException ex) { return Info(StartupState.Error, false, "Couldn't change it: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { return Info(StartupState.Error, false, "Couldn't change it: " + ex.Message); }
            catch (System.IO.IOException ex) { return Info(StartupState.Error, false, "Couldn't change it: " + ex.Message); }
        }

        /// <summary>Rewrites the Run entry's path if the app has moved since it was written.</summary>
        /// <remarks>Only when it is already there: this is repairing, never opting in.</remarks>
        public static void RepairPath()
        {
            // A packaged startup task stores no path, so there is nothing to repair.
            if (Locked || UseWinRt)
            {
                return;
            }
            // Repair is best effort. Access and I/O failures leave the entry as it was.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true))
                {
                    string cur = key == null ? null : key.GetValue(ValueName) as string;
                    // Paths that differ only in case are not rewritten.
                    if (cur != null && !string.Equals(cur, RunCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        key.SetValue(ValueName, RunCommand, RegistryValueKind.String);
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
        }

        private static bool ApprovedDisabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(approvedKey))
            {
                byte[] v = key == null ? null : key.GetValue(ValueName) as byte[];
                // A missing value or an empty array counts as allowed. Only the low bit of the
                // first byte marks the entry as turned off in Windows.
                return v != null && v.Length > 0 && (v[0] & 1) == 1;
            }
        }

        private static StartupInfo Unpackaged(StartupState s)
        {
            switch (s)
            {
                case StartupState.On:
                    return Info(s, false, "Starts hidden in the notification area when you sign in." + (TestKey ? " (test key)" : string.Empty));
                case StartupState.DisabledByUser:
                    return Info(s, false, "Turned off in Windows (Task Manager › Startup apps). Turn it on there.");
                default:
                    return Info(s, false, "Off: start the app yourself, or turn this on.");
            }
        }

        private static StartupInfo Packaged(StartupState s)
        {
            switch (s)
            {
                case StartupState.On:
                    return Info(s, true, "Starts hidden in the notification area when you sign in.");
                case StartupState.EnabledByPolicy:
                    return Info(s, true, "Turned on by your organization's policy.");
                case StartupState.DisabledByUser:
                    return Info(s, true, "Turned off in Windows. Turn it back on in Settings › Apps › Startup.");
                case StartupState.DisabledByPolicy:
                    return Info(s, true, "Blocked by your organization's policy.");
                default:
                    return Info(s, true, "Off: start the app yourself, or turn this on.");
            }
        }

        private static StartupInfo WinRtError(Exception ex)
        {
            // Aggregate wrappers are peeled first, then one reflection wrapper, so the log and the
            // message show the underlying cause.
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            if (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            Kit.KitProgram.LogError(ex);
            return Info(StartupState.Error, true, "Couldn't use the Windows startup task: " + Kit.Fmt.Short(ex.Message, 120));
        }

        private static StartupInfo Info(StartupState s, bool isPackaged, string detail) { return new StartupInfo { State = s, Packaged = isPackaged, Detail = detail }; }
    }

    /// <summary>
    /// The WinRT half of Startup, in its own type so the JIT never tries to load
    /// Windows.ApplicationModel on an unpackaged run.
    /// </summary>
    internal static class PackagedStartup
    {
        /// <summary>
        /// NoInlining keeps the Windows.ApplicationModel types out of the caller's JIT. Startup
        /// reaches these methods only after IsPackaged is true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Query() { return Map(Get().State); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Enable()
        {
            Windows.ApplicationModel.StartupTask t = Get();
            Windows.ApplicationModel.StartupTaskState s = t.State;
            // An enable request is made only from plain Disabled. States disabled by the user or
            // by policy are reported back unchanged.
            if (s == Windows.ApplicationModel.StartupTaskState.Disabled)
            {
                s = Wait(t.RequestEnableAsync());
            }
            return Map(s);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Disable()
        {
            Windows.ApplicationModel.StartupTask t = Get();
            // Only a plain Enabled task is disabled. EnabledByPolicy stays on and is reported as
            // such.
            if (t.State == Windows.ApplicationModel.StartupTaskState.Enabled)
            {
                t.Disable();
            }
            // State is read again after Disable, so the result reflects what Windows actually
            // applied.
            return Map(t.State);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool LaunchedByStartupTask()
        {
            Windows.ApplicationModel.Activation.IActivatedEventArgs args = Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();
            // Null activation args count as not launched by the startup task.
            return args != null && args.Kind == Windows.ApplicationModel.Activation.ActivationKind.StartupTask;
        }

        private static Windows.ApplicationModel.StartupTask Get()
        {
            return Wait(Windows.ApplicationModel.StartupTask.GetAsync(Startup.TaskId));
        }

        /// <summary>Waits for a WinRT IAsyncOperation on the calling thread, for at most 20 seconds.</summary>
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false))
            {
                // On timeout, the using block disposes the event while the operation keeps
                // running. A late completion then hits a disposed event, so that exception is
                // swallowed.
                op.Completed = (info, status) => { try { done.Set(); } catch (ObjectDisposedException) { } };
                // 20000 ms is 20 seconds. The operation is not cancelled on timeout; it is just
                // abandoned.
                if (!done.WaitOne(20000))
                {
                    throw new TimeoutException("Windows didn't answer within 20 seconds.");
                }
                switch (op.Status)
                {
                    case Windows.Foundation.AsyncStatus.Completed: return op.GetResults();
                    // A null ErrorCode still produces a failure instead of a null throw.
                    case Windows.Foundation.AsyncStatus.Error: throw op.ErrorCode ?? new InvalidOperationException("The Windows startup task call failed.");
                    default: throw new OperationCanceledException("The Windows startup task call was canceled.");
                }
            }
        }

        private static StartupState Map(Windows.ApplicationModel.StartupTaskState s)
        {
            switch (s)
            {
                case Windows.ApplicationModel.StartupTaskState.Enabled: return StartupState.On;
                case Windows.ApplicationModel.StartupTaskState.DisabledByUser: return StartupState.DisabledByUser;
                case Windows.ApplicationModel.StartupTaskState.DisabledByPolicy: return StartupState.DisabledByPolicy;
                case Windows.ApplicationModel.StartupTaskState.EnabledByPolicy: return StartupState.EnabledByPolicy;
                // Disabled and any unlisted state map to Off.
                default: return StartupState.Off;
            }
        }
    }
}
