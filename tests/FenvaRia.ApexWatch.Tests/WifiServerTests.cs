/*
 * Runs a real WifiServer on two free loopback ports against a fresh VitalsState for each test, and
 * talks to it over raw TCP and UDP. The constructor waits for the waiting status with this test's
 * port, so each test starts once the server has reported it. The tests cover the UDP discovery
 * reply, the HTTP endpoint on the same TCP port, and the line-based watch handshake. For HTTP they
 * check the info GET, the signature-checked POST and the idle timeout. For the handshake they
 * check the nonce challenge, signature rejection and a silent client timing out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class WifiServerTests : IDisposable
    {
        private readonly VitalsState _state = new VitalsState();
        private readonly int _tcpPort = FreePort();
        private readonly int _discoveryPort = FreePort();
        private readonly WifiServer _server;

        public WifiServerTests()
        {
            _server = new WifiServer(_state, _tcpPort, _discoveryPort);
            _server.Start();
            WaitFor(() => _state.Current.StatusText == Loc.F("st_wifi_waiting_fmt", _tcpPort));
        }

        public void Dispose() { _server.Dispose(); }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the server to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            // Polls every 20 ms until the condition holds or the deadline passes. It then asserts
            // once more so that a timeout fails the test.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        private string Http(string request)
        {
            using (var client = new TcpClient("127.0.0.1", _tcpPort))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                stream.ReadTimeout = 5000;
                // ReadToEnd returns only when the server closes the connection, so each call is
                // one request and its full response.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void DiscoveryIsAnsweredWithTheTcpPort()
        {
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                byte[] request = Encoding.UTF8.GetBytes(WvProtocol.DiscoveryRequest);
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, _discoveryPort));
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The reply is DiscoveryReply, a space, then the TCP port number.
                Assert.Equal(WvProtocol.DiscoveryReply + " " + _tcpPort, Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
        }

        [Fact]
        public void HttpRequestsGoToTheThirdPartyEndpoint()
        {
            string get = Http("GET / HTTP/1.1\r\nHost: pc\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", get);
            Assert.Contains("\"app\":\"ApexWatch\"", get);

            // A body whose signature is 64 zeros is refused with 403 and err "sig", and the state
            // stays disconnected.
            string body = "{\"v\":1,\"src\":\"garmin\",\"id\":\"ABC\",\"hr\":90,\"t\":1,\"seq\":1,\"sig\":\"" + new string('0', 64) + "\"}";
            string post = Http("POST /vitals HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
            Assert.StartsWith("HTTP/1.1 403", post);
            Assert.Contains("\"err\":\"sig\"", post);
            Assert.False(_state.Current.Connected);

            using (var client = new TcpClient("127.0.0.1", _tcpPort))
            {
                // The headers lack the closing blank line, so the request never completes. A 15 s
                // receive timeout leaves room for the server to hang up first.
                byte[] partial = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: pc\r\n");
                client.GetStream().Write(partial, 0, partial.Length);
                client.ReceiveTimeout = 15000;
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));   // the server hangs up after its 5 s timeout
            }
        }

        /// <summary>
        /// Writes one newline-terminated line and returns the next line the server sends.
        /// </summary>
        private static string Exchange(StreamWriter writer, StreamReader reader, string line)
        {
            writer.WriteLine(line);
            return reader.ReadLine();
        }

        [Fact]
        public void AWatchWithAWrongSignatureIsRejected()
        {
            using (var client = new TcpClient("127.0.0.1", _tcpPort))
            {
                var reader = new StreamReader(client.GetStream());
                // Lines end in "\n" only, and AutoFlush sends each line at once so the server can
                // answer it.
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                client.ReceiveTimeout = 5000;

                // A version 2 hello with an id and a name is answered with a 32-hex-digit nonce to
                // sign.
                string nonce = Exchange(writer, reader, "{\"v\":2,\"id\":\"0000001A\",\"name\":\"Pixel\"}");
                Assert.Matches("^\\{\"nonce\":\"[0-9a-f]{32}\"\\}$", nonce);
                // A 128-character signature that does not verify gets the auth error, after which
                // the server closes the link.
                Assert.Equal("{\"ok\":false,\"err\":\"auth\"}", Exchange(writer, reader, "{\"sig\":\"" + new string('1', 128) + "\"}"));
                Assert.Null(reader.ReadLine());
            }
            Assert.Equal(Loc.T("st_auth_rejected"), _state.Current.StatusText);
            Assert.False(_state.Current.Connected);
        }

        [Fact]
        public void AWatchThatFallsSilentTimesOut()
        {
            using (var client = new TcpClient("127.0.0.1", _tcpPort))
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                // The receive timeout must outlast WifiClientTimeout, so that the null read comes
                // from the server closing and not from the client timing out.
                client.ReceiveTimeout = 20000;
                Assert.StartsWith("{\"nonce\":", Exchange(writer, reader, "{\"v\":2,\"id\":\"0000001A\",\"name\":\"Pixel\"}"));
                // While the server waits for the signature, the status shows the auth check.
                Assert.Equal(Loc.T("st_auth_checking"), _state.Current.StatusText);

                DateTime sent = DateTime.UtcNow;
                Assert.Null(reader.ReadLine());   // the server closes the link
                // One second of slack is allowed against the server's client timeout.
                Assert.True(DateTime.UtcNow - sent >= WvProtocol.WifiClientTimeout - TimeSpan.FromSeconds(1));
            }
            // After the link closes, the status returns to the disconnected message with this
            // port.
            WaitFor(() => _state.Current.StatusText == Loc.F("st_wifi_disconnected_fmt", _tcpPort));
        }
    }
}
