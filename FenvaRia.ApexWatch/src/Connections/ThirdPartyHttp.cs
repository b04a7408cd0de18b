/*
 * Answers one HTTP request per TCP connection from a third-party watch app and passes valid vitals
 * readings to the WifiServer. HandleAsync reads the header block byte by byte, picks the method,
 * target, Content-Length and an optional via header, then routes by method. GET and HEAD get the
 * discovery JSON, OPTIONS gets an empty 204, and a POST to the vitals path has its body read and
 * checked by ThirdPartyWatch.Parse. Every answer goes through RespondAsync, which writes a small
 * JSON response with CORS headers and closes the exchange.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;

namespace FenvaRia.ApexWatch.Connections
{
    // Small embedded HTTP/1.1 endpoint for 3rd-party watch apps:
    //   POST /vitals  -> JSON vitals reading
    //   GET  /        -> pairing/discovery JSON
    // Browsers send an OPTIONS preflight first, so CORS headers are required.
    internal static class ThirdPartyHttp
    {
        /// <summary>
        /// Caps the header block; if no blank line appears within this many bytes, parsing
        /// continues with what was read.
        /// </summary>
        private const int MaxHeader = 8192;
        /// <summary>
        /// Larger vitals bodies get a 413 before any body byte is read.
        /// </summary>
        private const int MaxBody = 4096;

        /// <summary>
        /// Serves exactly one request per connection and always closes the client. Timeouts of 5 s
        /// cap how long a slow client can hold the socket; the reads are synchronous because the
        /// receive timeout does not apply to asynchronous ones.
        /// </summary>
        public static async Task HandleAsync(TcpClient client, WifiServer server)
        {
            string remote = "?";
            // Used for logging and the via label; it stays "?" if the endpoint cannot be read.
            try { remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } catch { }
            try
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                NetworkStream stream = client.GetStream();

                // headers up to CRLFCRLF
                var head = new MemoryStream();
                byte[] one = new byte[1];
                int tail = 0;
                while (head.Length < MaxHeader)
                {
                    // A connection closed before the headers end gets no response.
                    if (stream.Read(one, 0, 1) <= 0) return;
                    head.WriteByte(one[0]);
                    // tail holds the last four bytes read, as older ones shift out of the int;
                    // after "\r\n\r\n" it equals 0x0D0A0D0A.
                    tail = (tail << 8) | one[0];
                    if (tail == 0x0D0A0D0A) break;
                }
                string[] lines = System.Text.Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] reqLine = lines.Length > 0 ? lines[0].Split(' ') : new string[0];
                string method = reqLine.Length > 0 ? reqLine[0] : "";
                string reqTarget = reqLine.Length > 1 ? reqLine[1] : "";

                int length = 0;
                string via = remote;
                foreach (string line in lines)
                {
                    int idx = line.IndexOf(':');
                    if (idx <= 0) continue;
                    string key = line.Substring(0, idx).Trim();
                    string val = line.Substring(idx + 1).Trim();
                    // A missing or unparsable value leaves length at 0, which later gives a 413.
                    if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out length);
                    else if (key.Equals("X-ApexWatch-Via", StringComparison.OrdinalIgnoreCase) && val.Length > 0)
                        via = (val.Length > 40 ? val.Substring(0, 40) : val) + " (" + remote + ")";
                }

                if (method == "GET" || method == "HEAD")
                {
                    // GET and HEAD answer any path with the discovery JSON; HEAD gets its headers only.
                    await RespondAsync(stream, 200, "{\"ok\":true,\"app\":\"ApexWatch\",\"proto\":" + WvProtocol.Version + "}", method == "HEAD").ConfigureAwait(false);
                    return;
                }
                if (method == "OPTIONS")
                {
                    await RespondAsync(stream, 204, null).ConfigureAwait(false);
                    return;
                }
                // A prefix match, so a target with a query string after the vitals path is still
                // accepted.
                bool isVitals = method == "POST" && reqTarget.StartsWith(ThirdPartyWatch.Path, StringComparison.Ordinal);
                if (!isVitals)
                {
                    await RespondAsync(stream, 404, "{\"ok\":false,\"err\":\"path\"}").ConfigureAwait(false);
                    return;
                }
                if (length <= 0 || length > MaxBody)
                {
                    await RespondAsync(stream, 413, "{\"ok\":false,\"err\":\"size\"}").ConfigureAwait(false);
                    return;
                }
                byte[] body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int r = stream.Read(body, read, length - read);
                    // A body cut short ends the exchange without a response.
                    if (r <= 0) return;
                    read += r;
                }
                string error;
                ThirdPartyWatch.Reading v = ThirdPartyWatch.Parse(System.Text.Encoding.UTF8.GetString(body), out error);
                if (v == null)
                {
                    // A license error goes to the server instead of the warning log; both cases
                    // answer 403 carrying the error code.
                    if (error == "license_required") server.ReportStoreNeedsLicense();
                    else PluginLog.Warn("Rejected data from " + remote + " (" + error + "): only the official ApexWatch apps are accepted.");
                    await RespondAsync(stream, 403, "{\"ok\":false,\"err\":\"" + error + "\"}").ConfigureAwait(false);
                    return;
                }
                // The via label travels with the reading so the server can tell which app or relay
                // sent it.
                server.ReportThirdParty(v, via);
                await RespondAsync(stream, 200, "{\"ok\":true}").ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // client went away mid-exchange - normal for one-shot HTTP
            }
            catch (Exception ex)
            {
                PluginLog.Error("HTTP request error", ex);
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        private static async Task RespondAsync(Stream stream, int code, string json, bool headersOnly = false)
        {
            // Codes outside the five used here get the reason phrase "Error".
            string reason = code == 200 ? "OK" : code == 204 ? "No Content" : code == 403 ? "Forbidden" : code == 404 ? "Not Found" : code == 413 ? "Payload Too Large" : "Error";
            byte[] body = json == null ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(json);
            string head = "HTTP/1.1 " + code + " " + reason + "\r\n" +
                          "Content-Type: application/json\r\n" +
                          "Content-Length: " + body.Length + "\r\n" +
                          "Access-Control-Allow-Origin: *\r\n" +
                          "Access-Control-Allow-Headers: Content-Type, X-ApexWatch-Via\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] h = System.Text.Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(h, 0, h.Length).ConfigureAwait(false);
            if (body.Length > 0 && !headersOnly) await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            // Flushing before returning makes sure the response is sent before the caller closes
            // the client.
            await stream.FlushAsync().ConfigureAwait(false);
        }
    }
}
