/*
 * Holds the plugin's settings as JSON-serialized properties, plus a list of user profiles of which
 * one is active. Normalize resets out-of-range values to their defaults and rewrites colour
 * strings in the ToHex form. It then repairs the profile list: ids become unique, names are filled
 * and trimmed, and ActiveProfileId points at a real profile. ActiveProfile and FindProfile look
 * profiles up by id. CaptureActiveProfile passes this settings object to the active profile's
 * CaptureFrom.
 */
using FenvaRia.ApexWatch.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace FenvaRia.ApexWatch
{
    public class ApexWatchSettings
    {
        public string Language { get; set; } = Loc.Auto;

        public long InstallerLanguageStamp { get; set; } = 0;

        public string ActiveProfileId { get; set; } = "default";

        public bool AutoSwitchProfile { get; set; } = true;

        /// <summary>
        /// Replace makes Json.NET assign the deserialized list rather than add to a list already
        /// held; the property stays null until deserialization or NormalizeProfiles sets it.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<UserProfile> Profiles { get; set; }

        /// <summary>
        /// Falls back to the first profile when no id matches, so a stale ActiveProfileId still
        /// yields a profile; it is null only when Profiles is null or empty.
        /// </summary>
        [JsonIgnore]
        public UserProfile ActiveProfile =>
            Profiles == null || Profiles.Count == 0
                ? null
                : Profiles.FirstOrDefault(p => p.Id == ActiveProfileId) ?? Profiles[0];

        /// <summary>
        /// Returns the first exact id match, or null when nothing matches or Profiles is null.
        /// </summary>
        public UserProfile FindProfile(string id)
        {
            return Profiles?.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// Does nothing when there is no active profile.
        /// </summary>
        public void CaptureActiveProfile()
        {
            ActiveProfile?.CaptureFrom(this);
        }

        private void NormalizeProfiles()
        {
            if (Profiles == null)
                Profiles = new List<UserProfile>();

            Profiles.RemoveAll(p => p == null);

            // With no profiles left, one is built from the current settings with id "default" and
            // made active, so the loop and the final lookup always have an entry.
            if (Profiles.Count == 0)
            {
                var migrated = new UserProfile { Id = "default", Name = Loc.F("profile_default_name_fmt", 1) };
                migrated.CaptureFrom(this);
                Profiles.Add(migrated);
                ActiveProfileId = migrated.Id;
            }

            var seenIds = new HashSet<string>();
            int ordinal = 1;

            foreach (var profile in Profiles)
            {
                // The first profile with a given id keeps it. A blank id or any later duplicate
                // gets a fresh 32-character hex GUID, which is recorded too so no later entry can
                // reuse it.
                if (string.IsNullOrWhiteSpace(profile.Id) || !seenIds.Add(profile.Id))
                {
                    profile.Id = System.Guid.NewGuid().ToString("N");
                    seenIds.Add(profile.Id);
                }

                // ordinal is the 1-based list position, so a third profile with a blank name gets
                // the format filled with 3.
                if (string.IsNullOrWhiteSpace(profile.Name))
                    profile.Name = Loc.F("profile_default_name_fmt", ordinal);

                // Name cannot be null here because of the whitespace check above; it is trimmed
                // first and then cut to 40 characters.
                profile.Name = profile.Name.Trim();
                if (profile.Name.Length > 40)
                    profile.Name = profile.Name.Substring(0, 40);

                if (profile.Watches == null)
                    profile.Watches = new List<LinkedWatch>();

                // Linked watches that are null or have an empty Key are dropped.
                profile.Watches.RemoveAll(w => w == null || string.IsNullOrEmpty(w.Key));

                ordinal++;
            }

            // Runs after the id repair, so an active id that was missing or regenerated falls back
            // to the first profile.
            if (FindProfile(ActiveProfileId) == null)
                ActiveProfileId = Profiles[0].Id;
        }

        public VitalsConnectionMode Mode { get; set; }

        public uint BleWatchId { get; set; }

        public ulong BleAddress { get; set; }

        public int TcpPort { get; set; } = WvProtocol.DefaultTcpPort;

        public int DiscoveryPort { get; set; } = WvProtocol.DefaultDiscoveryPort;

        public string BleDeviceName { get; set; } = "";

        public int MaxHeartRate { get; set; } = 190;

        /// <summary>
        /// Uses the same replace handling as Profiles; Normalize rebuilds this list against
        /// MaxHeartRate.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<HeartRateZoneSetting> Zones { get; set; }

        public bool HeartRateAlertEnabled { get; set; } = true;

        public int HeartRateAlertThreshold { get; set; } = 170;

        public bool RecordSessions { get; set; } = true;

        public int MaxStoredSessions { get; set; } = 300;

        public bool TrackMapMirror { get; set; }
        public int TrackMapRotation { get; set; }

        public bool OverlayEnabled { get; set; } = true;

        public bool OverlayLocked { get; set; } = true;

        public bool OverlayPulseAnimation { get; set; } = true;

        public bool OverlayShowZoneName { get; set; } = true;

        public double OverlayLeft { get; set; } = 40;

        public double OverlayTop { get; set; } = 40;

        public double OverlayScale { get; set; } = 1.0;

        public bool OverlayOnlyInGame { get; set; }

        public double OverlayBackgroundOpacity { get; set; } = 0.55;

        public string OverlayBorderColor { get; set; } = "#FFCA28";
        public double OverlayBorderOpacity { get; set; } = 1.0;
        public double OverlayBorderThickness { get; set; } = 2.0;

        public bool OverlayShowHeart { get; set; } = true;
        public bool OverlayShowCalories { get; set; }

        /// <summary>
        /// The default of -1 is outside the accepted 0–5 range, so Normalize replaces it from
        /// OverlayPulseAnimation: 1 when true, 0 when false.
        /// </summary>
        public int OverlayAnimation { get; set; } = -1;
        public double OverlayValueSize { get; set; } = 34;
        public double OverlayLabelSize { get; set; } = 15;
        public double OverlayKcalLeft { get; set; } = 40;
        public double OverlayKcalTop { get; set; } = 140;
        public int OverlayFlameAnimation { get; set; } = 1;
        public bool OverlaySeparate { get; set; }

        public bool OverlayVertical { get; set; }

        public int OverlayFont { get; set; } = 0;

        public string OverlayHeartColor { get; set; } = "";
        public string OverlayFlameColor { get; set; } = "#FF7043";
        public string OverlayValueColor { get; set; } = "#FFFFFF";
        public string OverlayLabelColor { get; set; } = "";

        public bool StreamLogoEnabled { get; set; }
        public double StreamLogoLeft { get; set; } = 40;
        public double StreamLogoTop { get; set; } = 240;
        public double StreamLogoScale { get; set; } = 1.0;
        public double StreamLogoBackgroundOpacity { get; set; } = 0.85;

        public string KcalSex { get; set; } = "M";
        public int KcalAge { get; set; } = 35;
        public double KcalWeightKg { get; set; } = 75;
        public int KcalHeightCm { get; set; } = 175;
        public string KcalWheelBase { get; set; } = "Fanatec CSL DD";
        public double KcalCustomNm { get; set; } = 10;
        public bool KcalDynamicRig { get; set; } = true;
        public int KcalChartPeriod { get; set; } = 0;

        /// <summary>
        /// An empty result means no colour is set. Blank and unparsable input both give "", and a
        /// parsable colour is rewritten in ToHex's form.
        /// </summary>
        private static string NormalizeOptionalColor(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            return HeartRateZones.TryParseColor(text, out var color) ? HeartRateZones.ToHex(color) : "";
        }

        /// <summary>
        /// Each check resets one value to its default in place. The explicit IsNaN tests are needed
        /// because every comparison with NaN is false, so NaN would otherwise pass the range
        /// checks.
        /// </summary>
        public void Normalize()
        {
            if (!Loc.IsValidSetting(Language))
                Language = Loc.Auto;

            if (KcalSex != "F")
                KcalSex = "M";

            if (KcalAge < 10 || KcalAge > 100)
                KcalAge = 35;

            if (double.IsNaN(KcalWeightKg) || KcalWeightKg < 30 || KcalWeightKg > 250)
                KcalWeightKg = 75;

            if (KcalHeightCm < 120 || KcalHeightCm > 230)
                KcalHeightCm = 175;

            if (string.IsNullOrWhiteSpace(KcalWheelBase) || WheelBases.Find(KcalWheelBase) == null)
                KcalWheelBase = "Fanatec CSL DD";

            if (double.IsNaN(KcalCustomNm) || KcalCustomNm < 1 || KcalCustomNm > 60)
                KcalCustomNm = 10;

            if (KcalChartPeriod < 0 || KcalChartPeriod > 3)
                KcalChartPeriod = 0;

            if (TcpPort < 1024 || TcpPort > 65535)
                TcpPort = WvProtocol.DefaultTcpPort;

            if (DiscoveryPort < 1024 || DiscoveryPort > 65535)
                DiscoveryPort = WvProtocol.DefaultDiscoveryPort;

            // On a clash only the discovery port moves. If both equal DefaultDiscoveryPort,
            // discovery becomes DefaultTcpPort; if both are 5000, discovery becomes
            // DefaultDiscoveryPort.
            if (DiscoveryPort == TcpPort)
                DiscoveryPort = TcpPort == WvProtocol.DefaultDiscoveryPort ? WvProtocol.DefaultTcpPort : WvProtocol.DefaultDiscoveryPort;

            if (MaxHeartRate < 100 || MaxHeartRate > 230)
                MaxHeartRate = 190;

            // Placed after the MaxHeartRate clamp so the zones are rebuilt against a maximum in
            // the 100–230 range.
            Zones = HeartRateZones.Normalize(Zones, MaxHeartRate);

            if (HeartRateAlertThreshold < 60 || HeartRateAlertThreshold > 240)
                HeartRateAlertThreshold = 170;

            if (MaxStoredSessions < 10 || MaxStoredSessions > 5000)
                MaxStoredSessions = 300;

            // Wraps any integer into 0–3, negatives included: -1 gives (-1 % 4 + 4) % 4 = 3, and 6
            // gives 2.
            TrackMapRotation = ((TrackMapRotation % 4) + 4) % 4;

            if (double.IsNaN(OverlayScale) || OverlayScale < 0.5 || OverlayScale > 3.0)
                OverlayScale = 1.0;

            if (double.IsNaN(OverlayBackgroundOpacity) || OverlayBackgroundOpacity < 0 || OverlayBackgroundOpacity > 1)
                OverlayBackgroundOpacity = 0.55;

            // An unparsable border colour falls back to the fixed default rather than to empty,
            // unlike the optional heart and label colours.
            OverlayBorderColor = HeartRateZones.TryParseColor(OverlayBorderColor, out var borderColor)
                ? HeartRateZones.ToHex(borderColor)
                : "#FFCA28";

            if (double.IsNaN(OverlayBorderOpacity) || OverlayBorderOpacity < 0 || OverlayBorderOpacity > 1)
                OverlayBorderOpacity = 1.0;

            if (double.IsNaN(OverlayBorderThickness) || OverlayBorderThickness < 0 || OverlayBorderThickness > 10)
                OverlayBorderThickness = 2.0;

            // Positions are checked only for NaN and infinity, not for a range, so negative or
            // off-screen coordinates are kept.
            if (double.IsNaN(OverlayLeft) || double.IsInfinity(OverlayLeft))
                OverlayLeft = 40;

            if (double.IsNaN(OverlayTop) || double.IsInfinity(OverlayTop))
                OverlayTop = 40;

            if (double.IsNaN(OverlayKcalLeft) || double.IsInfinity(OverlayKcalLeft))
                OverlayKcalLeft = 40;

            if (double.IsNaN(OverlayKcalTop) || double.IsInfinity(OverlayKcalTop))
                OverlayKcalTop = 140;

            if (OverlayAnimation < 0 || OverlayAnimation > 5)
                OverlayAnimation = OverlayPulseAnimation ? 1 : 0;

            if (OverlayFont < 0 || OverlayFont > 20)
                OverlayFont = 0;

            if (double.IsNaN(OverlayValueSize) || OverlayValueSize < 12 || OverlayValueSize > 120)
                OverlayValueSize = 34;

            if (double.IsNaN(OverlayLabelSize) || OverlayLabelSize < 8 || OverlayLabelSize > 60)
                OverlayLabelSize = 15;

            if (OverlayFlameAnimation < 0 || OverlayFlameAnimation > 5)
                OverlayFlameAnimation = 1;

            if (double.IsNaN(StreamLogoLeft) || double.IsInfinity(StreamLogoLeft))
                StreamLogoLeft = 40;

            if (double.IsNaN(StreamLogoTop) || double.IsInfinity(StreamLogoTop))
                StreamLogoTop = 240;

            if (double.IsNaN(StreamLogoScale) || StreamLogoScale < 0.3 || StreamLogoScale > 3.0)
                StreamLogoScale = 1.0;

            if (double.IsNaN(StreamLogoBackgroundOpacity) || StreamLogoBackgroundOpacity < 0 || StreamLogoBackgroundOpacity > 1)
                StreamLogoBackgroundOpacity = 0.85;

            OverlayHeartColor = NormalizeOptionalColor(OverlayHeartColor);
            OverlayLabelColor = NormalizeOptionalColor(OverlayLabelColor);
            OverlayFlameColor = HeartRateZones.TryParseColor(OverlayFlameColor, out var flameColor)
                ? HeartRateZones.ToHex(flameColor)
                : "#FF7043";
            OverlayValueColor = HeartRateZones.TryParseColor(OverlayValueColor, out var valueColor)
                ? HeartRateZones.ToHex(valueColor)
                : "#FFFFFF";

            if (BleDeviceName == null)
                BleDeviceName = "";

            // Runs last, so a profile migrated from these settings captures values that are
            // already normalized.
            NormalizeProfiles();
        }
    }
}
