// Stand-in for the Windows Runtime Bluetooth LE advertisement API
// (Windows.Devices.Bluetooth.Advertisement): a watcher over the simulated radio's devices.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEManufacturerData
    {
        public BluetoothLEManufacturerData(ushort companyId, IBuffer data)
        {
            CompanyId = companyId;
            Data = data;
        }
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(SimulatedDevice d)
        {
            BluetoothAddress = d.Address;
            BluetoothAddressType = d.AddressType;
            RawSignalStrengthInDBm = d.Rssi;
            Advertisement = new BluetoothLEAdvertisement { LocalName = d.Name };
            foreach (Guid uuid in d.ServiceUuids) Advertisement.ServiceUuids.Add(uuid);
            foreach (BluetoothLEManufacturerData m in d.ManufacturerData) Advertisement.ManufacturerData.Add(m);
        }
        public ulong BluetoothAddress { get; }
        public BluetoothAddressType BluetoothAddressType { get; }
        public short RawSignalStrengthInDBm { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) { Error = error; }
        public BluetoothError Error { get; }
    }

    /// <summary>While started, every device in range advertises every 100 ms.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource _running;

        /// <summary>
        /// ScanningMode is stored but changes nothing here; on Windows, Active mode also sends scan
        /// requests so that devices' scan responses are received.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            var running = new CancellationTokenSource();
            _running = running;
            Task.Run(async () =>
            {
                if (!SimulatedRadio.Available)
                {
                    Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable));
                    return;
                }
                while (!running.IsCancellationRequested)
                {
                    foreach (SimulatedDevice d in SimulatedRadio.Devices())
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(d));
                    try { await Task.Delay(100, running.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
            });
        }

        public void Stop()
        {
            CancellationTokenSource running = _running;
            if (running == null || running.IsCancellationRequested) return;
            running.Cancel();
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
        }
    }
}
