/*
 * Asks Windows through WinRT for paired Bluetooth association endpoints merged by container id,
 * for how many devices expose the GATT Battery service, and for one device's battery level byte.
 * Each public entry returns early once `disabled` is set, then calls a NoInlining core method
 * inside try/catch and turns a failure into null or -1 plus a Note. Every asynchronous WinRT call
 * goes through Wait, which blocks until a deadline. Fail decides whether an exception means WinRT
 * can't bind on this Windows, which disables the class for the session, and it logs each operation
 * and exception-type pair once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    /// <summary>
    /// Talks to Bluetooth through Windows' WinRT API: paired endpoints with their
    /// connection state, and the GATT battery level.
    /// </summary>
    internal static class WinRtBt
    {
        /// <summary>
        /// Protocol ids of classic Bluetooth and Bluetooth LE association endpoints.
        /// </summary>
        private const string ProtoClassic = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
        /// <summary>
        /// Both ids are spliced into the AQS filter in PairedCore, which runs one query per
        /// protocol.
        /// </summary>
        private const string ProtoLe      = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}";

        /// <summary>
        /// Set by Disable or by Fail, and never cleared inside this class; volatile so that a value
        /// set on one thread is seen by calls made on other threads.
        /// </summary>
        private static volatile bool disabled;

        /// <summary>False once this Windows can't do it, so the caller can stop.</summary>
        public static bool Usable { get { return !disabled; } }

        /// <summary>
        /// Why WinRT isn't usable, or what the last failure was, so the UI can say which.
        /// </summary>
        public static string Note { get; private set; }

        /// <summary>Whether the extended property query is still in use.</summary>
        public static bool ExtendedProperties { get { return extended; } }

        /// <summary>
        /// The AEP properties asked for. The extended set adds the BLE appearance and the
        /// classic Class of Device; it is dropped the moment Windows refuses it.
        /// </summary>
        private static readonly string[] BaseProps = new string[]
        {
            "System.Devices.Aep.ContainerId", "System.Devices.Aep.IsConnected"
        };
        /// <summary>
        /// Requested first; the two extra property pairs feed Appearance and CodMajor/CodMinor in
        /// PairedCore.
        /// </summary>
        private static readonly string[] ExtendedProps = new string[]
        {
            "System.Devices.Aep.ContainerId",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.Bluetooth.Le.Appearance.Category",
            "System.Devices.Aep.Bluetooth.Le.Appearance.Subcategory",
            "System.Devices.Aep.Bluetooth.Cod.Major",
            "System.Devices.Aep.Bluetooth.Cod.Minor"
        };
        /// <summary>
        /// Starts true and is cleared only in FindEndpoints when Windows rejects ExtendedProps;
        /// after that, every query uses BaseProps for the rest of the session.
        /// </summary>
        private static volatile bool extended = true;

        /// <summary>
        /// How many devices Windows lists with the Battery service; -1 when it can't be asked.
        /// </summary>
        public static int CountBatteryServices(int timeoutMs)
        {
            // -1 keeps "can't ask" apart from a real count of zero devices.
            if (disabled)
            {
                return -1;
            }
            try
            {
                return CountCore(timeoutMs);
            }
            catch (Exception ex)
            {
                Fail(ex, "battery service list");
                return -1;
            }
        }

        /// <summary>
        /// Kept out of line so the WinRT types it references are resolved when this method is
        /// compiled, which lets a bind failure surface inside the caller's try block and reach
        /// Fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CountCore(int timeoutMs)
        {
            string selector = GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.Battery);
            DeviceInformationCollection found = Wait<DeviceInformationCollection>(
                DeviceInformation.FindAllAsync(selector), timeoutMs);
            return found.Count;
        }

        /// <summary>
        /// Prepares every method that touches WinRT, so a Windows where WinRT won't bind
        /// shows up here, and reports which methods failed.
        /// </summary>
        public static string BindCheck()
        {
            List<string> bad = new List<string>();
            // These must match private static method names exactly; a renamed method is reported
            // as "(not found)" instead of failing quietly.
            string[] names = { "PairedCore", "FindEndpoints", "ReadCore",
                               "LevelCharacteristic", "StatusText", "CountCore" };
            foreach (string name in names)
            {
                try
                {
                    var m = typeof(WinRtBt).GetMethod(name,
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (m == null)
                    {
                        bad.Add(name + " (not found)");
                        continue;
                    }
                    // PrepareMethod compiles the method ahead of time, which loads the WinRT types
                    // it uses, so a missing or incompatible type throws here and is recorded
                    // below.
                    RuntimeHelpers.PrepareMethod(m.MethodHandle);
                }
                catch (Exception ex)
                {
                    bad.Add(name + " (" + ex.GetType().Name + ")");
                }
            }
            // An empty list means every named method compiled; otherwise the result names each
            // failed method with its exception type.
            if (bad.Count > 0)
            {
                return "failed: " + string.Join(", ", bad.ToArray());
            }
            return "all WinRT methods bind";
        }

        /// <summary>
        /// Mark WinRT as unusable for the rest of the session, and say why.
        /// </summary>
        public static void Disable(string why)
        {
            disabled = true;
            Note = why;
        }

        /// <summary>
        /// Every paired Bluetooth endpoint, classic and LE, merged per container id, with
        /// whether it's connected (connected if EITHER endpoint says so), and the BLE
        /// appearance and Class of Device when Windows gives them.
        ///
        /// null if WinRT isn't available at all.
        /// </summary>
        public static Dictionary<Guid, AepInfo> PairedEndpoints(int timeoutMs)
        {
            if (disabled)
            {
                return null;
            }
            try
            {
                Dictionary<Guid, AepInfo> infos = PairedCore(timeoutMs);
                // A successful listing clears any failure text left by an earlier call, so the UI
                // stops showing a stale reason.
                Note = null;
                return infos;
            }
            catch (Exception ex)
            {
                Fail(ex, "paired devices");
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dictionary<Guid, AepInfo> PairedCore(int timeoutMs)
        {
            Dictionary<Guid, AepInfo> infos = new Dictionary<Guid, AepInfo>();
            // Classic is queried before LE; both write into the same dictionary, so one physical
            // device with both endpoints becomes one entry.
            string[] protocols = new string[] { ProtoClassic, ProtoLe };
            foreach (string proto in protocols)
            {
                string aqs =
                    "System.Devices.Aep.ProtocolId:=\"" + proto + "\" AND " +
                    "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#True";
                DeviceInformationCollection endpoints = FindEndpoints(aqs, timeoutMs);
                foreach (DeviceInformation info in endpoints)
                {
                    IReadOnlyDictionary<string, object> props = info.Properties;
                    object value;
                    // An endpoint without a Guid container id has nothing to merge on, so it is
                    // skipped.
                    if (!props.TryGetValue("System.Devices.Aep.ContainerId", out value) || !(value is Guid))
                    {
                        continue;
                    }
                    Guid id = (Guid)value;
                    AepInfo agg;
                    if (!infos.TryGetValue(id, out agg))
                    {
                        agg = new AepInfo();
                        agg.Container = id;
                        infos[id] = agg;
                    }
                    if (props.TryGetValue("System.Devices.Aep.IsConnected", out value) && value is bool)
                    {
                        // Once any endpoint of the container reports true, the value stays true;
                        // an endpoint without a bool value leaves it unchanged.
                        agg.Connected = (agg.Connected == true) || (bool)value;
                    }
                    int? cat = Int(props, "System.Devices.Aep.Bluetooth.Le.Appearance.Category");
                    int? sub = Int(props, "System.Devices.Aep.Bluetooth.Le.Appearance.Subcategory");
                    if (cat.HasValue && cat.Value > 0)
                    {
                        // Packs category above a 6-bit subcategory; for example, category 3 with
                        // subcategory 1 gives (3 << 6) | 1 = 193. A later endpoint with a positive
                        // category overwrites an earlier one.
                        agg.Appearance = (cat.Value << 6) | (sub ?? 0);
                    }
                    int? cod = Int(props, "System.Devices.Aep.Bluetooth.Cod.Major");
                    // A major class of 0 or an absent one is ignored, and the minor class is read
                    // only from the same endpoint whose major class was taken.
                    if (cod.HasValue && cod.Value > 0)
                    {
                        agg.CodMajor = cod;
                        agg.CodMinor = Int(props, "System.Devices.Aep.Bluetooth.Cod.Minor");
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// One query. Falls back to the plain query, for good, if Windows refuses the
        /// extended one.
        /// </summary>
        private static DeviceInformationCollection FindEndpoints(string aqs, int timeoutMs)
        {
            // Only ArgumentException is taken as Windows rejecting the extended property names; a
            // timeout or any other error leaves `extended` set and propagates to the caller.
            if (extended)
            {
                try
                {
                    return Wait<DeviceInformationCollection>(
                        DeviceInformation.FindAllAsync(
                            aqs, ExtendedProps, DeviceInformationKind.AssociationEndpoint),
                        timeoutMs);
                }
                catch (ArgumentException)
                {
                    extended = false;
                }
            }
            // The same AQS runs again with only the container id and connection state, so
            // Appearance and Class of Device stay unset from here on.
            return Wait<DeviceInformationCollection>(
                DeviceInformation.FindAllAsync(
                    aqs, BaseProps, DeviceInformationKind.AssociationEndpoint),
                timeoutMs);
        }

        private static int? Int(IReadOnlyDictionary<string, object> p, string key)
        {
            object value;
            // Convert.ToInt32 accepts the boxed numeric types Windows returns; a missing key, a
            // null, a non-numeric value or one outside the int range all give null instead of
            // throwing.
            if (!p.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException) {}
            catch (InvalidCastException) {}
            catch (OverflowException) {}
            return null;
        }

        /// <summary>
        /// The battery level via WinRT. null when nothing came of it; `note` then says
        /// why, when there's something to say.
        /// </summary>
        public static int? ReadBatteryLevel(
            string servicePath, bool uncached, int timeoutMs, out string note)
        {
            // Cleared first so the out parameter is always assigned, even on the early return
            // below.
            note = null;
            if (disabled)
            {
                note = Note;
                return null;
            }
            try
            {
                // Its signature matches GattReadFn, so this method can be passed wherever that
                // delegate is expected.
                return ReadCore(servicePath, uncached, timeoutMs, out note);
            }
            catch (TimeoutException)
            {
                // A timeout or an access refusal is an expected per-device outcome, so it skips
                // Fail: it neither disables WinRT nor gets logged.
                note = "the device didn't answer in time";
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                note = "Windows didn't allow reading its battery service";
                return null;
            }
            catch (Exception ex)
            {
                Fail(ex, "battery service");
                // If Fail just judged this Windows incompatible, the caller receives that platform
                // note instead of the per-device text.
                note = disabled ? Note : "its battery service couldn't be opened";
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int? ReadCore(
            string path, bool uncached, int timeoutMs, out string note)
        {
            note = null;
            GattDeviceService svc = Wait<GattDeviceService>(
                GattDeviceService.FromIdAsync(path), timeoutMs);
            // A null service means Windows couldn't open the path, which is reported without
            // throwing.
            if (svc == null)
            {
                note = "Windows couldn't open its battery service";
                return null;
            }
            // Disposing the service on every exit, including each early return below, releases
            // Windows' handle to it.
            using (svc)
            {
                BluetoothCacheMode mode = uncached
                    ? BluetoothCacheMode.Uncached : BluetoothCacheMode.Cached;
                // The characteristic lookup always uses the cache; only the value read itself
                // honors `uncached`.
                GattCharacteristic level = LevelCharacteristic(svc, timeoutMs, out note);
                if (level == null)
                {
                    return null;
                }
                // Reads the current value; with uncached set, Windows has to ask the device rather
                // than reuse a stored value.
                GattReadResult read = Wait<GattReadResult>(level.ReadValueAsync(mode), timeoutMs);
                if (read == null)
                {
                    return null;
                }
                // A non-success status becomes readable text through StatusText instead of an
                // exception.
                if (read.Status != GattCommunicationStatus.Success)
                {
                    note = StatusText(read.Status);
                    return null;
                }
                IBuffer buf = read.Value;
                if (buf == null || buf.Length < 1)
                {
                    note = "its battery service returned no value";
                    return null;
                }
                int b;
                // Only the first byte is read; any further bytes in the buffer are ignored.
                using (DataReader dr = DataReader.FromBuffer(buf))
                {
                    b = dr.ReadByte();
                }
                // A byte is 0 to 255, so this limits results to 0–100: 100 is returned, while 101
                // or more is rejected as invalid.
                if (b > 100)
                {
                    note = "its battery service returned an invalid value";
                    return null;
                }
                return b;
            }
        }

        private static GattCharacteristic LevelCharacteristic(
            GattDeviceService svc, int timeoutMs, out string note)
        {
            note = null;
            // Asks for the standard Battery Level characteristic inside the already-opened Battery
            // service.
            GattCharacteristicsResult chars = Wait<GattCharacteristicsResult>(
                svc.GetCharacteristicsForUuidAsync(
                    GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Cached), timeoutMs);
            // When several characteristics match, the first one listed is used.
            if (chars != null && chars.Status == GattCommunicationStatus.Success
                && chars.Characteristics.Count > 0)
            {
                return chars.Characteristics[0];
            }
            // A successful lookup that finds no characteristic, or a null result, is reported as a
            // service with no battery level.
            if (chars != null && chars.Status != GattCommunicationStatus.Success)
            {
                note = StatusText(chars.Status);
            }
            else
            {
                note = "its battery service has no battery level";
            }
            return null;
        }

        private static string StatusText(GattCommunicationStatus s)
        {
            switch (s)
            {
                case GattCommunicationStatus.Unreachable:
                    return "it is out of range or asleep";
                case GattCommunicationStatus.ProtocolError:
                    return "it refused the battery read";
                case GattCommunicationStatus.AccessDenied:
                    return "Windows didn't allow reading its battery service";
                default:
                    return "the battery read failed";
            }
        }

        /// <summary>
        /// Block on a WinRT operation with a deadline; cancels it and throws
        /// TimeoutException when the deadline passes.
        /// </summary>
        private static T Wait<T>(IAsyncOperation<T> op, int timeoutMs)
        {
            // The event is disposed when the method returns, so a completion that arrives after a
            // timeout hits the ObjectDisposedException handler below.
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                op.Completed = delegate(IAsyncOperation<T> info, AsyncStatus status)
                {
                    try
                    {
                        done.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The waiter gave up (timeout) and disposed the event before this
                        // callback ran: late completion, nothing to set now.
                    }
                };
                // WaitOne returns false when the deadline passes; a timeoutMs of -1 waits with no
                // limit.
                if (!done.WaitOne(timeoutMs))
                {
                    try
                    {
                        // Cancelling stops the abandoned WinRT call from continuing after this
                        // method has already given up on it.
                        op.Cancel();
                    }
                    catch (InvalidOperationException)
                    {
                        // The operation completed between the wait and the cancel; ignore.
                    }
                    catch (COMException)
                    {
                        // Already finished; nothing to cancel.
                    }
                    throw new TimeoutException("Windows didn't answer in time.");
                }
                // Once signalled, the status decides: results on Completed, the operation's own
                // error on Error, and OperationCanceledException for anything else. Each exception
                // goes up to the public wrapper's handlers.
                switch (op.Status)
                {
                    case AsyncStatus.Completed:
                        return op.GetResults();
                    case AsyncStatus.Error:
                        throw op.ErrorCode ?? new InvalidOperationException("The Bluetooth call failed.");
                    default:
                        throw new OperationCanceledException("The Bluetooth call was canceled.");
                }
            }
        }

        /// <summary>
        /// Holds "operation/exception type" keys so each combination is logged once per session; it
        /// is locked because reads may run on several threads.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        private static void Fail(Exception ex, string what)
        {
            // Unwraps nested AggregateExceptions to the innermost first inner exception, so the
            // checks below see the real cause.
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // A FileNotFoundException counts as a load failure only when it names a file.
            FileNotFoundException fnf = ex as FileNotFoundException;
            // A type or assembly that can't be loaded on the first WinRT call, or
            // 0x80040154 REGDB_E_CLASSNOTREG: Windows is too old for it.
            bool loadFailure = (fnf != null && !string.IsNullOrEmpty(fnf.FileName)) || ex is FileLoadException || ex is BadImageFormatException
                           || ex is MissingMethodException || ex is EntryPointNotFoundException || ex is PlatformNotSupportedException;
            bool incompatible = (ex is TypeLoadException) || loadFailure
                || (ex is COMException && ((COMException)ex).ErrorCode == unchecked((int)0x80040154));
            // An incompatible platform disables every public entry for the session; any other
            // error only updates Note, with the message cut by Fmt.Short to 100.
            if (incompatible)
            {
                disabled = true;
                Note = "Bluetooth LE reading isn't available on this Windows version";
            }
            else
            {
                Note = "Windows Bluetooth: " + Fmt.Short(ex.Message, 100);
            }
            // Note is already updated at this point, so a repeated error still refreshes the UI
            // text even when its log entry is suppressed.
            string key = what + "/" + ex.GetType().Name;
            lock (logged)
            {
                if (!logged.Add(key))
                {
                    return;
                }
            }
            // The cause is wrapped in a new exception that carries the operation name, the
            // exception type and a message shortened to 200.
            KitProgram.LogError(new InvalidOperationException(
                "WinRT " + what + ": " + ex.GetType().Name + " " + Fmt.Short(ex.Message, 200)));
        }
    }
}
