using System;
using System.Collections.Generic;

namespace LanmeLio.BtBattery
{
    // What one DeviceMonitor.Read saw.
    internal sealed class ScanResult
    {
        public ScanResult() { Devices = new List<BtDevice>(); }
        public DateTime Time { get; set; }
        public List<BtDevice> Devices { get; private set; }
        public bool AdapterFound { get; set; }
        /// <summary>
        /// True when this read walked the device tree rather than re-reading the cached devices.
        /// </summary>
        public bool Discovered { get; set; }
        public int NodesScanned { get; set; }
        public bool WinRtOk { get; set; }
        public string WinRtNote { get; set; }
        /// <summary>
        /// Null when the read went through.
        /// </summary>
        public string Error { get; set; }
        public double Milliseconds { get; set; }
    }
}
