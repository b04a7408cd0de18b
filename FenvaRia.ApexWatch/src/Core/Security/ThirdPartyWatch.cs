/*
 * Accepts heart-rate readings posted as JSON. Parse reads and range-checks the fields, then
 * matches sig against an HMAC-SHA256 of the pipe-joined Message text under tag "v1" or "v1s". The
 * tag that matches decides what is required next: a per-device license token for v1, or a licensed
 * receiver for v1s. A clock-window check and a per-device stamp kept in the shared LastStamp
 * dictionary under Sync reject stale or repeated readings. Every failure returns null and sets
 * error to a short code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Core.Security
{
    // Ingresso per dispositivi terzi (Garmin, Amazfit, altri integratori): letture di
    // frequenza cardiaca firmate con HMAC, con controllo di orario e anti-replay.
    public static class ThirdPartyWatch
    {
        public const string Path = "/vitals";

        private static readonly byte[] Key =
            Hex("0000000000000000000000000000000000000000000000000000000000000000");
        /// <summary>
        /// A reading is rejected when its t differs from the server clock by more than this many
        /// seconds, in either direction.
        /// </summary>
        private const long MaxClockSkewSeconds = 600;

        /// <summary>
        /// Maps "src:id" to the highest stamp accepted so far; it is shared by all callers and
        /// touched only inside lock (Sync).
        /// </summary>
        static readonly Dictionary<string, long> LastStamp = new Dictionary<string, long>();
        static readonly object Sync = new object();

        public static string Message(string src, string id, int hr, bool contact,
            int bat, long t, long seq)
        { return Message("v1", src, id, hr, contact, bat, t, seq); }
        /// <summary>
        /// The signed text is a fixed prefix and the fields joined by '|', with numbers formatted
        /// invariantly. For example, v1, garmin, A1, hr 72, contact true, bat 80, t 1000, seq 5
        /// gives "apexwatch-tp|v1|garmin|A1|72|1|80|1000|5".
        /// </summary>
        public static string Message(string ver, string src, string id, int hr,
            bool contact, int bat, long t, long seq) { return string.Join("|", new string[]{"apexwatch-tp",
                ver, src, id, hr.ToString(CultureInfo.InvariantCulture), contact ? "1" : "0",
                bat.ToString(CultureInfo.InvariantCulture), t.ToString(CultureInfo.InvariantCulture),
                seq.ToString(CultureInfo.InvariantCulture) });
        }

        public sealed class Reading
        {
            public string Source, Id, Device, Via;
            public int HeartRate;
            public bool Contact;
            public int Battery = -1;   // 0..100 se riportata, altrimenti sconosciuta

            /// <summary>
            /// Same "src:id" format as the LastStamp key.
            /// </summary>
            public string DeviceKey { get { return Source + ":" + Id; } }
            public string Brand
            {
                get
                {
                    // Known sources get a display name; any other source string is returned as is.
                    switch (Source) { case "garmin": return "Garmin"; case "amazfit": return "Amazfit"; }
                    return Source;
                }
            }
        }

        public static Reading Parse(string json, out string error)
        {
            error = null;
            JObject o;
            try { o = JObject.Parse(json); }
            catch { error = "json"; return null; }
            try
            {
                // A missing v casts to null and fails here; a non-numeric v throws and ends up as
                // "fields".
                if ((int?)o["v"] != 1) { error = "version"; return null; }
                // src is lowercased and id uppercased before signing, so a sender must compute the
                // HMAC over these normalised forms.
                string src = ((string)o["src"] ?? "").Trim().ToLowerInvariant();
                string id = ((string)o["id"] ?? "").Trim().ToUpperInvariant();
                string dev = ((string)o["device"] ?? "").Trim();
                int hr = (int?)o["hr"] ?? 0;
                // When contact is absent it defaults to true exactly when hr is positive.
                bool contact = (bool?)o["contact"] ?? (hr > 0);
                int bat = (int?)o["bat"] ?? -1;
                long t = (long?)o["t"] ?? 0, seq = (long?)o["seq"] ?? 0;
                string sig = ((string)o["sig"] ?? "").Trim().ToLowerInvariant();
                string lic = ((string)o["lic"] ?? "").Trim();

                // sig must be exactly 64 characters, matching the lowercase hex that ToHex output
                // is compared against.
                if (src.Length == 0 || src.Length > 16 || id.Length == 0 || id.Length > 32
                    || sig.Length != 64) { error = "fields"; return null; }
                if (hr < 0 || hr > 255) { error = "hr"; return null; }

                // Firma HMAC: v1 richiede un token di licenza del dispositivo,
                // v1s richiede un ricevitore licenziato.
                string domain = null;
                using (var hm = new HMACSHA256(Key))
                {
                    // Both tags are tried with the same HMAC instance. contact and bat are signed
                    // as received, before the clamping done when the Reading is built.
                    if (FixedEquals(OfficialApp.ToHex(hm.ComputeHash(Encoding.UTF8.GetBytes(
                            Message("v1", src, id, hr, contact, bat, t, seq)))), sig))
                        domain = "v1";
                    else if (FixedEquals(OfficialApp.ToHex(hm.ComputeHash(Encoding.UTF8.GetBytes(
                            Message("v1s", src, id, hr, contact, bat, t, seq)))), sig))
                        domain = "v1s";
                }
                if (domain == null) { error = "sig"; return null; }

                // Anti-replay: il contatore deve muoversi e l'orario deve essere vicino.
                // Senza questi controlli basterebbe registrare una lettura vera e rilanciarla.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Example: with now = 1000 and t = 300 the gap is 700 > 600, so the reading is
                // rejected.
                if (Math.Abs(now - t) > MaxClockSkewSeconds) { error = "time"; return null; }

                if (domain == "v1")
                {
                    // v1 needs a non-empty lic that LicenseToken.Verify accepts for "watch" and
                    // the derived device ID; a null result counts as rejection.
                    if (lic.Length == 0 || LicenseToken.Verify(lic, "watch",
                            LicenseDeviceId(src, id), DateTime.UtcNow) == null)
                    { error = "license"; return null; }
                }
                else
                {
                    bool licensed;
                    // Any exception from the receiver check counts as unlicensed.
                    try { licensed = OfficialApp.ReceiverLicensed(); } catch { licensed = false; }
                    if (!licensed) { error = "license_required"; return null; }
                }
                // Folds time and counter into one ordered number: t = 1000, seq = 7 gives
                // 100000007. Only the last five digits of seq count, so seq 100007 gives the same
                // stamp.
                long stamp = t * 100000 + seq % 100000;
                lock (Sync)
                {
                    long prev;
                    string key = src + ":" + id;
                    // A stamp at or below the last accepted one for the device is refused. A stamp
                    // is recorded only after the signature, time and license checks have passed.
                    if (LastStamp.TryGetValue(key, out prev) && stamp <= prev) { error = "replay"; return null; }
                    LastStamp[key] = stamp;
                }

                // The device name is not part of the signed text and is cut to 48 characters.
                if (dev.Length > 48) dev = dev.Substring(0, 48);
                // Contact is forced false when hr is 0, and a battery outside 0..100 becomes −1.
                return new Reading { Source = src, Id = id, Device = dev, HeartRate = hr,
                                    Contact = contact && hr > 0,
                                    Battery = bat >= 0 && bat <= 100 ? bat : -1 };
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException
                || e is OverflowException || e is ArgumentException)
            { error = "fields"; return null; }
        }

        // ID derivato per la licenza: GAR-<id> / AMZ-<id> / TPW-<id>.
        public static string LicenseDeviceId(string src, string id)
        {
            // Example: "garmin" with id "A1" gives "GAR-A1"; any unlisted source uses TPW.
            return (src == "garmin" ? "GAR" : src == "amazfit" ? "AMZ" : "TPW") + "-" + id;
        }

        static bool FixedEquals(string a, string b)
        {
            // A length mismatch returns at once; otherwise every character pair is XORed into d,
            // so the loop always runs the full length.
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        internal static byte[] Hex(string s)
        {
            // Two hex digits make one byte; an odd trailing digit is dropped, and a non-hex pair
            // throws FormatException.
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture);
            return b;
        }
    }
}
