/*
 * Exercises the core value types on their own: heart-rate zone lookup, wheel-base torque lookup,
 * calorie statistics, user profiles and linked watches. Each test builds its inputs in code and
 * checks the results. The profile tests use SettingsWith to give each profile distinct values,
 * then swap profiles on one settings object. That shows which fields travel with a profile and
 * which stay shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class CoreTypesTests
    {
        [Fact]
        public void ZoneLookupOnTheDefaultZones()
        {
            // With these bounds, zero maps to zone 0, while 60 maps to zone 1 even though it is
            // under the first bound. A value equal to a bound (114) lands in that bound's zone.
            // Anything from the last bound up, such as 200, gives 5.
            List<HeartRateZoneSetting> zones = HeartRateZones.CreateDefault(190);   // 95, 114, 133, 152, 171
            Assert.Equal(0, HeartRateZones.Compute(zones, 0));
            Assert.Equal(1, HeartRateZones.Compute(zones, 60));
            Assert.Equal(2, HeartRateZones.Compute(zones, 114));
            Assert.Equal(4, HeartRateZones.Compute(zones, 170));
            Assert.Equal(5, HeartRateZones.Compute(zones, 200));
        }

        [Fact]
        public void WheelBaseTorque()
        {
            // The custom id returns the caller's value, and a listed name matches even in lower
            // case. An unknown name falls back to the caller's value, or to 5 when that value is
            // 0.
            Assert.Equal(12, WheelBases.MaxNmOf(WheelBases.CustomId, 12));
            Assert.Equal(2.5, WheelBases.MaxNmOf("Logitech DFGT", 12));
            Assert.Equal(5, WheelBases.MaxNmOf("fanatec csl dd", 12));
            Assert.Equal(7, WheelBases.MaxNmOf("unknown base", 7));
            Assert.Equal(5, WheelBases.MaxNmOf("unknown base", 0));
            // The list holds exactly one custom entry, and it is the last one.
            Assert.Single(WheelBases.All, b => b.IsCustom);
            Assert.True(WheelBases.All.Last().IsCustom);
        }

        [Fact]
        public void KcalStatsBestDayAndWeek()
        {
            // With Monday as the week start, the first two entries fall in one week (300 + 250 =
            // 550) and the last two fall in now's week.
            var now = new DateTime(2026, 3, 18, 12, 0, 0);   // a Wednesday
            var entries = new List<KcalEntry>
            {
                new KcalEntry { StartLocal = new DateTime(2026, 3, 2, 20, 0, 0), Kcal = 300 },
                new KcalEntry { StartLocal = new DateTime(2026, 3, 3, 20, 0, 0), Kcal = 250 },
                new KcalEntry { StartLocal = new DateTime(2026, 3, 17, 20, 0, 0), Kcal = 200 },
                new KcalEntry { StartLocal = new DateTime(2026, 3, 18, 9, 0, 0), Kcal = 100 },
            };
            // The 50 is added on top of the stored entries for today and the current week: today
            // is 100 + 50 = 150 and the week is 200 + 100 + 50 = 350. Sessions still counts only
            // the four entries, and the earlier week's 550 stays the best week.
            KcalStats s = KcalStats.Compute(entries, 50, now, DayOfWeek.Monday);

            Assert.Equal(new DateTime(2026, 3, 2), s.BestDay.Start);
            Assert.Equal(300, s.BestDay.Value);
            Assert.Equal(new DateTime(2026, 3, 2), s.BestWeek.Start);
            Assert.Equal(550, s.BestWeek.Value);
            Assert.Equal(150, s.Today);
            Assert.Equal(350, s.Week);
            Assert.Equal(4, s.Sessions);
        }

        /// <summary>
        /// Builds settings whose profile-held values are the maximum heart rate, the weight and the
        /// first zone's lower bound. The TCP port is fixed, since profiles do not hold it.
        /// </summary>
        private static ApexWatchSettings SettingsWith(int maxHr, double weight, int zone1Min)
        {
            var s = new ApexWatchSettings { MaxHeartRate = maxHr, KcalWeightKg = weight, TcpPort = 50000 };
            s.Zones = HeartRateZones.CreateDefault(maxHr);
            s.Zones[0].MinBpm = zone1Min;
            return s;
        }

        [Fact]
        public void ProfilesKeepTheirOwnValuesAndShareTheRest()
        {
            ApexWatchSettings s = SettingsWith(180, 70, 80);
            var first = new UserProfile { Id = "default" };
            first.CaptureFrom(s);

            var second = new UserProfile { Id = "b" };
            second.CaptureFrom(SettingsWith(200, 90, 100));
            // Applying the second profile replaces the profile-held values on the same settings
            // object.
            second.ApplyTo(s);
            Assert.Equal(200, s.MaxHeartRate);
            Assert.Equal(90, s.KcalWeightKg);
            // The port is changed while the second profile is active, to show that applying the
            // first profile leaves it alone.
            s.TcpPort = 50001;   // shared

            first.ApplyTo(s);
            Assert.Equal(180, s.MaxHeartRate);
            Assert.Equal(70, s.KcalWeightKg);
            Assert.Equal(80, s.Zones[0].MinBpm);
            Assert.Equal(50001, s.TcpPort);

            s.Zones[0].MinBpm = 85;   // the profile holds a copy, not the running list
            first.ApplyTo(s);
            Assert.Equal(80, s.Zones[0].MinBpm);
        }

        [Fact]
        public void ANewProfileKeepsTheCurrentValues()
        {
            ApexWatchSettings s = SettingsWith(175, 82, 90);
            // CreateNew gives a 32-character id and no watches. Since it has captured nothing,
            // applying it leaves the running values as they were.
            UserProfile created = UserProfile.CreateNew("Anna");
            Assert.Equal(32, created.Id.Length);
            Assert.Empty(created.Watches);

            created.ApplyTo(s);
            Assert.Equal(175, s.MaxHeartRate);
            Assert.Equal(82, s.KcalWeightKg);
            Assert.Equal(90, s.Zones[0].MinBpm);
        }

        [Fact]
        public void ProfileFoldersAndWatches()
        {
            // The "default" id maps to the root application paths. Any other id gets its own
            // folder under Profiles, with Sessions and kcal_history.json inside it.
            var def = new UserProfile { Id = "default" };
            Assert.Equal(AppDataFolder.Root, def.DataFolder);
            Assert.Equal(SessionStore.DefaultFolder, def.SessionsFolder);
            Assert.Equal(KcalHistory.DefaultPath, def.KcalHistoryPath);

            var other = new UserProfile { Id = "abc" };
            string folder = Path.Combine(AppDataFolder.Root, "Profiles", "abc");
            Assert.Equal(folder, other.DataFolder);
            Assert.Equal(Path.Combine(folder, "Sessions"), other.SessionsFolder);
            Assert.Equal(Path.Combine(folder, "kcal_history.json"), other.KcalHistoryPath);

            other.Watches.Add(new LinkedWatch { Key = "id:0000001A", Name = "Pixel" });
            Assert.True(other.HasWatch("id:0000001A"));
            // Watch keys compare case-sensitively, so the lower-case key is not found.
            Assert.False(other.HasWatch("id:0000001a"));
            Assert.Equal("Pixel (id:0000001A)", other.Watches[0].DisplayText);
            // With an empty name, the description is just the key, with no parentheses.
            Assert.Equal("ble:AA:BB", LinkedWatch.DescribeKey("ble:AA:BB", ""));
        }
    }
}
