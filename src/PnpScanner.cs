using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.BtBattery
{
    // Finds the paired Bluetooth devices in the device tree, one per container id, and reads
    // their properties. Everything goes through IPnp.
    internal static class PnpScanner
    {
        private static readonly Guid BatteryService = new Guid("0000180F-0000-1000-8000-00805F9B34FB");
        private const string HandsFree = @"BTHENUM\{0000111E-0000-1000-8000-00805F9B34FB}";
        private const string GattBattery = @"BTHLEDEVICE\{0000180F-0000-1000-8000-00805F9B34FB}";
        private static readonly string[] Bluetooth = { @"BTHENUM\", @"BTHLE\", @"BTHLEDEVICE\", @"BTHHFENUM\", @"BTH\" };

        // Walks every device node, present or not: a paired device whose radio is off is a
        // non-present node that still carries its last level.
        public static List<PnpContainer> Discover(IPnp pnp, out bool adapter, out int scanned)
        {
            adapter = false;
            int bluetooth = 0;
            var order = new List<Guid>();
            var nodes = new Dictionary<Guid, List<KeyValuePair<string, int>>>();
            var paired = new HashSet<Guid>();
            foreach (string id in pnp.AllDeviceIds())
            {
                int h = pnp.Locate(id);
                if (h == 0) continue;
                if (Bluetooth.Any(p => Starts(id, p)))
                {
                    bluetooth++;
                    if (Starts(id, @"BTH\MS_") && pnp.GetBool(h, CfgMgr.IsPresent) == true) adapter = true;
                }
                Guid? container = pnp.GetGuid(h, CfgMgr.ContainerId);
                if (!container.HasValue) continue;
                List<KeyValuePair<string, int>> list;
                if (!nodes.TryGetValue(container.Value, out list))
                {
                    nodes[container.Value] = list = new List<KeyValuePair<string, int>>();
                    order.Add(container.Value);
                }
                list.Add(new KeyValuePair<string, int>(id, h));
                if (IsDeviceNode(id)) paired.Add(container.Value);
            }

            // Only containers with a Classic or LE device node are devices; their other nodes
            // (services, HID, audio endpoints) count as Bluetooth-related too.
            var result = new List<PnpContainer>();
            int joined = 0;
            foreach (Guid g in order.Where(paired.Contains))
            {
                var c = new PnpContainer(g);
                foreach (var node in nodes[g])
                {
                    string id = node.Key;
                    c.Nodes.Add(id);
                    if (!Bluetooth.Any(p => Starts(id, p))) joined++;
                    if (IsDeviceNode(id))
                    {
                        c.DeviceNodes.Add(id);
                        if (c.Name == null) c.Name = pnp.GetString(node.Value, CfgMgr.FriendlyName);
                        long? cod = pnp.GetNumber(node.Value, CfgMgr.ClassOfDevice);
                        if (!c.ClassOfDevice.HasValue && cod.HasValue) c.ClassOfDevice = (int)cod.Value;
                        continue;
                    }
                    string cls = pnp.GetString(node.Value, CfgMgr.Class);
                    if (!string.IsNullOrEmpty(cls)) c.Classes.Add(cls);
                    if (Starts(id, HandsFree)) c.HandsFreeNodes.Add(id);
                    if (Starts(id, GattBattery))
                    {
                        c.GattBatteryNodes.Add(id);
                        c.GattPaths.AddRange(pnp.InterfacesOf(BatteryService, id));
                    }
                }
                result.Add(c);
            }
            scanned = bluetooth + joined;
            return result;
        }

        // Re-reads the properties on every call, so a poll sees a changed level or connection.
        public static BtDevice Read(IPnp pnp, PnpContainer c)
        {
            var d = new BtDevice
            {
                IsClassic = c.IsClassic,
                IsLe = c.IsLe,
                HasHandsFree = c.HandsFreeNodes.Count > 0,
                HasGattBattery = c.GattBatteryNodes.Count > 0,
            };
            // A dual-mode device has a Classic and an LE node: connected when either is.
            foreach (string id in c.DeviceNodes)
            {
                int h = pnp.Locate(id);
                if (h == 0) continue;
                if (d.Name == null) d.Name = pnp.GetString(h, CfgMgr.FriendlyName);
                if (pnp.GetBool(h, CfgMgr.IsPresent) == true) d.Present = true;
                bool? connected = pnp.GetBool(h, CfgMgr.IsConnected);
                if (connected.HasValue) d.Connected = d.Connected == true || connected.Value;
                DateTime? last = pnp.GetFileTime(h, CfgMgr.LastConnectedTime);
                if (last.HasValue && (!d.LastConnected.HasValue || last.Value > d.LastConnected.Value)) d.LastConnected = last;
            }
            if (!d.Present) d.Connected = false;
            d.Name = d.Name ?? c.Name ?? "Bluetooth device";

            // The hands-free node carries the headset's level; LE devices carry it on the device node.
            foreach (string id in c.HandsFreeNodes.Concat(c.DeviceNodes))
            {
                int h = pnp.Locate(id);
                long? level = h == 0 ? null : pnp.GetNumber(h, CfgMgr.BluetoothBattery);
                if (level >= 0 && level <= 100)
                {
                    d.Level = (int)level.Value;
                    d.Source = LevelSource.Windows;
                    break;
                }
            }
            // The kind from PnP alone; DeviceMonitor works it out again once the endpoint info is in.
            d.Kind = KindOf(c, null);
            return d;
        }

        public static DeviceKind KindOf(PnpContainer c, AepInfo aep)
        {
            var kind = DeviceKind.Other;
            if (aep != null && aep.Appearance.HasValue) kind = Kinds.FromAppearance(aep.Appearance.Value);
            int? cod = c.ClassOfDevice;
            // The endpoint gives the major and minor class numbers; put them back in their bits.
            if (!cod.HasValue && aep != null && aep.CodMajor.HasValue)
                cod = (aep.CodMajor.Value << 8) | ((aep.CodMinor ?? 0) << 2);
            if (kind == DeviceKind.Other && cod.HasValue) kind = Kinds.FromClassOfDevice(cod.Value);
            if (kind == DeviceKind.Other)
            {
                // Many mice also have a keyboard collection (and some keyboards a mouse one), so
                // only one of the two decides.
                bool mouse = c.Classes.Contains("Mouse"), keyboard = c.Classes.Contains("Keyboard");
                if (mouse != keyboard) kind = mouse ? DeviceKind.Mouse : DeviceKind.Keyboard;
            }
            if (kind == DeviceKind.Other) kind = Kinds.FromName(c.Name);
            return Kinds.Refine(kind, c.Name);
        }

        private static bool IsDeviceNode(string id)
        {
            return Starts(id, @"BTHENUM\DEV_") || Starts(id, @"BTHLE\DEV_");
        }

        private static bool Starts(string id, string prefix)
        {
            return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    // One paired device: the device nodes that share its container id.
    internal sealed class PnpContainer
    {
        public PnpContainer(Guid container)
        {
            Container = container;
            Nodes = new List<string>();
            DeviceNodes = new List<string>();
            HandsFreeNodes = new List<string>();
            GattBatteryNodes = new List<string>();
            GattPaths = new List<string>();
            Classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Guid Container { get; private set; }
        /// <summary>
        /// The container id in "D" form; the device key is a salted hash of it.
        /// </summary>
        public string StableId { get { return Container.ToString("D"); } }
        /// <summary>
        /// The device node's name at discovery, for working out the kind.
        /// </summary>
        public string Name { get; set; }
        public List<string> Nodes { get; private set; }
        /// <summary>
        /// The BTHENUM\DEV_ and BTHLE\DEV_ nodes.
        /// </summary>
        public List<string> DeviceNodes { get; private set; }
        public List<string> HandsFreeNodes { get; private set; }
        public List<string> GattBatteryNodes { get; private set; }
        /// <summary>
        /// The Battery Service interfaces of the GATT battery nodes, one per battery.
        /// </summary>
        public List<string> GattPaths { get; private set; }
        public int? ClassOfDevice { get; set; }
        /// <summary>
        /// The setup classes of the other nodes (Mouse, Keyboard, HIDClass, MEDIA...).
        /// </summary>
        public HashSet<string> Classes { get; private set; }
        public bool IsClassic { get { return DeviceNodes.Any(id => id.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase)); } }
        public bool IsLe { get { return DeviceNodes.Any(id => id.StartsWith(@"BTHLE\", StringComparison.OrdinalIgnoreCase)); } }
    }

    // The GATT read state of one battery service path.
    internal sealed class GattState
    {
        /// <summary>
        /// MinValue until the first uncached read.
        /// </summary>
        public DateTime LastUncached { get; set; }
        /// <summary>
        /// MinValue until the first uncached read that returns a level.
        /// </summary>
        public DateTime LastLive { get; set; }
        public int? LastValue { get; set; }
        public string Note { get; set; }
    }
}
