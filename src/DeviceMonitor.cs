using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.BtBattery
{
    // The engine. No UI and no persistence in here; the output is standard battery readings.
    internal sealed class DeviceMonitor
    {
        private const int GattUncachedMinutes = 5;

        /// <summary>
        /// Read and Describe both take this lock, so the cached containers, endpoint map and GATT
        /// state are never seen half-updated.
        /// </summary>
        private readonly object gate = new object();
        private readonly IPnp pnp;
        private readonly Func<string, string> keyFor;
        private Dictionary<Guid, AepInfo> aep;
        private readonly Dictionary<string, GattState> gatt = new Dictionary<string, GattState>(
            StringComparer.OrdinalIgnoreCase);

        // The scan result is cached: the walk is the expensive part.
        private List<PnpContainer> containers = new List<PnpContainer>();
        /// <summary>
        /// MinValue makes the first Read always re-discover, whatever full says.
        /// </summary>
        private DateTime lastDiscover = DateTime.MinValue;
        private DateTime lastAep = DateTime.MinValue;
        private bool adapter;
        private int scanned;

        public DeviceMonitor(Func<string, string> keyFor) : this(keyFor, RealPnp.Instance) { }

        public DeviceMonitor(Func<string, string> keyFor, IPnp source)
        {
            this.keyFor = keyFor;
            pnp = source;
            WinRtUsable = () => WinRtBt.Usable;
            AepQuery = ms => WinRtBt.PairedEndpoints(ms);
            GattRead = WinRtBt.ReadBatteryLevel;
        }

        // Turns off every WinRT query: the endpoint map and the GATT reads. The PnP scan
        // alone is then all there is.
        public bool NoWinRt { get; set; }

        // Injection points, so the read/enrich path can be driven with fakes instead
        // of a headphone and a Bluetooth radio.
        public Func<bool> WinRtUsable { get; set; }
        public Func<int, Dictionary<Guid, AepInfo>> AepQuery { get; set; }
        public GattReadFn GattRead { get; set; }

        // Never throws. A failure comes back as a result with .Error set.
        public ScanResult Read(bool full)
        {
            lock (gate)
            {
                var watch = Stopwatch.StartNew();
                var now = DateTime.Now;
                var result = new ScanResult { Time = now };
                try
                {
                    // Full re-discovery is a walk over every device node; everything else on a poll
                    // is a property read per cached device. Re-discover on an explicit full read
                    // and then every ten minutes.
                    if (full || (now - lastDiscover).TotalMinutes >= 10)
                    {
                        containers = PnpScanner.Discover(pnp, out adapter, out scanned);
                        lastDiscover = now;
                        result.Discovered = true;

                        // GATT state is kept per path; paths no longer present are dropped.
                        var liveGatt = new HashSet<string>(
                            containers.SelectMany(c => c.GattPaths),
                            StringComparer.OrdinalIgnoreCase);
                        // Iterates a copy of the keys: removing from the dictionary while
                        // enumerating it directly would throw.
                        foreach (var stale in new List<string>(gatt.Keys))
                            if (!liveGatt.Contains(stale)) gatt.Remove(stale);
                    }
                    // Any cached paired device also counts as an adapter, even when the scan saw
                    // no adapter node.
                    result.AdapterFound = adapter || containers.Count > 0;
                    result.NodesScanned = scanned;

                    // The cached node list is re-read each time.
                    var read = containers.Select(
                        c => new KeyValuePair<PnpContainer, BtDevice>(c, PnpScanner.Read(pnp, c)))
                        .ToList();

                    // WinRT is not asked when it is off, unusable or there is nothing paired.
                    bool useWinRt = !NoWinRt && WinRtUsable() && containers.Count > 0;
                    bool needOther = read.Any(r => !r.Value.Connected.HasValue)
                                  || read.Any(r => r.Value.Kind == DeviceKind.Other);
                    if (useWinRt)
                    {
                        // The endpoint map is asked for after a discovery, when there is none yet,
                        // or at most every 55 seconds while some device still needs it.
                        if (result.Discovered || aep == null || (needOther && (now - lastAep).TotalSeconds >= 55))
                        {
                            // A null map keeps the previous one, but lastAep still advances. A
                            // failing query is then not retried for 55 seconds unless a discovery
                            // runs or no map exists yet.
                            var map = AepQuery(6000);
                            if (map != null) aep = map;
                            lastAep = now;
                        }
                    }

                    foreach (var pair in read)
                    {
                        var c = pair.Key;
                        var d = pair.Value;
                        AepInfo info = null;
                        if (aep != null) aep.TryGetValue(c.Container, out info);
                        // The endpoint state only fills an unknown connection, or upgrades a
                        // present device to connected. It never marks as disconnected a device the
                        // property read called connected.
                        if (info != null && info.Connected.HasValue
                            && (!d.Connected.HasValue || (d.Present && info.Connected.Value)))
                            d.Connected = info.Connected;

                        // Worked out after the merge above, so the kind can use the endpoint info.
                        d.Kind = PnpScanner.KindOf(c, info);
                        d.Key = keyFor(c.StableId);

                        // A direct GATT read when the property read came back empty, or when the
                        // device has more than one battery path.
                        if (useWinRt && c.GattPaths.Count > 0
                            && (!d.Level.HasValue || c.GattPaths.Count > 1))
                            ReadGatt(c, d, now);

                        result.Devices.Add(d);
                    }
                    // Checked again rather than reusing useWinRt, which is also false when nothing
                    // is paired.
                    result.WinRtOk = WinRtUsable() && !NoWinRt;
                    result.WinRtNote = NoWinRt ? "turned off" : WinRtBt.Note;
                }
                catch (Exception ex)
                {
                    // Devices already added stay in the result beside the error, and the elapsed
                    // time is still recorded below.
                    KitProgram.LogError(ex);
                    result.Error = ex.GetType().Name + ": " + Fmt.Short(ex.Message, 160);
                }
                result.Milliseconds = watch.Elapsed.TotalMilliseconds;
                return result;
            }
        }

        // Reads every GATT battery path on a device (one per ear on a true-wireless pair) and
        // fills .Level/.Parts/.Source. An uncached read goes back to the device over the air;
        // when it is not due or fails, a cached read is used instead.
        private void ReadGatt(PnpContainer c, BtDevice d, DateTime now)
        {
            var readings = new List<int>();
            bool anyLive = false;
            string note = null;
            foreach (string path in c.GattPaths)
            {
                GattState state;
                if (!gatt.TryGetValue(path, out state))
                {
                    state = new GattState();
                    gatt[path] = state;
                }

                // Connected devices get an uncached read every five minutes, others every
                // fifteen, and only while present.
                int? level = null;
                // An unknown connection state still qualifies. A device known to be disconnected,
                // or not present, only gets the cached read below.
                if ((now - state.LastUncached).TotalMinutes
                        >= (d.IsConnected ? GattUncachedMinutes : 15)
                    && (d.Connected.GetValueOrDefault() || !d.Connected.HasValue)
                     && d.Present)
                {
                    // Stamped before the read, so a failed or timed-out uncached read is not
                    // retried until the interval passes again.
                    state.LastUncached = now;
                    string unc;
                    level = GattRead(path, true, 8000, out unc);
                    if (level.HasValue) { anyLive = true; state.LastLive = now; } else note = unc;
                }

                if (!level.HasValue)
                {
                    string err;
                    level = GattRead(path, false, 4000, out err);
                    // Only the first failure message is kept, so an uncached failure outranks the
                    // cached one.
                    if (!level.HasValue && note == null) note = err;
                    // A cached value on a connected device that equals the last one read shortly
                    // after a successful uncached read counts as live.
                    if (level.HasValue && d.IsConnected
                        && state.LastValue.HasValue && state.LastValue.Value == level.Value
                        && (now - state.LastLive).TotalMinutes < 6)
                        anyLive = true;
                }
                if (level.HasValue) { state.LastValue = level; readings.Add(level.Value); }
                state.Note = note;
            }

            // A note is reported only when no path produced a value.
            d.GattNote = readings.Count == 0 ? note : null;
            if (readings.Count == 0) return;
            // A level from the property read wins, and GATT only fills a gap. With two ears at 80
            // and 35 the level is 35.
            if (!d.Level.HasValue)
            {
                d.Level = readings.Min();
                d.Source = anyLive ? LevelSource.Gatt : LevelSource.GattCached;
            }
            // Every reading goes into Parts whenever there are two or more, even when the level
            // came from the property read.
            if (readings.Count > 1) d.Parts.AddRange(readings);
        }

        // Plain-text model dump for "copy details" so a user can paste what the machine
        // actually has into a bug report.
        public string Describe()
        {
            lock (gate)
            {
                var lines = new List<string>();
                lines.Add("adapter (BTH\\MS_* present): " + adapter);
                lines.Add("bluetooth-related device nodes scanned: " + scanned);
                lines.Add("paired devices (containers with a BTHENUM\\DEV_ or BTHLE\\DEV_ node): "
                    + containers.Count);
                int i = 0;
                foreach (var c in containers)
                {
                    i++;
                    lines.Add("  device " + i + ": "
                        + (c.IsClassic ? "Classic " : string.Empty)
                        + (c.IsLe ? "LE " : string.Empty)
                        + "nodes=" + c.Nodes.Count + " handsFree=" + c.HandsFreeNodes.Count
                        + " gattBattery=" + c.GattBatteryNodes.Count
                        + " gattPaths=" + c.GattPaths.Count
                        + " cod=" + (c.ClassOfDevice.HasValue
                            ? "0x" + c.ClassOfDevice.Value.ToString("X6") : "-")
                        + " classes=" + string.Join("/", c.Classes.OrderBy(x => x).ToArray()));
                }
                lines.Add("winrt: " + (NoWinRt ? "off" : (WinRtBt.Usable ? "usable" : "unavailable"))
                    + (WinRtBt.Note != null ? " (" + WinRtBt.Note + ")" : string.Empty)
                    + ", paired endpoints from WinRT: " + (aep == null ? "-" : aep.Count.ToString()));
                // CRLF so the pasted text keeps its line breaks in Windows editors.
                return string.Join("\r\n", lines.ToArray());
            }
        }
    }
}
