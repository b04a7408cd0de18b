using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>A watch linked to a profile, by the key its connection reports.</summary>
    public sealed class LinkedWatch
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";

        [JsonIgnore]
        public string DisplayText => DescribeKey(Key, Name);

        /// <summary>"name (key)", or the key alone when there is no name.</summary>
        public static string DescribeKey(string key, string name)
        {
            key = key ?? "";
            return string.IsNullOrWhiteSpace(name) ? key : name.Trim() + " (" + key + ")";
        }
    }

    /// <summary>
    /// A user: own heart rate zones, maximum heart rate and alarm, physical data, wheel base and
    /// rig, session history and calorie history. Connection, overlay and language are shared by
    /// all profiles. A value the profile never captured stays null and is not applied.
    /// </summary>
    public sealed class UserProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<LinkedWatch> Watches { get; set; } = new List<LinkedWatch>();

        public int? MaxHeartRate { get; set; }
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<HeartRateZoneSetting> Zones { get; set; }
        public bool? HeartRateAlertEnabled { get; set; }
        public int? HeartRateAlertThreshold { get; set; }
        public string KcalSex { get; set; }
        public int? KcalAge { get; set; }
        public double? KcalWeightKg { get; set; }
        public int? KcalHeightCm { get; set; }
        public string KcalWheelBase { get; set; }
        public double? KcalCustomNm { get; set; }
        public bool? KcalDynamicRig { get; set; }

        private bool IsDefault => Id == "default";

        /// <summary>The common ApexWatch folder for "default", Profiles/&lt;Id&gt; under it for the others.</summary>
        [JsonIgnore]
        public string DataFolder => IsDefault ? AppDataFolder.Root : Path.Combine(AppDataFolder.Root, "Profiles", Id);

        [JsonIgnore]
        public string SessionsFolder => IsDefault ? SessionStore.DefaultFolder : Path.Combine(DataFolder, "Sessions");

        [JsonIgnore]
        public string KcalHistoryPath => IsDefault ? KcalHistory.DefaultPath : Path.Combine(DataFolder, "kcal_history.json");

        public bool HasWatch(string key)
        {
            return Watches != null && Watches.Any(w => w.Key == key);
        }

        public static UserProfile CreateNew(string name)
        {
            return new UserProfile { Id = Guid.NewGuid().ToString("N"), Name = name ?? "" };
        }

        /// <summary>Copies this profile's values into the running settings.</summary>
        public void ApplyTo(ApexWatchSettings s)
        {
            if (MaxHeartRate.HasValue) s.MaxHeartRate = MaxHeartRate.Value;
            if (Zones != null) s.Zones = Zones.Select(z => z.Clone()).ToList();
            if (HeartRateAlertEnabled.HasValue) s.HeartRateAlertEnabled = HeartRateAlertEnabled.Value;
            if (HeartRateAlertThreshold.HasValue) s.HeartRateAlertThreshold = HeartRateAlertThreshold.Value;
            if (KcalSex != null) s.KcalSex = KcalSex;
            if (KcalAge.HasValue) s.KcalAge = KcalAge.Value;
            if (KcalWeightKg.HasValue) s.KcalWeightKg = KcalWeightKg.Value;
            if (KcalHeightCm.HasValue) s.KcalHeightCm = KcalHeightCm.Value;
            if (KcalWheelBase != null) s.KcalWheelBase = KcalWheelBase;
            if (KcalCustomNm.HasValue) s.KcalCustomNm = KcalCustomNm.Value;
            if (KcalDynamicRig.HasValue) s.KcalDynamicRig = KcalDynamicRig.Value;
        }

        /// <summary>Stores the running settings' per-profile values in this profile.</summary>
        public void CaptureFrom(ApexWatchSettings s)
        {
            MaxHeartRate = s.MaxHeartRate;
            Zones = s.Zones?.Select(z => z.Clone()).ToList();
            HeartRateAlertEnabled = s.HeartRateAlertEnabled;
            HeartRateAlertThreshold = s.HeartRateAlertThreshold;
            KcalSex = s.KcalSex;
            KcalAge = s.KcalAge;
            KcalWeightKg = s.KcalWeightKg;
            KcalHeightCm = s.KcalHeightCm;
            KcalWheelBase = s.KcalWheelBase;
            KcalCustomNm = s.KcalCustomNm;
            KcalDynamicRig = s.KcalDynamicRig;
        }
    }
}
