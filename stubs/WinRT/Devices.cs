// A plain stand-in for Windows' WinRT API (Windows.Devices.Enumeration and Windows.Devices.Bluetooth)
// on a machine without Windows, answering as a PC with no Bluetooth radio: every query completes at
// once with no devices, and no GATT service can be opened. Only what the program calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(IReadOnlyDictionary<string, object> properties) { Properties = properties; }

        public IReadOnlyDictionary<string, object> Properties { get; private set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return new Done<DeviceInformationCollection>(new DeviceInformationCollection(new DeviceInformation[0]));
        }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(
            string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The additional properties and kind are ignored in this stub, unlike WinRT, which
            // uses them to choose what is enumerated and which properties each result carries.
            return FindAllAsync(aqsFilter);
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly IReadOnlyList<DeviceInformation> items;

        internal DeviceInformationCollection(IReadOnlyList<DeviceInformation> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public DeviceInformation this[int index] { get { return items[index]; } }
        public IEnumerator<DeviceInformation> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    /// <summary>16-bit assigned numbers on the Bluetooth base UUID.</summary>
    public static class GattServiceUuids
    {
        public static Guid Battery { get { return new Guid("0000180f-0000-1000-8000-00805f9b34fb"); } }
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get { return new Guid("00002a19-0000-1000-8000-00805f9b34fb"); } }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly IReadOnlyList<GattCharacteristic> characteristics;

        internal GattDeviceService(IReadOnlyList<GattCharacteristic> characteristics) { this.characteristics = characteristics; }

        /// <summary>The AQS for enabled GATT service interfaces with this service UUID.</summary>
        public static string GetDeviceSelectorFromUuid(Guid serviceUuid)
        {
            return "System.Devices.InterfaceClassGuid:=\"{6e3bb679-4372-40c8-9eaa-4509df260cd8}\" AND " +
                   "System.DeviceInterface.Bluetooth.ServiceGuid:=\"{" + serviceUuid + "}\" AND " +
                   "System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
        }

        /// <summary>With no radio there is no service to open.</summary>
        public static IAsyncOperation<GattDeviceService> FromIdAsync(string deviceId)
        {
            return new Done<GattDeviceService>(null);
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(
            Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            return new Done<GattCharacteristicsResult>(new GattCharacteristicsResult(
                GattCommunicationStatus.Success, characteristics.Where(c => c.Uuid == characteristicUuid).ToList()));
        }

        /// <summary>
        /// Releases nothing in this stub, unlike WinRT, whose Dispose closes the service.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class GattCharacteristic
    {
        internal readonly Guid Uuid;
        private readonly byte[] value;

        internal GattCharacteristic(Guid uuid, byte[] value)
        {
            Uuid = uuid;
            this.value = value;
        }

        /// <summary>
        /// The cache mode is ignored and the read always reports Success with the stored bytes,
        /// unlike WinRT, where a read can come back Unreachable or with another failure status.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return new Done<GattReadResult>(new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(value)));
        }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; private set; }
        public IBuffer Value { get; private set; }
    }
}
