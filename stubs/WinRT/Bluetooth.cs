// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth and its
// GenericAttributeProfile): it stands in for the PC's radio and the devices in range. With nothing
// set up it is a PC without a Bluetooth radio; a test places simulated devices in SimulatedRadio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError,
        DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported,
    }

    public enum BluetoothAddressType { Public, Random, Unspecified }

    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    /// <summary>The simulated radio: whether the PC has one, and the devices in range.</summary>
    public static class SimulatedRadio
    {
        private static readonly object Sync = new object();
        private static readonly List<SimulatedDevice> InRange = new List<SimulatedDevice>();

        public static bool Available { get; set; }

        public static void Add(SimulatedDevice device) { lock (Sync) InRange.Add(device); }

        /// <summary>Back to a PC without a radio and with no devices.</summary>
        public static void Reset()
        {
            lock (Sync) InRange.Clear();
            Available = false;
        }

        internal static List<SimulatedDevice> Devices() { lock (Sync) return InRange.ToList(); }
    }

    /// <summary>A device in range: what it advertises and the GATT services it offers.</summary>
    public sealed class SimulatedDevice
    {
        public ulong Address { get; set; }
        public BluetoothAddressType AddressType { get; set; }
        public string Name { get; set; } = "";
        public short Rssi { get; set; } = -60;
        public List<Guid> ServiceUuids { get; } = new List<Guid>();
        public List<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
        public List<GattDeviceService> Services { get; } = new List<GattDeviceService>();
        public BluetoothConnectionStatus ConnectionStatus { get; set; } = BluetoothConnectionStatus.Connected;
        /// <summary>How many times a BluetoothLEDevice opened on it was disposed.</summary>
        public int Disposals { get; internal set; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothLEDevice(SimulatedDevice device) { _device = device; }

        public string Name => _device.Name;
        public BluetoothConnectionStatus ConnectionStatus => _device.ConnectionStatus;

        /// <summary>The device at that address, or null when none is in range (or there is no radio).</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address, BluetoothAddressType type)
        {
            // The address type argument is ignored, and devices are matched on the address alone;
            // on Windows the type tells a public address from a random one.
            SimulatedDevice found = SimulatedRadio.Available
                ? SimulatedRadio.Devices().FirstOrDefault(d => d.Address == address) : null;
            return Task.FromResult(found == null ? null : new BluetoothLEDevice(found));
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid, BluetoothCacheMode mode)
        {
            // The cache mode is ignored: a disconnected device gives Unreachable even for Cached,
            // which on Windows can be answered from the system's cache of the device's services.
            if (_device.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
            // As on Windows, each request gets new service objects, which share the placed characteristics.
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success,
                _device.Services.Where(s => s.Uuid == uuid).Select(s => s.Open()).ToList()));
        }

        public void Dispose() { lock (_device) _device.Disposals++; }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly List<GattCharacteristic> _characteristics;
        private readonly GattDeviceService _placed;

        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            _characteristics = characteristics.ToList();
        }

        private GattDeviceService(GattDeviceService placed) : this(placed.Uuid, placed._characteristics.ToArray())
        {
            _placed = placed;
        }

        public Guid Uuid { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>How many of the service objects handed out for this placed service were disposed.</summary>
        public int Releases { get; private set; }

        internal GattDeviceService Open() { return new GattDeviceService(this); }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid uuid, BluetoothCacheMode mode)
        {
            // A disposed service object answers AccessDenied here, while on Windows calls on a
            // closed service object throw ObjectDisposedException.
            return Task.FromResult(new GattCharacteristicsResult(
                IsDisposed ? GattCommunicationStatus.AccessDenied : GattCommunicationStatus.Success,
                _characteristics.Where(c => c.Uuid == uuid).ToList()));
        }

        public void Dispose()
        {
            IsDisposed = true;
            if (_placed != null) lock (_placed) _placed.Releases++;
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly List<byte[]> _written = new List<byte[]>();

        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        /// <summary>What a read answers (set by a test); null makes the read fail.</summary>
        public Func<byte[]> ReadAnswer { get; set; }

        /// <summary>The values written to it, in order.</summary>
        public List<byte[]> Written { get { lock (_written) return _written.ToList(); } }

        public GattClientCharacteristicConfigurationDescriptorValue Subscription { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>The device sends a notification.</summary>
        public void Notify(byte[] value)
        {
            // ValueChanged fires whatever Subscription holds; a real device sends notifications
            // only after Notify or Indicate has been written to its configuration descriptor.
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(CryptographicBuffer.CreateFromByteArray(value)));
        }

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode mode)
        {
            // The cache mode is ignored, so even a Cached read calls ReadAnswer again; on Windows
            // a Cached read can return the last value read without asking the device.
            byte[] value = ReadAnswer?.Invoke();
            return Task.FromResult(value == null
                ? new GattReadResult(GattCommunicationStatus.ProtocolError, null)
                : new GattReadResult(GattCommunicationStatus.Success, CryptographicBuffer.CreateFromByteArray(value)));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            CryptographicBuffer.CopyToByteArray(value, out byte[] bytes);
            lock (_written) _written.Add(bytes);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value)
        {
            Subscription = value;
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; Timestamp = DateTimeOffset.Now; }
        public IBuffer CharacteristicValue { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }
        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }
}
