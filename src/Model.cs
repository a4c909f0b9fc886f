/*
 * Plain data holders for one scanned Bluetooth device and the PC's own battery. BtDevice also
 * works out whether its level is current and can copy itself.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.BtBattery {
    internal sealed class BtDevice {
        public BtDevice() { Parts = new List<int>(); }
        public string Key { get; set; }
        public string Name { get; set; }
        public DeviceKind Kind { get; set; }
        public bool IsLe { get; set; }
        public bool IsClassic { get; set; }
        public int? Level { get; set; }
        public LevelSource Source { get; set; }
        public List<int> Parts { get; private set; }
        public bool? Connected { get; set; }
        public DateTime? LastConnected { get; set; }
        public bool Present { get; set; }
        public bool HasGattBattery { get; set; }
        public bool HasHandsFree { get; set; }
        public string GattNote { get; set; }
        public bool IsConnected { get { return Connected == true; } }
        // A connected device gives a live level; a disconnected one only a last known level.
        public bool LevelIsLive { get { return Level.HasValue && (IsConnected || (!Connected.HasValue && Source == LevelSource.Gatt) || (Source == LevelSource.Demo && Connected != false)); } }
        /// <summary>
        /// MemberwiseClone is shallow, so Parts gets a new list and changing the copy's parts
        /// leaves the original untouched.
        /// </summary>
        public BtDevice Clone() { var c = (BtDevice)MemberwiseClone(); c.Parts = new List<int>(Parts); return c; }
    }

    // The battery of the laptop itself
    internal sealed class LaptopBattery {
        public bool Read { get; set; }
        public int? Percent { get; set; }
        public bool OnAc { get; set; }
        public bool Charging { get; set; }
        /// <summary>
        /// Depends only on Percent having a value, not on Read.
        /// </summary>
        public bool HasBattery { get { return Percent.HasValue; } }
    }
}
