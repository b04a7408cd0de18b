using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace FenvaRia.ApexWatch.Core.Security
{
    /// <summary>Dati certificati dal token.</summary>
    public sealed class LicenseInfo
    {
        public string Code;        // il codice in forma canonica AW-XXXX-XXXX-XXXX
        public string Product;     // "plugin"
        public string DeviceId;    // PC-XXXXXXXXXXXXXXXX
        public string Holder;      // nome del titolare
        public DateTime IssuedUtc; // dal certificato
        public DateTime ExpiresUtc;
        /// <summary>Scadenza della licenza (DateTime.MinValue se non indicata).</summary>
        public DateTime LicenseExpiresUtc;
    }

    /// <summary>
    /// Il token è «dati.firma» in base64url; i dati sono
    /// «AWL1|codice|prodotto|dispositivo|titolare|rilascio|scadenza|scadenza licenza»
    /// (date in secondi Unix). La firma RSA‑SHA256 la verifica la chiave pubblica
    /// incorporata in questo file: un token per un altro prodotto o un altro PC
    /// non passa.
    /// </summary>
    public static class LicenseToken
    {
        // Modulo della chiave pubblica RSA-2048, in esadecimale.
        private const string ModulusHex =
            "ce9d6015145a5ff60b588688a79c6213986d1b19ddf299863a4e847a8a42c32f" +
            "4158d1c32288b2e71a6113dfc71d57d3e7d8f7e019f0520258909518162a6930" +
            "812760d13f8006fcabed100c73219a603cd3d2ebae008db486e11bb5b9f214fc" +
            "e69742c98eac1d17106bb0791c7ae545f0c1384d2d7699918926cc0c37220cd8" +
            "6864f646fff1ef0738e95be786c70a31bd25c6d716d96efa47d9f5b1f1022893" +
            "029a930bf28c78f816e73ba3cfa34271f8cafe74df99fb826c8a525c42660d3e" +
            "ef6e75c4972be2c41f25cc0b6250c876c84d39fd7f74220dbe913e41dedba794" +
            "5e3b76c0aa073c82505f3788f39eadadd2b076f6bd22efa7cbefad6c543d6d4f";
        private const int Exponent = 65537;

        /// <summary>
        /// Verifica firma + prodotto + dispositivo + scadenza rispetto all'ora UTC
        /// indicata.
        /// </summary>
        public static LicenseInfo Verify(string token, string product, string deviceId, DateTime nowUtc)
        {
            // A missing or malformed token gives null rather than an exception, so callers only
            // test for null.
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            // A valid token contains exactly one dot, between the data and the signature.
            string[] outer = token.Trim().Split('.');
            if (outer.Length != 2)
            {
                return null;
            }
            byte[] data;
            byte[] signature;
            try
            {
                data = FromBase64Url(outer[0]);
                signature = FromBase64Url(outer[1]);
            }
            catch (FormatException)
            {
                return null;
            }
            // The signature is checked before the payload is parsed, so no unsigned field is ever
            // read.
            if (!VerifySignature(data, signature))
            {
                return null;
            }
            string[] parts = Encoding.UTF8.GetString(data).Split('|');
            // There must be exactly eight fields. A field that contains '|' changes the count, and
            // the token is then refused.
            if (parts.Length != 8 || parts[0] != "AWL1")
            {
                return null;
            }
            // Exact ordinal comparison, so product and device id must match the signed text
            // character for character.
            if (parts[2] != product || parts[3] != deviceId)
            {
                // Token valido, ma per un altro prodotto o un altro PC.
                return null;
            }
            long issued, expires, licenseExpires;
            if (!long.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out issued)
                || !long.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out expires)
                || !long.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out licenseExpires))
            {
                return null;
            }
            LicenseInfo info = new LicenseInfo
            {
                Code = parts[1],
                Product = parts[2],
                DeviceId = parts[3],
                Holder = parts[4],
                IssuedUtc = FromUnix(issued),
                ExpiresUtc = FromUnix(expires),
                LicenseExpiresUtc = licenseExpires > 0 ? FromUnix(licenseExpires) : DateTime.MinValue
            };
            // Un certificato emesso più di un giorno nel futuro, o già scaduto,
            // non vale.
            if (info.IssuedUtc > nowUtc.AddDays(1) || nowUtc >= info.ExpiresUtc)
            {
                return null;
            }
            return info;
        }

        private static DateTime FromUnix(long s)
        {
            // Unix seconds to a UTC DateTime; for example, 86400 gives 1970-01-02 00:00 UTC.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s);
        }

        public static byte[] FromBase64Url(string s)
        {
            // Turns base64url into standard base64 and then restores the padding; a 22-character
            // string (22 % 4 = 2) gets "==".
            string t = s.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=');
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                // A remainder of 1 cannot encode a whole number of bytes.
                case 1: throw new FormatException("base64"); // mai valido
            }
            return Convert.FromBase64String(t);
        }

        /// <summary>RSA-PKCS#1 v1.5 con SHA-256.</summary>
        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            try
            {
                byte[] modulus = HexToBytes(ModulusHex);
                // RSAParameters expects big-endian bytes, matching the Exponent constant.
                byte[] exponent = new byte[] { 0x01, 0x00, 0x01 }; // 65537, big-endian
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
                    // PKCS#1 v1.5 verification over a SHA-256 digest. Any CryptographicException
                    // counts as a failed check.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // Two hex digits per byte; for example, the 512-digit modulus gives 256 bytes.
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = byte.Parse(hex.Substring(i * 2, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return result;
        }
    }

    /// <summary>
    /// La licenza è salvata in licenza.dat, su due righe: il codice e il token
    /// ricevuto dal server. Un file copiato da un altro PC, manomesso o scaduto
    /// non vale.
    /// </summary>
    public sealed class LicenseService
    {
        public const string Product = "plugin";

        public string Code { get; private set; }
        public LicenseStatus Status { get; private set; }
        public string LastError { get; private set; }

        public LicenseService(string folder)
        {
            FilePath = Path.Combine(folder, "licenza.dat");
            DeviceId = ComputeDeviceId();
            ServerUrl = ReadServerUrl();
            // In the free edition Status keeps the enum default and is never consulted, because
            // IsUsable short-circuits.
            Status = Edition.Licensed ? LicenseStatus.NotActivated : default(LicenseStatus);
            Code = "";
            LastError = "";
        }

        public string FilePath { get; }
        public string DeviceId { get; }
        public string ServerUrl { get; }
        public LicenseInfo Info { get; private set; }

        private bool _busy;
        private readonly object _lock = new object();
        /// <summary>
        /// True only while CallAsync talks to the server; RefreshIfNeeded skips its attempt while
        /// it is set.
        /// </summary>
        public bool IsBusy { get { lock (_lock) { return _busy; } } }

        /// <summary>Vero se il plugin è utilizzabile: edizione libera o licenza attiva.</summary>
        public bool IsUsable { get { return !Edition.Licensed || Status == LicenseStatus.Active; } }

        /// <summary>Notifica gli abbonati (la finestra) quando lo stato della licenza cambia.</summary>
        public event Action Changed;

        /// <summary>Prima lettura (e verifica locale). Nessun blocco se la licenza non quadra.</summary>
        public void Load()
        {
            if (!Edition.Licensed)
            {
                return;
            }
            try
            {
                if (File.Exists(FilePath))
                {
                    // Line one holds the code and line two the token; a missing line counts as
                    // empty.
                    string[] lines = File.ReadAllLines(FilePath);
                    Code = lines.Length > 0 ? lines[0].Trim() : "";
                    string token = lines.Length > 1 ? lines[1].Trim() : "";
                    Apply(token, false);
                    // Token presente ma rifiutato (scaduto, manomesso o di un
                    // altro PC).
                    if (Info == null && !string.IsNullOrEmpty(token))
                    {
                        // Marks a stored token that was refused as Expired, so it is shown apart
                        // from a code that was never activated.
                        Status = LicenseStatus.Expired;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("License file not readable: " + ex.Message);
            }
        }

        /// <summary>Verifica e applica un token (appena ricevuto dal server, o letto dal file).</summary>
        private bool Apply(string token, bool save)
        {
            LicenseInfo info = LicenseToken.Verify(token, Product, DeviceId, DateTime.UtcNow);
            Info = info;
            // With no valid token, Status is NotActivated when no code is stored and Invalid
            // otherwise.
            Status = info != null ? LicenseStatus.Active
                : (string.IsNullOrEmpty(Code) ? LicenseStatus.NotActivated : LicenseStatus.Invalid);
            if (save)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // A refused token is written as an empty second line, so the code survives on
                    // disk without a usable token.
                    File.WriteAllLines(FilePath, new[] { Code, info != null ? token : "" });
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("License file not saved: " + ex.Message);
                }
            }
            return info != null;
        }

        /// <summary>
        /// Forma canonica "AW-XXXX-XXXX-XXXX": accetta il codice con o senza il
        /// prefisso "AW" e ignora maiuscole/minuscole e separatori.
        /// Ciò che non è un codice valido torna vuoto.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            string chars = new string((code ?? "").ToUpperInvariant()
                .Where(char.IsLetterOrDigit).ToArray());
            // A 14-character input that starts with AW loses the prefix. For example, "aw-1234
            // 5678 abcd" becomes "AW-1234-5678-ABCD". A 12-character input is kept whole even if
            // it starts with AW.
            if (chars.Length == 14 && chars.StartsWith("AW", StringComparison.Ordinal))
            {
                chars = chars.Substring(2);
            }
            if (chars.Length != 12)
            {
                return "";
            }
            return "AW-" + chars.Substring(0, 4) + "-" + chars.Substring(4, 4) + "-" + chars.Substring(8, 4);
        }

        /// <summary>
        /// Attiva (o cambia) il codice su questo PC. Ritorna null in caso di
        /// successo, altrimenti una frase pronta da mostrare nella finestra.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ActivateAsync(string rawCode)
        {
            string code = NormalizeCode(rawCode);
            if (code.Length == 0)
            {
                return Loc.T("lic_err_format");
            }
            CallResult r = await CallAsync("activate", code).ConfigureAwait(false);
            if (r.Error != null)
            {
                // A definitive rejection wipes the stored token only when it concerns the code
                // already saved. A rejected different code leaves the current licence alone.
                if (r.Rejected && code == Code)
                {
                    ApplyRejection(r);
                }
                return r.Error;
            }
            lock (_lock)
            {
                // Code must be set before Apply, because Apply derives Status from it and writes
                // it to the file.
                Code = code;
                if (!Apply(r.Token, true))
                {
                    return Loc.T("lic_err_signature");
                }
                LastError = "";
            }
            // Only the first seven characters ("AW-XXXX") are logged.
            PluginLog.Info("License activated (" + code.Substring(0, 7) + "…, " + Info.Holder + ")");
            RaiseChanged();
            return null;
        }

        /// <summary>
        /// Installazione nuova / impostazioni perse: se il PC era già attivato il
        /// server lo sa e ridà il token. Una sola richiesta, nessun messaggio
        /// all'utente se non c'è nulla da ripristinare.
        /// </summary>
        public void RestoreIfNeeded()
        {
            // Runs only when no code is stored and a server is configured.
            if (!Edition.Licensed || !string.IsNullOrEmpty(Code) || string.IsNullOrWhiteSpace(ServerUrl))
            {
                return;
            }
            System.Threading.Tasks.Task.Run(async () =>
            {
                CallResult r = await CallAsync("restore", "").ConfigureAwait(false);
                if (r.Token == null)
                {
                    return;
                }
                bool restored = false;
                lock (_lock)
                {
                    LicenseInfo restoredInfo = LicenseToken.Verify(r.Token, Product, DeviceId, DateTime.UtcNow);
                    // Code is checked again inside the lock, because an activation may have
                    // finished while the request was pending; a restore never overwrites it.
                    if (restoredInfo != null && string.IsNullOrEmpty(Code))
                    {
                        Code = restoredInfo.Code;
                        restored = Apply(r.Token, true);
                        LastError = "";
                    }
                }
                if (restored)
                {
                    PluginLog.Info("License restored from the server for this PC.");
                    RaiseChanged();
                }
            });
        }

        /// <summary>
        /// Libera la licenza su questo PC. In ogni caso il codice salvato qui si
        /// cancella; ritorna l'eventuale errore del server.
        /// </summary>
        public async System.Threading.Tasks.Task<string> DeactivateAsync()
        {
            string code = Code;
            string error = null;
            if (!string.IsNullOrEmpty(code))
            {
                // Anche se il server non risponde il codice locale si cancella lo
                // stesso.
                error = (await CallAsync("deactivate", code).ConfigureAwait(false)).Error;
            }
            lock (_lock)
            {
                Code = "";
                // An empty token makes Apply set NotActivated and write both lines empty.
                Apply("", true);
            }
            RaiseChanged();
            return error;
        }

        private static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(24);
        private DateTime _lastRefreshAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Chiede al server un token aggiornato quando quello attuale ha più di
        /// RefreshAfter (al massimo un tentativo all'ora).
        /// </summary>
        public void RefreshIfNeeded()
        {
            if (!Edition.Licensed || string.IsNullOrEmpty(Code))
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            LicenseInfo info = Info;
            // Token rilasciato da meno di RefreshAfter: niente richieste.
            if (info != null && (now - info.IssuedUtc) < RefreshAfter)
            {
                return;
            }
            lock (_lock)
            {
                // The timestamp is set before the request, so failed attempts also count toward
                // the one-per-hour limit.
                if (_busy || (now - _lastRefreshAttemptUtc) < TimeSpan.FromHours(1))
                {
                    return;
                }
                _lastRefreshAttemptUtc = now;
            }
            System.Threading.Tasks.Task.Run(async () =>
            {
                CallResult r = await CallAsync("check", Code).ConfigureAwait(false);
                if (r.Token != null)
                {
                    lock (_lock)
                    {
                        Apply(r.Token, true);
                    }
                    RaiseChanged();
                }
                else if (r.Rejected)
                {
                    ApplyRejection(r);
                }
                else if (Info != null && DateTime.UtcNow >= Info.ExpiresUtc)
                {
                    // Server non raggiunto e token scaduto.
                    lock (_lock)
                    {
                        Info = null;
                        Status = LicenseStatus.Expired;
                    }
                    RaiseChanged();
                }
            });
        }

        /// <summary>
        /// Rifiuto definitivo dal server: via il token dalla memoria e dal disco,
        /// il codice resta.
        /// </summary>
        private void ApplyRejection(CallResult result)
        {
            lock (_lock)
            {
                Status = result.Status;
                Info = null;
                LastError = result.Error;
                try
                {
                    // Only the token line is blanked, so the code remains on disk.
                    File.WriteAllLines(FilePath, new[] { Code, "" });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
            PluginLog.Warn("License rejected by the server: " + result.Error);
            RaiseChanged();
        }

        /// <summary>Segna la licenza come scaduta quando il token in memoria è scaduto.</summary>
        public void CheckExpiry()
        {
            LicenseInfo info = Info;
            if (Edition.Licensed && info != null && DateTime.UtcNow >= info.ExpiresUtc)
            {
                lock (_lock)
                {
                    Info = null;
                    Status = LicenseStatus.Expired;
                }
                RaiseChanged();
            }
        }

        /// <summary>La finestra aperta vede lo stato appena cambiato.</summary>
        private void RaiseChanged()
        {
            try
            {
                // Handlers run on the calling thread, which may be a thread-pool thread. An
                // exception in a handler is logged and not rethrown.
                if (Changed != null)
                {
                    Changed();
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("License change handler: " + ex.Message);
            }
        }

        /// <summary>Risultato di una chiamata al server: token da salvare, oppure un errore già pronto da mostrare (e se era una bocciatura definitiva della licenza).</summary>
        private sealed class CallResult
        {
            public string Token;          // solo activate/restore/check
            public string Error;          // null = andato a buon fine
            public bool Rejected;         // true = la licenza non vale più, non un problema di rete
            public LicenseStatus Status = LicenseStatus.Invalid;
        }

        private async System.Threading.Tasks.Task<CallResult> CallAsync(string action, string code)
        {
            CallResult r = new CallResult();
            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                r.Error = Loc.T("lic_err_no_server");
                return r;
            }
            lock (_lock)
            {
                _busy = true;
            }
            // Raised so the window can show the busy state while the request runs.
            RaiseChanged();
            try
            {
                string url = ServerUrl
                    + (ServerUrl.Contains("?") ? "&" : "?")
                    + "a=" + action
                    + "&code=" + Uri.EscapeDataString(code)
                    + "&p=plugin"
                    + "&dev=" + Uri.EscapeDataString(DeviceId)
                    + "&name=" + Uri.EscapeDataString(Environment.MachineName)
                    + "&v=" + Uri.EscapeDataString(ApexWatchPlugin.Version);
                // The OR adds TLS 1.2 without removing the other protocols; the setting applies to
                // the whole process.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                req.AllowAutoRedirect = true;
                req.Timeout = 20000;
                req.UserAgent = "ApexWatch-Plugin/" + ApexWatchPlugin.Version;
                string body;
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)(await req.GetResponseAsync().ConfigureAwait(false)))
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync().ConfigureAwait(false);
                }
                Newtonsoft.Json.Linq.JObject obj;
                try
                {
                    obj = Newtonsoft.Json.Linq.JObject.Parse(body);
                }
                catch (Exception)
                {
                    r.Error = Loc.T("lic_err_server");
                    return r;
                }
                if ((bool?)obj["ok"] == true)
                {
                    r.Token = (string)obj["token"];
                    // Only deactivate may succeed without a token.
                    if (action != "deactivate" && string.IsNullOrEmpty(r.Token))
                    {
                        r.Error = Loc.T("lic_err_server");
                    }
                    return r;
                }
                string err = (string)obj["err"] ?? "";
                // Only these four errors mark the licence as gone. "limit", unknown errors and
                // network failures are treated as transient.
                r.Rejected = err == "invalid" || err == "revoked" || err == "expired" || err == "not_activated";
                switch (err)
                {
                    case "invalid":
                        r.Error = Loc.T("lic_err_invalid");
                        r.Status = LicenseStatus.Invalid;
                        break;
                    case "revoked":
                        r.Error = Loc.T("lic_err_revoked");
                        r.Status = LicenseStatus.Revoked;
                        break;
                    case "expired":
                        r.Error = Loc.T("lic_err_expired");
                        r.Status = LicenseStatus.LicenseExpired;
                        break;
                    case "not_activated":
                        r.Error = Loc.T("lic_err_removed");
                        r.Status = LicenseStatus.NotActivated;
                        break;
                    case "limit":
                        // If "max" is missing, the message shows 0.
                        r.Error = Loc.F("lic_err_limit_fmt", (int?)obj["max"] ?? 0);
                        break;
                    default:
                        r.Error = Loc.T("lic_err_server");
                        break;
                }
                return r;
            }
            catch (Exception ex) when (ex is System.Net.WebException || ex is IOException
                || ex is NotSupportedException || ex is UriFormatException)
            {
                r.Error = Loc.F("lic_err_network_fmt", ex.Message);
                return r;
            }
            finally
            {
                // Busy is cleared on every path, including early returns and exceptions.
                lock (_lock)
                {
                    _busy = false;
                }
                RaiseChanged();
            }
        }

        /// <summary>
        /// MachineGuid di Windows, hashato e accorciato: così il server non riceve
        /// mai l'identificativo vero della macchina, ma riconosce lo stesso PC ad
        /// ogni collegamento.
        /// </summary>
        private static string ComputeDeviceId()
        {
            string machineGuid = null;
            try
            {
                // The 64-bit registry view makes a 32-bit process read the same MachineGuid as a
                // 64-bit one.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    machineGuid = key != null ? key.GetValue("MachineGuid") as string : null;
                }
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                // Fallback when the registry value is unavailable. The id then changes if the
                // machine or user is renamed.
                machineGuid = Environment.MachineName + "|" + Environment.UserName;
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "apexwatch-device|" + machineGuid.Trim().ToLowerInvariant()));
                // Forma del DeviceId: "PC-XXXXXXXXXXXXXXXX".
                return "PC-" + OfficialApp.ToHex(hash).Substring(0, 16).ToUpperInvariant();
            }
        }

        /// <summary>URL del servizio licenze, dai metadati dell'assembly ("LicenseServer").</summary>
        private static string ReadServerUrl()
        {
            try
            {
                foreach (System.Reflection.AssemblyMetadataAttribute attr in
                    System.Attribute.GetCustomAttributes(typeof(LicenseService).Assembly,
                    typeof(System.Reflection.AssemblyMetadataAttribute)))
                {
                    // The first attribute with this key wins, and a null value becomes an empty
                    // string.
                    if (attr.Key == "LicenseServer")
                    {
                        return (attr.Value ?? "").Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
