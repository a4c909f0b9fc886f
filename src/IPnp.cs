using System;

namespace LanmeLio.BtBattery
{
    /// <summary>
    /// Inventory source behind one PNP boundary.
    /// </summary>
    internal interface IPnp
    {
        string[] AllDeviceIds();
        /// <summary>
        /// Maps a device id to the instance number that the Get methods take.
        /// </summary>
        int Locate(string deviceId);
        string GetString(int devInst, CfgMgr.DEVPROPKEY key);
        Guid? GetGuid(int devInst, CfgMgr.DEVPROPKEY key);
        bool? GetBool(int devInst, CfgMgr.DEVPROPKEY key);
        long? GetNumber(int devInst, CfgMgr.DEVPROPKEY key);
        DateTime? GetFileTime(int devInst, CfgMgr.DEVPROPKEY key);
        string[] InterfacesOf(Guid interfaceClass, string deviceId);
    }

    /// <summary>Reads a battery level from a GATT battery service.</summary>
    internal delegate int? GattReadFn(string servicePath, bool uncached, int timeoutMs, out string note);
}
