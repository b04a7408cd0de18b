/*
 * Runs the PC side of the Wi-Fi link. Start binds the UDP discovery socket and starts two
 * background loops: one answers discovery datagrams with the TCP port, the other binds the TCP
 * listener (retrying while the port is busy) and then accepts clients. Each connection is peeked
 * at: a letter first goes to ThirdPartyHttp, anything else to the watch handshake, which checks a
 * signed nonce and then streams readings into the shared VitalsState. Dispose sets _disposed under
 * _sync, cancels the token and closes every socket, which ends both loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Connections
{
    /// <summary>
    /// Wi-Fi LAN source: the PC is the server. The watch finds it through a UDP broadcast on the
    /// discovery port and connects over TCP; HTTP requests on the same port go to
    /// <see cref="ThirdPartyHttp"/>.
    /// </summary>
    internal sealed class WifiServer : IVitalsSource
    {
        /// <summary>
        /// Wait between attempts to bind the TCP port while another process holds it.
        /// </summary>
        private const int RetryMs = 3000;

        private readonly VitalsState _state;
        private readonly int _tcpPort;
        private readonly int _discoveryPort;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Open connections, guarded by _sync; each handler removes its own client when it ends,
        /// and Dispose closes whatever is still listed.
        /// </summary>
        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        /// <summary>
        /// Guards _clients, the _listener assignment and _thirdPartyTimer, and keeps the _disposed
        /// check and set atomic with them, so nothing is added after Dispose has taken its
        /// snapshot.
        /// </summary>
        private readonly object _sync = new object();
        private TcpListener _listener;
        private UdpClient _udp;
        private Timer _thirdPartyTimer;
        /// <summary>
        /// Device key of the last third-party reading; the disconnect timer compares it with the
        /// key currently connected.
        /// </summary>
        private volatile string _thirdPartyKey;
        private volatile bool _disposed;

        public WifiServer(VitalsState state, int tcpPort, int discoveryPort)
        {
            _state = state;
            _tcpPort = tcpPort;
            _discoveryPort = discoveryPort;
        }

        public void Start()
        {
            _state.SetStatus(Loc.T("st_wifi_starting"));
            // The discovery socket is bound here, synchronously, so a discovery port already in
            // use throws out of Start, whereas a busy TCP port is retried in ListenLoopAsync.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, _discoveryPort));
            CancellationToken token = _cts.Token;
            Task.Run(() => DiscoveryLoopAsync(token));
            Task.Run(() => ListenLoopAsync(token));
        }

        private void SetStatus(string status)
        {
            // After Dispose, status updates from loops that are still unwinding are dropped.
            if (!_disposed) _state.SetStatus(status);
        }

        private void MarkDisconnected()
        {
            if (!_disposed) _state.MarkDisconnected(Loc.F("st_wifi_disconnected_fmt", _tcpPort));
        }

        private async Task DiscoveryLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult received = await _udp.ReceiveAsync().ConfigureAwait(false);
                    // Datagrams whose trimmed UTF-8 text is not exactly the discovery request get
                    // no reply.
                    if (Encoding.UTF8.GetString(received.Buffer).Trim() != WvProtocol.DiscoveryRequest) continue;
                    // The reply is the protocol's reply word, a space and the TCP port (port 5000
                    // ends it with " 5000"), sent back to the sender's endpoint so the watch
                    // learns where to connect.
                    byte[] reply = Encoding.UTF8.GetBytes(WvProtocol.DiscoveryReply + " " + _tcpPort);
                    await _udp.SendAsync(reply, reply.Length, received.RemoteEndPoint).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // While running, a socket error just restarts the receive; once Dispose has
                    // closed the socket, the loop ends.
                    if (_disposed) return;
                }
            }
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            // A busy port is retried until it is free or the server is stopped.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Any, _tcpPort);
                    listener.Start();
                    lock (_sync)
                    {
                        // Dispose may have run while the listener was starting and found _listener
                        // still null, so this loop stops the new listener itself.
                        if (_disposed) { listener.Stop(); return; }
                        _listener = listener;
                    }
                    break;
                }
                catch (SocketException)
                {
                    SetStatus(Loc.F("st_wifi_port_busy_fmt", _tcpPort));
                    // Cancellation during the wait ends the loop without ever listening.
                    try { await Task.Delay(RetryMs, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                }
            }
            SetStatus(Loc.F("st_wifi_waiting_fmt", _tcpPort));
            PluginLog.Info("Wi-Fi: listening on TCP " + _tcpPort + ", discovery on UDP " + _discoveryPort);
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Stop from Dispose makes the pending accept throw, and only then does the
                    // loop end; other accept errors are skipped.
                    if (_disposed) return;
                    continue;
                }
                lock (_sync)
                {
                    // A client accepted after Dispose copied _clients would never be closed by it,
                    // so it is closed here.
                    if (_disposed) { client.Close(); return; }
                    _clients.Add(client);
                }
                // Each client is handled on its own task without awaiting it, so the accept loop
                // continues at once.
                _ = Task.Run(() => HandleClientAsync(client, token));
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken token)
        {
            try
            {
                // An HTTP request starts with its method's letters, the watch app with '{': peek
                // at the first byte without consuming it.
                byte[] first = new byte[1];
                // The peek is a blocking receive bounded by WifiClientTimeout; a client that sends
                // nothing makes it throw SocketException, which ends the connection quietly.
                client.Client.ReceiveTimeout = (int)WvProtocol.WifiClientTimeout.TotalMilliseconds;
                // Peek leaves the byte in the socket buffer, so the chosen handler still reads the
                // full request; n is 0 when the peer closed first.
                int n = await Task.Run(() => client.Client.Receive(first, 0, 1, SocketFlags.Peek)).ConfigureAwait(false);
                if (n <= 0) return;
                // 0 lifts the limit again for the rest of the connection.
                client.Client.ReceiveTimeout = 0;
                if (char.IsLetter((char)first[0]))
                {
                    await ThirdPartyHttp.HandleAsync(client, this).ConfigureAwait(false);
                    return;
                }
                // Any first byte that is not a letter, not only '{', ends up here; a hello that is
                // not JSON ends the connection.
                await HandleWatchAsync(client, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException
                || ex is InvalidOperationException || ex is OperationCanceledException)
            {
                // the client went away or the server stopped
            }
            catch (Exception ex)
            {
                PluginLog.Error("Wi-Fi client error", ex);
            }
            finally
            {
                // Runs for every outcome: the client leaves _clients and its socket is closed,
                // even when Dispose already did both.
                lock (_sync) _clients.Remove(client);
                try { client.Close(); } catch { }
            }
        }

        /// <summary>The watch app: hello, signed challenge, then one JSON line per reading.</summary>
        private async Task HandleWatchAsync(TcpClient client, CancellationToken token)
        {
            NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            // UTF-8 without a byte order mark in both directions; lines end with a bare \n, and
            // each write is flushed at once.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };

            JObject hello = ParseLine(await ReadLineAsync(client, reader, token).ConfigureAwait(false));
            // The hello must carry an id of exactly eight hex digits such as "1a2b3c4d"; a missing
            // id, "1A2B" or "0x1A2B3C4D" ends the connection without a status change.
            string idText = (string)hello?["id"] ?? "";
            if (hello == null || !uint.TryParse(idText, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out uint watchId) || idText.Length != 8)
                return;
            string name = ((string)hello["name"] ?? "").Trim();
            if (name.Length == 0) name = Loc.T("ble_device");
            SetStatus(Loc.T("st_auth_checking"));

            // A fresh nonce goes out as hex; the answer's "sig" must be hex too, and malformed hex
            // leaves sig null for Check to judge.
            byte[] nonce = OfficialApp.NewNonce();
            await writer.WriteLineAsync(new JObject { ["nonce"] = OfficialApp.ToHex(nonce) }.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
            JObject answer = ParseLine(await ReadLineAsync(client, reader, token).ConfigureAwait(false));
            // A timeout, the end of the stream or a line that is not a JSON object all end the
            // handshake here.
            if (answer == null)
            {
                MarkDisconnected();
                return;
            }
            byte[] sig = null;
            try { sig = ThirdPartyWatch.Hex((string)answer["sig"] ?? ""); } catch (FormatException) { }
            // Official and store apps continue. A store app without a licence gets a
            // license_required error and any other result an auth error, each sent before the
            // connection is closed.
            switch (OfficialApp.Check(nonce, watchId, sig))
            {
                case OfficialApp.WatchCheck.Official:
                case OfficialApp.WatchCheck.Store:
                    break;
                case OfficialApp.WatchCheck.StoreNeedsLicense:
                    ReportStoreNeedsLicense();
                    await writer.WriteLineAsync("{\"ok\":false,\"err\":\"license_required\"}").ConfigureAwait(false);
                    return;
                default:
                    SetStatus(Loc.T("st_auth_rejected"));
                    PluginLog.Warn("Wi-Fi: watch " + idText + " rejected: only the official ApexWatch apps are accepted.");
                    await writer.WriteLineAsync("{\"ok\":false,\"err\":\"auth\"}").ConfigureAwait(false);
                    return;
            }
            await writer.WriteLineAsync("{\"ok\":true}").ConfigureAwait(false);
            // Dispose may have run while the acknowledgement was being written; in that case the
            // watch is not reported as connected.
            if (_disposed) return;
            // The device key is "id:" plus the id in eight upper-case hex digits, so "1a2b3c4d"
            // becomes "id:1A2B3C4D".
            _state.SetConnected("Wi-Fi", name, Loc.F("st_wifi_connected_fmt", name), "id:" + watchId.ToString("X8"));
            PluginLog.Info("Wi-Fi: connected to " + name + " (id " + watchId.ToString("X8") + ")");

            // A line without a heart rate is ignored; the link ends after WifiClientTimeout without a valid one.
            DateTime lastValid = DateTime.UtcNow;
            while (!_disposed)
            {
                TimeSpan left = WvProtocol.WifiClientTimeout - (DateTime.UtcNow - lastValid);
                string text = left > TimeSpan.Zero ? await ReadLineAsync(client, reader, token, left).ConfigureAwait(false) : null;
                if (text == null || _disposed) break;
                JObject line = ParseLine(text);
                // Lines that fail to parse, or whose "hr" is missing or not an integer, are
                // skipped and do not renew the window.
                if (line?["hr"]?.Type != JTokenType.Integer) continue;
                lastValid = DateTime.UtcNow;
                int hr = (int)line["hr"];
                // An explicit boolean "contact" wins; otherwise contact follows hr > 0, and a zero
                // rate never counts. {"hr":72} gives true, {"hr":72,"contact":false} gives false,
                // and {"hr":0,"contact":true} gives false.
                _state.ReportHeartRate(hr, (line["contact"]?.Type == JTokenType.Boolean ? (bool)line["contact"] : hr > 0) && hr > 0);
                if (line["bat"]?.Type == JTokenType.Integer) _state.ReportBattery((int)line["bat"]);
            }
            MarkDisconnected();
        }

        /// <summary>The next line, or null at the end of the stream or after the timeout (which closes the client).</summary>
        private static async Task<string> ReadLineAsync(TcpClient client, StreamReader reader, CancellationToken token, TimeSpan? timeout = null)
        {
            Task<string> read = reader.ReadLineAsync();
            // The delay takes the token, so cancellation also beats the read and closes the client
            // just as a timeout does.
            Task done = await Task.WhenAny(read, Task.Delay(timeout ?? WvProtocol.WifiClientTimeout, token)).ConfigureAwait(false);
            if (done == read) return await read.ConfigureAwait(false);
            client.Close();   // ends the pending read
            return null;
        }

        private static JObject ParseLine(string line)
        {
            // Blank lines and text that is not a JSON object come back as null instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(line)) return null;
            try { return JObject.Parse(line); }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        /// <summary>A reading from a third-party watch app, through <see cref="ThirdPartyHttp"/>.</summary>
        public void ReportThirdParty(ThirdPartyWatch.Reading reading, string via)
        {
            if (_disposed || reading == null) return;
            // The device name is preferred; a blank one falls back to the brand.
            string name = string.IsNullOrWhiteSpace(reading.Device) ? reading.Brand : reading.Device;
            _thirdPartyKey = reading.DeviceKey;
            _state.SetConnected("Wi-Fi", name, Loc.F("st_tp_connected_fmt", name, Loc.F("tp_via_phone_fmt", via)), reading.DeviceKey);
            _state.ReportHeartRate(reading.HeartRate, reading.Contact);
            _state.ReportBattery(reading.Battery);
            lock (_sync)
            {
                // Checked under _sync so that no timer is created after Dispose has disposed the
                // current one.
                if (_disposed) return;
                if (_thirdPartyTimer == null)
                    _thirdPartyTimer = new Timer(_ =>
                    {
                        // Only while that watch is still the one connected.
                        if (_state.Current.Connected && _state.Current.DeviceKey == _thirdPartyKey) MarkDisconnected();
                    }, null, Timeout.Infinite, Timeout.Infinite);
                // Every reading pushes the one-shot deadline WifiClientTimeout ahead, so the
                // callback fires once only when readings stop.
                _thirdPartyTimer.Change(WvProtocol.WifiClientTimeout, Timeout.InfiniteTimeSpan);
            }
        }

        public void ReportStoreNeedsLicense()
        {
            SetStatus(Loc.T("st_store_needs_license"));
        }

        public void Dispose()
        {
            TcpClient[] clients;
            lock (_sync)
            {
                // Only the first call does anything; later ones return at once.
                if (_disposed) return;
                _disposed = true;
                // The clients are copied and cleared under the lock and closed outside it, because
                // each handler's finally block takes the same lock.
                clients = new TcpClient[_clients.Count];
                _clients.CopyTo(clients);
                _clients.Clear();
            }
            // Each step is guarded on its own so one failure does not stop the rest; closing the
            // listener and the UDP socket is what ends the accept and discovery loops.
            try { _cts.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            try { _udp?.Close(); } catch { }
            try { _thirdPartyTimer?.Dispose(); } catch { }
            foreach (TcpClient c in clients) try { c.Close(); } catch { }
            PluginLog.Info("Wi-Fi server stopped.");
        }
    }
}
