using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class BluetoothTests : IDisposable
    {
        /// <summary>
        /// Watch writes this into the advertisement; the scan is expected to report it back, and
        /// BleClient is given it to pick the device.
        /// </summary>
        private const uint WatchId = 0x1234ABCD;

        public BluetoothTests() { SimulatedRadio.Reset(); }

        public void Dispose() { SimulatedRadio.Reset(); }

        private static SimulatedDevice Watch(GattCharacteristic auth)
        {
            // Six bytes: the two letters, then the four bytes of WatchId in BitConverter's machine
            // byte order, which the next line copies in.
            byte[] payload = { (byte)'W', (byte)'V', 0, 0, 0, 0 };
            BitConverter.GetBytes(WatchId).CopyTo(payload, 2);
            var watch = new SimulatedDevice { Address = 0xA1B2C3D4E5F6, Name = "Galaxy Watch", Rssi = -80 };
            watch.ManufacturerData.Add(new BluetoothLEManufacturerData(0xFFFF, CryptographicBuffer.CreateFromByteArray(payload)));
            watch.Services.Add(new GattDeviceService(WvProtocol.VitalsService, auth));
            watch.Services.Add(new GattDeviceService(WvProtocol.HeartRateService,
                new GattCharacteristic(WvProtocol.HeartRateMeasurement, GattCharacteristicProperties.Notify)));
            return watch;
        }

        [Fact]
        public async Task AScanListsTheApexWatchFirst()
        {
            SimulatedRadio.Available = true;
            var strap = new SimulatedDevice { Address = 0x112233445566, Name = "HRM strap", Rssi = -40 };
            strap.ServiceUuids.Add(WvProtocol.HeartRateService);
            SimulatedRadio.Add(strap);
            // Signal strengths are speaker -30, strap -40 and watch -80. The watch is the weakest
            // yet must come first. The speaker has neither the heart-rate service nor watch data,
            // so it must be left out, which gives the count of 2.
            SimulatedRadio.Add(new SimulatedDevice { Address = 0x99, Name = "Speaker", Rssi = -30 });
            SimulatedRadio.Add(Watch(new GattCharacteristic(WvProtocol.VitalsAuth, GattCharacteristicProperties.Read)));

            List<BleDeviceInfo> found = await BleScanner.ScanAsync(TimeSpan.FromSeconds(1), CancellationToken.None);

            Assert.Equal(2, found.Count);
            Assert.Equal(WatchId, found[0].WatchId);
            Assert.Equal("Galaxy Watch", found[0].Name);
            Assert.Equal("A1:B2:C3:D4:E5:F6", found[0].AddressText);
            Assert.True(found[1].HasHeartRate);
            Assert.False(found[1].IsApexWatch);
        }

        [Fact]
        public async Task AScanWithoutRadioFails()
        {
            // The constructor's Reset left the radio unavailable, so the scan is expected to fail
            // with the localized radio message.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => BleScanner.ScanAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None));
            Assert.Equal(Loc.T("err_bt_radio"), ex.Message);
        }

        [Fact]
        public void AWatchWithAWrongSignatureIsRejectedAndReleased()
        {
            SimulatedRadio.Available = true;
            // Readable and writable, with a fixed 64-byte read answer that the client must refuse
            // as a signature.
            var auth = new GattCharacteristic(WvProtocol.VitalsAuth, GattCharacteristicProperties.Read | GattCharacteristicProperties.Write)
            {
                ReadAnswer = () => new byte[64],
            };
            SimulatedDevice watch = Watch(auth);
            SimulatedRadio.Add(watch);
            var state = new VitalsState();
            var client = new BleClient(state, WatchId, 0, "Galaxy Watch");
            try
            {
                client.Start();
                // Waits until two BluetoothLEDevice objects opened on the watch have been
                // disposed, one per attempt. It gives up after 20 s, so a client that hangs fails
                // the asserts instead of stalling the run.
                var clock = Stopwatch.StartNew();
                // The client tries a refused watch again (3 s later) with a new nonce.
                while (watch.Disposals < 2 && clock.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(50);

                Assert.Contains(Loc.T("st_auth_rejected"), state.Current.StatusText);
                Assert.False(state.Current.Connected);
                Assert.Equal(2, auth.Written.Count);
                Assert.Equal(16, auth.Written[1].Length);
                Assert.NotEqual(auth.Written[0], auth.Written[1]);
                // Each services request hands out new service objects, so both attempts must have
                // disposed the object they were given.
                Assert.Equal(2, watch.Services[0].Releases);
            }
            finally { client.Dispose(); }
        }

        [Fact]
        public void AClientWithoutADeviceSaysSo()
        {
            var state = new VitalsState();
            // Address 0 and an empty name mean no device was chosen. The status is checked right
            // after Start with no wait, so Start must set it before returning.
            using (var client = new BleClient(state, 0, 0, ""))
            {
                client.Start();
                Assert.Equal(Loc.T("st_ble_no_device"), state.Current.StatusText);
            }
        }
    }
}
