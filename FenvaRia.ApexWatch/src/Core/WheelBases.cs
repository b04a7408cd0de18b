/*
 * Holds two lookup tables: the wheel bases with their maximum torque in Nm, and the constants for
 * the link between the watch and the plugin. A caller resolves the torque to use by passing a
 * wheel-base id to MaxNmOf. MaxNmOf looks the id up through Find, a case-insensitive scan of All,
 * and falls back to a user value or a default when the table has no answer. FormatNm then prints
 * that torque without spurious decimals. WvProtocol supplies the ports, discovery strings, BLE
 * UUIDs, address formatting and inactivity timeouts shared by the discovery, WiFi and BLE code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// The order of All is the order the entries are listed in. The custom entry is kept last,
    /// after the alphabetical list of real bases.
    /// </summary>
    public static class WheelBases
    {
        /// <summary>
        /// Basi di ruota note con la loro coppia massima (Nm); l'ultima voce è
        /// quella personalizzata.
        /// </summary>
        public static readonly IList<WheelBase> All = new List<WheelBase>
        {
            new WheelBase("Accuforce Pro", 12, false),
            new WheelBase("Asetek DD5.5", 5.5, false),
            new WheelBase("Asetek Forte", 18, false),
            new WheelBase("Asetek Invicta", 27, false),
            new WheelBase("Asetek La Prima", 12, false),
            new WheelBase("Cammus C5", 5, false),
            new WheelBase("Cammus C12", 12, false),
            new WheelBase("Cammus C15", 15, false),
            new WheelBase("Fanatec ClubSport DD", 12, false),
            new WheelBase("Fanatec ClubSport DD+", 18, false),
            new WheelBase("Fanatec ClubSport Wheel Base V2 / V2.5", 8, false),
            new WheelBase("Fanatec CSL DD", 5, false),
            new WheelBase("Fanatec CSL DD (Boost Kit)", 8, false),
            new WheelBase("Fanatec CSL Elite", 6, false),
            new WheelBase("Fanatec CSW v1", 4.8, false),
            new WheelBase("Fanatec Gran Turismo DD Extreme", 18, false),
            new WheelBase("Fanatec Gran Turismo DD Pro", 8, false),
            new WheelBase("Fanatec GT3 v2", 2.6, false),
            new WheelBase("Fanatec Podium DD (2026)", 25, false),
            new WheelBase("Fanatec Podium DD1", 20, false),
            new WheelBase("Fanatec Podium DD2", 25, false),
            new WheelBase("Logitech DFGT", 2.5, false),
            new WheelBase("Logitech G25", 2.5, false),
            new WheelBase("Logitech G27", 2.3, false),
            new WheelBase("Logitech G29", 2.1, false),
            new WheelBase("Logitech G920", 2.2, false),
            new WheelBase("Logitech G923", 2.3, false),
            new WheelBase("Logitech G Pro Racing", 11, false),
            new WheelBase("Logitech RS50", 8, false),
            new WheelBase("Moza R3", 3.9, false),
            new WheelBase("Moza R5", 5.5, false),
            new WheelBase("Moza R5 Pro", 6, false),
            new WheelBase("Moza R9 (V1/V2/V3)", 9, false),
            new WheelBase("Moza R12 (V1/V2)", 12, false),
            new WheelBase("Moza R16 (V1/V2)", 16, false),
            new WheelBase("Moza R16 Ultra", 16, false),
            new WheelBase("Moza R21", 21, false),
            new WheelBase("Moza R21 Ultra", 21, false),
            new WheelBase("Moza R25 Ultra", 25, false),
            new WheelBase("Sim-Lab DDS26 / DDX26", 26, false),
            new WheelBase("Sim-Lab DDS39 / DDX39", 39, false),
            new WheelBase("Simagic Alpha", 15, false),
            new WheelBase("Simagic Alpha EVO Sport", 9, false),
            new WheelBase("Simagic Alpha EVO", 12, false),
            new WheelBase("Simagic Alpha EVO Pro", 18, false),
            new WheelBase("Simagic Alpha EVO Ultra", 28, false),
            new WheelBase("Simagic Alpha Mini", 10, false),
            new WheelBase("Simagic Alpha U", 23, false),
            new WheelBase("Simagic M10", 10, false),
            new WheelBase("Simucube 2 Sport", 17, false),
            new WheelBase("Simucube 2 Pro", 25, false),
            new WheelBase("Simucube 2 Ultimate", 32, false),
            new WheelBase("Simucube 3 Sport", 15, false),
            new WheelBase("Simucube 3 Pro", 25, false),
            new WheelBase("Simucube 3 Ultimate", 35, false),
            new WheelBase("Thermaltake G15x", 15, false),
            new WheelBase("Thrustmaster T248", 3.5, false),
            new WheelBase("Thrustmaster T300 RS", 3.9, false),
            new WheelBase("Thrustmaster T500 RS", 4.4, false),
            new WheelBase("Thrustmaster T818", 10, false),
            new WheelBase("Thrustmaster T-GT / T-GT II", 6, false),
            new WheelBase("Thrustmaster TS-PC Racer", 6, false),
            new WheelBase("Thrustmaster TS-XW", 6.4, false),
            new WheelBase("Thrustmaster TX", 3.9, false),
            new WheelBase("VRS DirectForce Pro", 20, false),
            new WheelBase(CustomId, 0, true),
        };

        /// <summary>
        /// CustomId is a const, so its use in the initializer of All above works even though it is
        /// declared later. Static field order does not affect constants.
        /// </summary>
        public const string CustomId = "custom";

        /// <summary>
        /// Returns null when no entry matches, including for a null or empty id. If two entries had
        /// the same Id, the first in All would win.
        /// </summary>
        public static WheelBase Find(string id)
        {
            // Linear scan over All; OrdinalIgnoreCase makes "CUSTOM" and "custom" equal without
            // depending on the current culture.
            return All.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Coppia massima da usare (Nm) per id + valore personalizzato.
        /// </summary>
        public static double MaxNmOf(string id, double customNm)
        {
            // Three outcomes. An unknown id uses the custom value or a default. The custom entry
            // uses the custom value as given. Any other entry uses its table torque and ignores
            // customNm.
            WheelBase b = Find(id);
            // An id absent from the table, e.g. from an old settings file, lands here rather than
            // throwing.
            if (b == null)
            {
                // Example: MaxNmOf("missing", 12) gives 12, while MaxNmOf("missing", 0) or a
                // negative value gives 5.0.
                return customNm > 0 ? customNm : 5.0;
            }
            // For the custom entry customNm is returned unchecked, so 0 or a negative value passes
            // through here, unlike the unknown-id branch.
            return b.IsCustom ? customNm : b.MaxNm;
        }

        /// <summary>
        /// Numeri da schermi e log nella cultura del plugin.
        /// </summary>
        public static string FormatNm(double nm)
        {
            // Values within 0.001 of a whole number print with no decimals, otherwise with at most
            // one. Examples: 4.9996 gives "5", 5.5 gives "5.5", 2.26 rounds to "2.3". The decimal
            // separator follows Loc.Culture.
            return nm.ToString(
                Math.Abs(nm - Math.Round(nm)) < 0.001 ? "0" : "0.#",
                Loc.Culture);
        }
    }

    /// <summary>
    /// Costanti del protocollo tra il watch e questo plugin.
    /// </summary>
    public static class WvProtocol
    {
        /// <summary>Versione del protocollo.</summary>
        public const int Version = 2;

        /// <summary>
        /// Porta TCP predefinita del watch.
        /// </summary>
        public const int DefaultTcpPort = 47811;

        /// <summary>
        /// Porta UDP predefinita di discovery.
        /// </summary>
        public const int DefaultDiscoveryPort = 47810;

        /// <summary>Frame di ricerca del plugin.</summary>
        public const string DiscoveryRequest = "WVB_DISCOVER";
        /// <summary>Risposta attesa dal watch.</summary>
        public const string DiscoveryReply = "WVB_HERE";

        /// <summary>
        /// Company id Bluetooth SIG riservato ai test (0xFFFF).
        /// </summary>
        public const ushort BleCompanyId = 0xFFFF;

        /// <summary>UUID completo (base Bluetooth) di un identificativo SIG a 16 bit.</summary>
        public static Guid ShortUuid(ushort shortId)
        {
            // Pads the 16-bit id to four lowercase hex digits inside the Bluetooth base UUID. For
            // example, 0x180D becomes 0000180d-0000-1000-8000-00805f9b34fb.
            return new Guid(string.Format("0000{0:x4}-0000-1000-8000-00805f9b34fb", shortId));
        }

        /// <summary>Formato canonico degli indirizzi BLE: MAC, maiuscolo, ":".</summary>
        public static string FormatBleAddress(ulong address)
        {
            // Only the low six bytes of the ulong form the address; the top two are ignored. The
            // indices assume BitConverter yields least-significant byte first.
            byte[] b = BitConverter.GetBytes(address); // little-endian
            // Printing b[5] down to b[0] puts the most significant byte first. For example,
            // 0x0000A1B2C3D4E5F6 becomes "A1:B2:C3:D4:E5:F6".
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                b[5], b[4], b[3], b[2], b[1], b[0]);
        }

        // --- BLE ---
        /// <summary>HRM standard.</summary>
        public static readonly Guid HeartRateService = ShortUuid(0x180D);
        /// <summary>Caratteristica Heart Rate Measurement.</summary>
        public static readonly Guid HeartRateMeasurement = ShortUuid(0x2A37);

        /// <summary>
        /// Servizio proprietario del watch.
        /// </summary>
        public static readonly Guid VitalsService = new Guid("6e57a1e0-5b1d-4c8e-9a64-3f2b7d9c0a11");
        /// <summary>
        /// The characteristic UUIDs match VitalsService except for the last hex digit of the first
        /// group, which runs e0, e1, e2.
        /// </summary>
        public static readonly Guid VitalsStatus = new Guid("6e57a1e1-5b1d-4c8e-9a64-3f2b7d9c0a11");
        /// <summary>
        /// Pairs with OfficialApp's nonce and signature check, which decides whether a watch is
        /// accepted.
        /// </summary>
        public static readonly Guid VitalsAuth = new Guid("6e57a1e2-5b1d-4c8e-9a64-3f2b7d9c0a11");

        /// <summary>
        /// Tempo massimo senza dati da un client BLE.
        /// </summary>
        public static readonly TimeSpan BleDataTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Tempo massimo senza frame validi da un client WiFi.
        /// </summary>
        public static readonly TimeSpan WifiClientTimeout = TimeSpan.FromSeconds(10);
    }
}
