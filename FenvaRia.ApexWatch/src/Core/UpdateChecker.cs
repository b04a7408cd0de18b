/*
 * Checks a JSON document at the address stored in the assembly metadata for a newer version and,
 * on request, downloads and launches the installer it names. Both CheckAsync and InstallAsync pass
 * through Begin, which refuses to start while unconfigured or busy. InstallAsync also requires
 * Available, so an install needs a successful check first. Results and failures go through
 * SetState, which fires Changed; callers then read State, LatestVersion and Error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// A configured checker starts at UpToDate before any check has run. Checking and Downloading
    /// count as busy, and Failed keeps its message in Error.
    /// </summary>
    public enum UpdateState
    {
        NotConfigured,
        Checking,
        /// <summary>The running version is the latest.</summary>
        UpToDate,
        Available,
        Failed,
        Downloading,
        Started,
    }

    /// <summary>
    /// Looks for a new version at the address in the assembly metadata ("UpdateServer"): a JSON
    /// {"version":"x.y.z","url":"…"}; installing downloads the installer at url and starts it.
    /// </summary>
    public sealed class UpdateChecker
    {
        /// <summary>
        /// Guards State, Error, LatestVersion and _url together.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Installer address from the last check, possibly relative to ServerUrl.
        /// </summary>
        private string _url;

        public UpdateChecker()
        {
            ServerUrl = ReadServerUrl();
            State = IsConfigured ? UpdateState.UpToDate : UpdateState.NotConfigured;
        }

        public string ServerUrl { get; }
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl);
        public UpdateState State { get; private set; }
        public bool IsBusy => State == UpdateState.Checking || State == UpdateState.Downloading;
        public string LatestVersion { get; private set; } = "";
        public string Error { get; private set; } = "";

        /// <summary>Raised after every state change, on the worker's thread.</summary>
        public event Action Changed;

        public async Task CheckAsync()
        {
            if (!Begin(UpdateState.Checking, null)) return;
            try
            {
                JObject info = JObject.Parse(await GetStringAsync(ServerUrl).ConfigureAwait(false));
                string version = ((string)info["version"] ?? "").Trim();
                // An unparsable version counts as not newer, so the state becomes UpToDate while
                // LatestVersion still shows the text received.
                bool newer = Version.TryParse(version, out Version latest) && Normalize(latest) > Normalize(Current);
                lock (_lock)
                {
                    LatestVersion = version;
                    _url = (string)info["url"];
                }
                SetState(newer ? UpdateState.Available : UpdateState.UpToDate, "");
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is Newtonsoft.Json.JsonException
                || ex is UriFormatException || ex is NotSupportedException || ex is InvalidCastException)
            {
                SetState(UpdateState.Failed, ex.Message);
            }
        }

        public async Task InstallAsync()
        {
            if (!Begin(UpdateState.Downloading, UpdateState.Available)) return;
            try
            {
                // A relative url is resolved against ServerUrl, so "setup.exe" replaces the last
                // segment of the server path; an absolute url is used as it is.
                Uri source = new Uri(new Uri(ServerUrl), _url);
                string name = Path.GetFileName(source.LocalPath);
                // The download goes to the temp folder under the url's file name, or
                // ApexWatchSetup.exe when the path ends without one.
                string file = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "ApexWatchSetup.exe" : name);
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "ApexWatch-Plugin/" + Current.ToString(3);
                    await client.DownloadFileTaskAsync(source, file).ConfigureAwait(false);
                }
                PluginLog.Info("Update " + LatestVersion + " downloaded: starting the installer.");
                // The installer closes and restarts SimHub itself.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                SetState(UpdateState.Started, "");
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is UriFormatException
                || ex is ArgumentException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                SetState(UpdateState.Failed, ex.Message);
            }
        }

        /// <summary>Moves to a busy state unless unconfigured, already busy, or not in the required state.</summary>
        private bool Begin(UpdateState busy, UpdateState? required)
        {
            lock (_lock)
            {
                // The check and the switch to busy happen under one lock, so two concurrent calls
                // cannot both start.
                if (!IsConfigured || IsBusy || (required.HasValue && State != required.Value)) return false;
                State = busy;
                Error = "";
            }
            RaiseChanged();
            return true;
        }

        private void SetState(UpdateState state, string error)
        {
            lock (_lock)
            {
                State = state;
                Error = error ?? "";
            }
            if (state == UpdateState.Failed) PluginLog.Warn("Update: " + error);
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            // A throwing subscriber is logged and swallowed so it cannot escape into the check or
            // install task.
            try { Changed?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("Update change handler: " + ex.Message); }
        }

        /// <summary>
        /// The running version (ApexWatchPlugin.Version in full): read from this assembly, so the
        /// check does not load the WPF plugin class.
        /// </summary>
        private static Version Current => typeof(UpdateChecker).Assembly.GetName().Version;

        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        /// <summary>A GET set up as the licence service's requests.</summary>
        private static async Task<string> GetStringAsync(string url)
        {
            // The flag is OR-ed into a process-wide setting: it adds TLS 1.2 for every later
            // request in the process and removes no other protocol.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.Timeout = 20000;
            req.UserAgent = "ApexWatch-Plugin/" + Current.ToString(3);
            using (HttpWebResponse response = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        private static string ReadServerUrl()
        {
            // The first metadata entry keyed UpdateServer wins, trimmed; without one the checker
            // stays NotConfigured.
            foreach (System.Reflection.AssemblyMetadataAttribute attr in
                Attribute.GetCustomAttributes(typeof(UpdateChecker).Assembly, typeof(System.Reflection.AssemblyMetadataAttribute)))
                if (attr.Key == "UpdateServer") return (attr.Value ?? "").Trim();
            return "";
        }
    }
}
