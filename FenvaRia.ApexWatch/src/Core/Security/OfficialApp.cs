using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using FenvaRia.ApexWatch.Core.Security;

namespace FenvaRia.ApexWatch.Core.Security
{
    /// <summary>
    /// Verifica che un watch sia stato autenticato dall'app ufficiale: l'app firma
    /// (ECDSA P-256 su SHA-256) un testo con il numero casuale scelto dal plugin e
    /// l'identificativo del watch; il plugin verifica la firma con la chiave
    /// pubblica qui sotto.
    /// </summary>
    public static class OfficialApp
    {
        /// <summary>
        /// Chiave pubblica di verifica (P-256).
        /// </summary>
        private static readonly BigInteger Qx = P256.Hex("91946476893deef5795e0ce0c1e3734b9c3a94e8ca9544ab81c8cfb62f7d747c");
        private static readonly BigInteger Qy = P256.Hex("e0b70a27435bccd7c2a1e02ea2fdb47191a8455ce4dd34df9c84853d6f19f677");

        /// <summary>Lunghezza del numero casuale mandato al watch: 16 byte.</summary>
        public const int NonceSize = 16;

        public static byte[] NewNonce()
        {
            byte[] nonce = new byte[NonceSize];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(nonce);
            }
            return nonce;
        }

        public static string ToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Il testo che l'app firma e che il plugin verifica: numero casuale in
        /// esadecimale minuscolo, identificativo del watch in esadecimale maiuscolo.
        /// </summary>
        public static string Message(byte[] nonce, uint watchId)
        {
            // For example, watchId 0x1A gives "0000001A", and a 16-byte nonce gives 32 lowercase
            // hex characters.
            return "apexwatch-auth|v1|" + ToHex(nonce) + "|" + watchId.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Verifica la firma (64 byte, R||S) rispetto al numero mandato al watch e
        /// al suo identificativo.
        /// </summary>
        public static bool Verify(byte[] nonce, uint watchId, byte[] signature)
        {
            return VerifyText(Message(nonce, watchId), nonce, signature);
        }

         /// <summary>Risultato del controllo del watch.</summary>
        public enum WatchCheck { /// <summary>Non accettato: firma o formato non validi; il watch va ignorato.</summary>
Rejected, /// <summary>Dispositivo riconosciuto.</summary>
Official, /// <summary>Firma «Store» valida con una licenza del plugin valida.</summary>
Store, /// <summary>Store senza una licenza del plugin valida: il watch viene ignorato.</summary>
StoreNeedsLicense }

        /// <summary>
        /// Firma ufficiale, oppure firma della variante «Store» (testo "v1s"),
        /// accettata solo con una licenza del plugin valida.
        /// </summary>
        public static WatchCheck Check(byte[] nonce, uint watchId, byte[] signature)
        {
            // The official signature is tried first; the Store variant is checked only when it
            // fails.
            if (Verify(nonce, watchId, signature))
            {
                return WatchCheck.Official;
            }
            // A null nonce is replaced only to build the text; VerifyText still rejects it.
            string storeText = "apexwatch-auth|v1s|" + ToHex(nonce ?? new byte[0]) + "|"
                + watchId.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            if (!VerifyText(storeText, nonce, signature))
            {
                return WatchCheck.Rejected;
            }
            bool licensed;
            try
            {
                // A handler that throws counts as unlicensed.
                licensed = ReceiverLicensed();
            }
            catch (Exception)
            {
                licensed = false;
            }
            return licensed ? WatchCheck.Store : WatchCheck.StoreNeedsLicense;
        }

        private static bool VerifyText(string text, byte[] nonce, byte[] signature)
        {
            try
            {
                // Sizes are checked before hashing. The 64 bytes are R and S, 32 bytes each.
                if (nonce == null || nonce.Length != NonceSize
                    || signature == null || signature.Length != 64)
                {
                    return false;
                }
                byte[] hash;
                using (SHA256 sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                }
                return P256.Verify(hash, signature, Qx, Qy);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// «C'è una licenza valida di questo plugin su questo PC». Impostata dal
        /// plugin; il default nega.
        /// </summary>
        public static Func<bool> ReceiverLicensed = () => false;
    }
}
