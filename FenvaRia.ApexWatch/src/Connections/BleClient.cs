/*
 * Keeps a Bluetooth LE link to one watch: it waits for the watch's advertisement, proves the peer
 * is the official app through a nonce challenge, subscribes to heart-rate and status
 * notifications, and reconnects after drops or errors. Start launches RunAsync on the thread pool,
 * and RunAsync loops through scan, ConnectAsync and WaitUntilDisconnectedAsync until the token is
 * cancelled. Notification handlers run on other threads and share _lastNotifyTicks with the
 * watchdog through Interlocked calls. Dispose cancels the loop, and _disposed stops a late failure
 * from being shown as a device error or a lost link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;

namespace FenvaRia.ApexWatch.Connections
{
    /// <summary>
    /// Official-app protocol client: scan, verify the app's identity, then live heart rate
    /// and battery over the vendor service.
    /// </summary>
    internal sealed partial class BleClient : IVitalsSource, IDisposable
    {
        private readonly VitalsState _state;
        private readonly uint _watchId;
        private readonly ulong _address;
        private readonly string _savedName;

        private CancellationTokenSource _cts;
        private BluetoothLEDevice _device;
        private readonly List<GattDeviceService> _services = new List<GattDeviceService>();
        private GattCharacteristic _hrChar;
        private GattCharacteristic _statusChar;
        private long _lastNotifyTicks;
        private bool _hasVitalsService;
        private volatile bool _disposed;

        public BleClient(VitalsState state, uint watchId, ulong address, string savedName)
        {
            _state = state;
            _watchId = watchId;
            _address = address;
            _savedName = savedName ?? "";
        }

        public void Start()
        {
            // With neither an id nor an address there is nothing to scan for, so only a status is
            // set and no loop starts.
            if (_watchId == 0 && _address == 0)
            {
                _state.SetStatus(Loc.T("st_ble_no_device"));
                return;
            }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => RunAsync(token));
        }

        private async Task RunAsync(CancellationToken token)
        {
            // The failure count drives the back-off below, and lastError keeps repeated identical
            // errors from flooding the log.
            int failures = 0;
            string lastError = null;

            while (!token.IsCancellationRequested)
            {
                bool connected = false;
                try
                {
                    string nameLabel = string.IsNullOrWhiteSpace(_savedName) ? Loc.T("st_ble_the_device") : ("'" + _savedName + "'");
                    _state.SetStatus(Loc.F("st_ble_waiting_fmt", nameLabel));
                    // Blocks until a matching advertisement shows up; cancelling the token ends
                    // the wait with OperationCanceledException, which leaves the loop.
                    var adv = await BleScanner.WaitForDeviceAsync(_watchId, _address, token).ConfigureAwait(false);

                    _state.SetStatus(Loc.T("st_ble_connecting"));
                    await ConnectAsync(adv, token).ConfigureAwait(false);
                    // Set only after ConnectAsync finishes, so the finally block reports a lost
                    // link only for sessions that really connected.
                    connected = true;
                    failures = 0;
                    lastError = null;
                    await WaitUntilDisconnectedAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Once disposed, an exception is most likely a result of the teardown, so the
                    // loop ends quietly.
                    if (_disposed) break;
                    failures++;
                    if (ex.Message != lastError) PluginLog.Warn("Bluetooth: " + ex.Message);
                    lastError = ex.Message;
                    _state.SetStatus(Loc.F("st_ble_error_fmt", ex.Message));
                }
                finally
                {
                    // Cleanup runs after every attempt, whether it succeeded, failed or was
                    // cancelled, so each pass starts with no device or subscriptions left over.
                    Cleanup();
                    if (!_disposed && connected)
                        _state.MarkDisconnected(Loc.T("st_ble_lost"));
                }

                // The back-off grows by 3 s per consecutive failure and is capped at 15 s: 0 or 1
                // failures wait 3000 ms, 2 wait 6000 ms, and 5 or more wait 15000 ms. A clean
                // disconnect resets failures to 0 and waits 3 s.
                int delay = Math.Min(3000 * Math.Max(1, failures), 15000);
                try { await Task.Delay(delay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task ConnectAsync(BleDeviceInfo adv, CancellationToken token)
        {
            // The raw address type from the advertisement is cast straight to the WinRT enum, so
            // both must use the same numbering.
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(adv.Address, (BluetoothAddressType)adv.AddressTypeRaw);
            if (_device == null)
                throw new InvalidOperationException(Loc.F("err_ble_open_fmt", adv.AddressText));
            token.ThrowIfCancellationRequested();

            // The display name is chosen in order: the name the OS reports, then the advertised
            // name, then the saved name, then a generic label.
            string name = !string.IsNullOrWhiteSpace(_device.Name) ? _device.Name
                        : !string.IsNullOrWhiteSpace(adv.Name) ? adv.Name
                        : (!string.IsNullOrWhiteSpace(_savedName) ? _savedName : Loc.T("ble_device"));

            // The advertised id wins, and the configured id is the fallback. An id of 0 means the
            // identity cannot be checked, so the next check rejects it.
            uint advertisedId = adv.WatchId != 0 ? adv.WatchId : _watchId;

            // Recognition over the vendor service: the identity challenge, then the protocol.
            var service = await GetServiceAsync(WvProtocol.VitalsService);
            var authChar = service != null ? await GetCharacteristicAsync(service, WvProtocol.VitalsAuth) : null;

            if (advertisedId == 0 || authChar == null)
                throw new UnofficialAppException();

            // Nonce protocol: write a fresh nonce, then read back the signature.
            byte[] nonce = OfficialApp.NewNonce();
            // The write must succeed before anything is read back, because the signature is
            // computed over this exact nonce.
            var writeStatus = await authChar.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(nonce));
            if (writeStatus != GattCommunicationStatus.Success)
                throw new UnofficialAppException();

            byte[] response = null;
            // The peer may need time to sign, so there are up to 5 uncached reads 150 ms apart,
            // about 750 ms in all. Only a 64-byte value counts as a signature, and if none
            // arrives, null goes to Check.
            for (int attempt = 0; attempt < 5 && response == null; attempt++)
            {
                await Task.Delay(150, token).ConfigureAwait(false);
                var read = await authChar.ReadValueAsync(BluetoothCacheMode.Uncached);
                var bytes = read.Status == GattCommunicationStatus.Success ? ToBytes(read.Value) : null;
                if (bytes != null && bytes.Length == 64)
                    response = bytes;
            }

            // The verdict has three outcomes here: Official continues, StoreNeedsLicense surfaces
            // its own message, and anything else is treated as unofficial.
            var verdict = OfficialApp.Check(nonce, advertisedId, response);
            if (verdict == OfficialApp.WatchCheck.StoreNeedsLicense)
                throw new InvalidOperationException(Loc.T("st_store_needs_license"));
            if (verdict != OfficialApp.WatchCheck.Official)
                throw new UnofficialAppException();
            PluginLog.Info("Bluetooth: official ApexWatch app verified");
            token.ThrowIfCancellationRequested();

            // The protocol itself: heart rate.
            var hrService = await GetServiceAsync(WvProtocol.HeartRateService);
            if (hrService == null)
                throw new InvalidOperationException(Loc.F("err_ble_no_hr_service_fmt", name));

            _hrChar = await GetCharacteristicAsync(hrService, WvProtocol.HeartRateMeasurement);
            if (_hrChar == null)
                throw new InvalidOperationException(Loc.T("err_ble_no_hr_char"));

            // The handler is attached before notifications are enabled so that the first value is
            // not missed.
            _hrChar.ValueChanged += OnHeartRateChanged;
            if (!await SubscribeAsync(_hrChar))
                throw new InvalidOperationException(Loc.T("err_ble_notify"));

            token.ThrowIfCancellationRequested();

            // Battery travels on the official app's own service (verified above).
            if (service != null)
            {
                _statusChar = await GetCharacteristicAsync(service, WvProtocol.VitalsStatus);
                if (_statusChar != null)
                {
                    _hasVitalsService = true;
                    _statusChar.ValueChanged += OnStatusChanged;
                    // The subscribe result is ignored because battery data is optional, and the
                    // connection goes on without it.
                    await SubscribeAsync(_statusChar);

                    // An initial read fills in the battery level at once instead of waiting for
                    // the first notification.
                    var sr = await ReadAsync(_statusChar);
                    if (sr != null) HandleStatus(sr);
                }
            }

            // Resets the watchdog baseline so that an old timestamp from a previous session cannot
            // trigger an immediate stall reconnect.
            Interlocked.Exchange(ref _lastNotifyTicks, DateTime.UtcNow.Ticks);
            string kind = Loc.T("kind_apexwatch_app");
            // Formats the id as 8 hex digits, for example 0x1A2B -> "id:00001A2B".
            string note = advertisedId != 0 ? ("id:" + advertisedId.ToString("X8")) : ("ble:" + adv.AddressText);
            _state.SetConnected("Bluetooth", name, Loc.F("st_ble_connected_fmt", name, kind), note);
            PluginLog.Info("Bluetooth: connected to " + name + " [" + adv.AddressText + "], ApexWatch app");
        }

        private async Task WaitUntilDisconnectedAsync(CancellationToken token)
        {
            // A link counts as lost only after 3 consecutive one-second polls report Disconnected,
            // which rides out brief status flickers.
            int disconnectedTicks = 0;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1000, token).ConfigureAwait(false);

                var device = _device;
                // A null device means the session was already torn down, so there is nothing to
                // watch.
                if (device == null) return;

                if (device.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    if (++disconnectedTicks >= 3)
                    {
                        PluginLog.Info("Bluetooth: device disconnected.");
                        return;
                    }
                }
                else
                {
                    disconnectedTicks = 0;
                }

                // A stalled stream is handled like a disconnect. Returning lets the finally block
                // in RunAsync clean up and start a reconnect.
                var lastNotify = new DateTime(Interlocked.Read(ref _lastNotifyTicks), DateTimeKind.Utc);
                if (DateTime.UtcNow - lastNotify > WvProtocol.BleDataTimeout)
                {
                    PluginLog.Warn("Bluetooth: no data for " + (int)WvProtocol.BleDataTimeout.TotalSeconds + " s, reconnecting.");
                    return;
                }
            }
        }

        private sealed class UnofficialAppException : InvalidOperationException
        {
            public UnofficialAppException() : base(Loc.T("st_auth_rejected")) { }
        }

        /// <summary>
        /// Parses the standard Heart Rate Measurement layout: flags in byte 0, then an 8-bit or
        /// little-endian 16-bit value.
        /// </summary>
        private void OnHeartRateChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var data = ToBytes(args.CharacteristicValue);
            if (data == null || data.Length < 2) return;

            // Any well-formed packet counts as data for the watchdog, even one that is dropped
            // later for being too short.
            Interlocked.Exchange(ref _lastNotifyTicks, DateTime.UtcNow.Ticks);

            byte flags = data[0];
            int hr;
            if ((flags & 0x01) != 0)
            {
                if (data.Length < 3) return;
                // With bit 0 set the rate is 16-bit; for example, bytes 0x2C and 0x01 give 0x012C
                // = 300.
                hr = data[1] | (data[2] << 8);
            }
            else
            {
                hr = data[1];
            }

            // Bit 2 means contact detection is supported and bit 1 means contact was detected.
            // Without support, contact is assumed. For example, flags 0x06 give true, while 0x04
            // gives false.
            bool contact = (flags & 0x04) == 0 || (flags & 0x02) != 0;
            _state.ReportHeartRate(hr, contact && hr > 0);
        }

        private void OnStatusChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var data = ToBytes(args.CharacteristicValue);
            if (data == null) return;

            Interlocked.Exchange(ref _lastNotifyTicks, DateTime.UtcNow.Ticks);
            HandleStatus(data);
        }

        private void HandleStatus(byte[] data)
        {
            if (data.Length < 3) return;

            // A type byte of 0x01 with at least 6 bytes puts the battery level at index 3; every
            // other layout uses index 2. For example, [0x01, x, y, 80, z, w] reports 80.
            int rawBat = data[0] == 0x01 && data.Length >= 6 ? data[3] : data[2];
            // 0xFF is passed on as -1.
            _state.ReportBattery(rawBat == 0xFF ? -1 : rawBat);
        }

        private async Task<GattDeviceService> GetServiceAsync(Guid uuid)
        {
            var device = _device;
            if (device == null) return null;
            // Uncached discovery reads the current GATT table from the device instead of a stale
            // OS cache.
            var result = await device.GetGattServicesForUuidAsync(uuid, BluetoothCacheMode.Uncached);
            if (result.Status != GattCommunicationStatus.Success || result.Services.Count == 0)
                return null;

            // Only the first match is kept, and the extra service objects are disposed at once.
            for (int i = 1; i < result.Services.Count; i++)
                result.Services[i].Dispose();

            var service = result.Services[0];
            // The service is recorded under a lock because the list is shared with other code in
            // the class.
            lock (_services) _services.Add(service);
            return service;
        }

        private static async Task<GattCharacteristic> GetCharacteristicAsync(GattDeviceService service, Guid uuid)
        {
            var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
            if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
                return null;
            return result.Characteristics[0];
        }

        private static async Task<bool> SubscribeAsync(GattCharacteristic ch)
        {
            GattClientCharacteristicConfigurationDescriptorValue value;
            // Notify is preferred over Indicate when both are offered, and a characteristic that
            // has neither cannot be subscribed.
            if (ch.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                value = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            else if (ch.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                value = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            else
                return false;

            var status = await ch.WriteClientCharacteristicConfigurationDescriptorAsync(value);
            return status == GattCommunicationStatus.Success;
        }

        private static async Task<byte[]> ReadAsync(GattCharacteristic ch)
        {
            if (!ch.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                return null;
            var result = await ch.ReadValueAsync(BluetoothCacheMode.Uncached);
            return result.Status == GattCommunicationStatus.Success ? ToBytes(result.Value) : null;
        }

        private static byte[] ToBytes(IBuffer buffer)
        {
            // An empty buffer is returned as null, so callers need only one check.
            if (buffer == null || buffer.Length == 0) return null;
            CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
            return bytes;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before cancelling, so the loop already sees _disposed when the
            // cancellation surfaces.
            _disposed = true;

            try { _cts?.Cancel(); } catch { }
            PluginLog.Info("Bluetooth client stopped.");
        }
    }
}
