/*
 * Scans Bluetooth LE advertisements through the Windows watcher and turns each one into a
 * BleDeviceInfo via Parse, keeping devices that advertise the heart-rate service or carry a "WV"
 * manufacturer record with a watch ID. ScanAsync gathers devices for a fixed time and returns them
 * merged and sorted, while WaitForDeviceAsync waits for the first advertisement that matches one
 * watch. Both start a watcher, stop it when they finish, and turn a watcher stop error into an
 * InvalidOperationException with text from DescribeError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Connections
{
    public sealed class BleDeviceInfo
    {
        public ulong Address { get; set; }
        public int AddressTypeRaw { get; set; }     // 0 public, 1 random
        public uint WatchId { get; set; }
        public short Rssi { get; set; }
        public bool HasHeartRate { get; set; }
        /// <summary>
        /// Any nonzero WatchId counts, so a device is an ApexWatch only once a matching
        /// manufacturer record has been parsed.
        /// </summary>
        public bool IsApexWatch { get { return WatchId != 0u; } }
        public string AddressText { get { return WvProtocol.FormatBleAddress(Address); } }

        public string DisplayName
        {
            get
            {
                // An empty or blank advertised name falls back to a localized label picked by
                // device kind.
                string name = string.IsNullOrWhiteSpace(Name) ? (IsApexWatch ? Loc.T("ble_apexwatch_watch") : Loc.T("ble_hr_sensor")) : Name;
                // The ID is shown as eight hex digits, so 0x1A2B appears as "ApexWatch ID
                // 00001A2B".
                string kind = IsApexWatch ? ("ApexWatch ID " + WatchId.ToString("X8")) : Loc.T("ble_generic_hr");
                return String.Format("{0}  —  {1}  —  {2} dBm", name, kind, Rssi);
            }
        }

        public override string ToString() { return DisplayName; }

        public string Name { get; set; } = "";
    }

    internal static class BleScanner
    {
        public static async Task<List<BleDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken token)
        {
            // Keyed by Bluetooth address, so repeated advertisements from one device update a
            // single entry.
            var found = new Dictionary<ulong, BleDeviceInfo>();
            // Names are kept apart from found because they can arrive in packets from a device
            // that has not yet qualified; they are merged in after the scan.
            var names = new Dictionary<ulong, string>();
            var sync = new object();
            Exception stopError = null;

            var watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += (s, e) =>
            {
                var d = Parse(e);
                lock (sync)
                {
                    if (!string.IsNullOrWhiteSpace(d.Name)) names[d.Address] = d.Name;
                    BleDeviceInfo existing;
                    if (found.TryGetValue(d.Address, out existing))
                    {
                        // RSSI keeps the latest reading, a watch ID survives packets that lack it,
                        // and the heart-rate flag stays set once seen.
                        existing.Rssi = d.Rssi;
                        if (d.WatchId != 0) existing.WatchId = d.WatchId;
                        existing.HasHeartRate = existing.HasHeartRate || d.HasHeartRate;
                    }
                    else if (d.HasHeartRate || d.IsApexWatch)
                    {
                        // Devices with neither heart rate nor a watch ID are not kept.
                        found[d.Address] = d;
                    }
                }
            };
            watcher.Stopped += (s, e) =>
            {
                if (e.Error != BluetoothError.Success)
                    stopError = new InvalidOperationException(DescribeError(e.Error));
            };

            watcher.Start();
            try
            {
                // When the token is cancelled, Task.Delay throws; the finally still stops the
                // watcher and the exception reaches the caller.
                await Task.Delay(duration, token).ConfigureAwait(false);
            }
            finally
            {
                try { watcher.Stop(); } catch { }
            }

            // A stop error recorded by the Stopped handler is thrown instead of returning a
            // partial list.
            if (stopError != null) throw stopError;

            lock (sync)
            {
                foreach (var d in found.Values)
                {
                    if (string.IsNullOrWhiteSpace(d.Name)) { string n; if (names.TryGetValue(d.Address, out n)) d.Name = n; }
                }
                // ApexWatch devices come first, then stronger signal, so -50 dBm sorts before -70
                // dBm.
                return found.Values
                            .OrderByDescending(d => d.IsApexWatch)
                            .ThenByDescending(d => d.Rssi)
                            .ToList();
            }
        }

        public static async Task<BleDeviceInfo> WaitForDeviceAsync(uint watchId, ulong address, CancellationToken token)
        {
            // Continuations run asynchronously so the awaiting code does not run on the watcher's
            // event thread.
            var tcs = new TaskCompletionSource<BleDeviceInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            var watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += (s, e) =>
            {
                var d = Parse(e);
                // A nonzero watchId takes precedence and the address is ignored; with watchId 0
                // only the address must match.
                if (watchId != 0 ? d.WatchId == watchId : d.Address == address)
                    tcs.TrySetResult(d);
            };
            watcher.Stopped += (s, e) =>
            {
                if (e.Error != BluetoothError.Success)
                    tcs.TrySetException(new InvalidOperationException(DescribeError(e.Error)));
            };
            // Every completion uses TrySet, so later advertisements, a stop error or cancellation
            // after the first result are ignored.
            using (token.Register(() => tcs.TrySetCanceled()))
            {
                watcher.Start();
                try { return await tcs.Task.ConfigureAwait(false); }
                finally { try { watcher.Stop(); } catch { } }
            }
        }

        private static BleDeviceInfo Parse(BluetoothLEAdvertisementReceivedEventArgs e)
        {
            var adv = e.Advertisement;
            var d = new BleDeviceInfo
            {
                Address = e.BluetoothAddress,
                AddressTypeRaw = (int)e.BluetoothAddressType,
                Rssi = e.RawSignalStrengthInDBm,
                Name = adv.LocalName ?? "",
                HasHeartRate = adv.ServiceUuids.Contains(WvProtocol.HeartRateService)
            };
            foreach (var md in adv.ManufacturerData)
            {
                if (md.CompanyId != WvProtocol.BleCompanyId) continue;
                byte[] data;
                CryptographicBuffer.CopyToByteArray(md.Data, out data);
                // A record needs at least six bytes: two marker bytes and a four-byte watch ID.
                if (data == null || data.Length < 6) continue;
                if (data[0] == (byte)'W' && data[1] == (byte)'V')
                    d.WatchId = BitConverter.ToUInt32(data, 2);
            }
            return d;
        }

        public static string DescribeError(BluetoothError error)
        {
            switch (error)
            {
                case BluetoothError.RadioNotAvailable:
                    return Loc.T("err_bt_radio");
                case BluetoothError.DisabledByUser:
                    return Loc.T("err_bt_disabled_user");
                case BluetoothError.DisabledByPolicy:
                    return Loc.T("err_bt_disabled_policy");
                case BluetoothError.NotSupported:
                    return Loc.T("err_bt_no_le");
                case BluetoothError.ResourceInUse:
                    return Loc.T("err_bt_busy");
                case BluetoothError.ConsentRequired:
                    return Loc.T("err_bt_consent");
                default:
                    // Errors without their own text are formatted with the enum value.
                    return Loc.F("err_bt_generic_fmt", error);
            }
        }
    }
}
