// Stand-in for the licence server and for the site that publishes the updates, which cannot be had
// on this machine. The licence part refuses every request; the update part serves the files of a
// folder, as a release site would.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace FenvaRia.ApexWatch.StandIn
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, Tuple<int, string, byte[]>> _answer;
        private int _requests;

        private StandInServer(string prefix, Func<HttpListenerRequest, Tuple<int, string, byte[]>> answer)
        {
            _answer = answer;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Requests answered so far.</summary>
        public int Requests => Volatile.Read(ref _requests);

        /// <summary>The licence server: whatever it is asked, the code is invalid.</summary>
        public static StandInServer License(string prefix)
        {
            byte[] refusal = Encoding.UTF8.GetBytes("{\"ok\":false,\"err\":\"invalid\"}");
            return new StandInServer(prefix, request => Tuple.Create(200, "application/json", refusal));
        }

        /// <summary>The release site: the files of a folder, by name.</summary>
        public static StandInServer Files(string prefix, string folder)
        {
            return new StandInServer(prefix, request =>
            {
                string path = Path.Combine(folder, Path.GetFileName(request.Url.LocalPath));
                return File.Exists(path)
                    ? Tuple.Create(200, path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream", File.ReadAllBytes(path))
                    : Tuple.Create(404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            });
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                Interlocked.Increment(ref _requests);
                Tuple<int, string, byte[]> answer = _answer(context.Request);
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " -> " + answer.Item1);
                try
                {
                    context.Response.StatusCode = answer.Item1;
                    context.Response.ContentType = answer.Item2;
                    context.Response.ContentLength64 = answer.Item3.Length;
                    context.Response.OutputStream.Write(answer.Item3, 0, answer.Item3.Length);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException) { }
            }
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>LicenseServer.exe [licence prefix] [update prefix] [update folder]</summary>
        public static void Main(string[] args)
        {
            string license = args.Length > 0 ? args[0] : "http://localhost:47830/";
            string updates = args.Length > 1 ? args[1] : "http://localhost:47831/";
            string folder = Path.GetFullPath(args.Length > 2 ? args[2] : "updates");
            using (License(license))
            using (Files(updates, folder))
            {
                Console.WriteLine("Licence stand-in on " + license + " (refuses every code); updates from " + folder + " on " + updates);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
