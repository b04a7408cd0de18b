/*
 * Checks when VitalsState treats a heart-rate reading as valid: it needs a connection, the contact
 * flag, and an age within VitalsSnapshot.ValidFor. It also checks the session statistics, the
 * battery range, and what each reset clears. Every check reads the immutable-looking snapshot from
 * Current.
 */
using System;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class VitalsStateTests
    {
        [Fact]
        public void AReadingIsValidOnlyWhileConnectedInContactAndFresh()
        {
            var state = new VitalsState();
            // The second argument is the contact flag. A reading taken before SetConnected is not
            // valid.
            state.ReportHeartRate(120, true);
            DateTime now = DateTime.UtcNow;
            Assert.False(state.Current.IsHeartRateValid(now));   // not connected yet

            state.SetConnected("Wi-Fi", "Pixel", "ok", "id:0000001A");
            VitalsSnapshot s = state.Current;
            Assert.Equal(120, s.HeartRate);   // kept by SetConnected
            Assert.Equal(120, s.ValidHeartRate(now));
            // Once the reading is older than ValidFor, ValidHeartRate gives 0.
            Assert.Equal(0, s.ValidHeartRate(now + VitalsSnapshot.ValidFor + TimeSpan.FromSeconds(1)));
            Assert.True(s.DataAgeSeconds(now.AddSeconds(3)) >= 2.9);

            // A reading without contact makes ValidHeartRate give 0.
            state.ReportHeartRate(125, false);
            Assert.Equal(0, state.Current.ValidHeartRate(DateTime.UtcNow));

            state.ReportHeartRate(130, true);
            state.MarkDisconnected("lost");
            Assert.False(state.Current.IsHeartRateValid(DateTime.UtcNow));
            Assert.Equal("lost", state.Current.StatusText);
        }

        [Fact]
        public void SessionStatisticsCountValidSamplesAndSurviveResetDevice()
        {
            var state = new VitalsState();
            state.ReportHeartRate(100, true);
            // Zero and no-contact readings are not counted. Only 100 and 120 remain, giving min
            // 100, max 120, average 110 and 2 samples.
            state.ReportHeartRate(0, true);
            state.ReportHeartRate(150, false);
            state.ReportHeartRate(120, true);
            state.ReportBattery(80);

            // ResetDevice clears the battery, the device name and the data age (-1) but keeps the
            // session statistics. Only ResetSession clears those.
            state.ResetDevice("restart");
            VitalsSnapshot s = state.Current;
            Assert.Equal(100, s.SessionMin);
            Assert.Equal(120, s.SessionMax);
            Assert.Equal(110, s.SessionAvg);
            Assert.Equal(2, s.SessionSamples);
            Assert.Equal(-1, s.Battery);
            Assert.Equal("", s.DeviceName);
            Assert.Equal(-1, s.DataAgeSeconds(DateTime.UtcNow));

            state.ResetSession();
            state.ReportHeartRate(90, true);
            Assert.Equal(90, state.Current.SessionMin);
            Assert.Equal(1, state.Current.SessionSamples);
        }

        [Fact]
        public void BatteryOutOfRangeIsUnknown()
        {
            var state = new VitalsState();
            state.ReportBattery(100);
            Assert.Equal(100, state.Current.Battery);
            // 100 is kept, while 101 and -5 both become -1, meaning unknown.
            state.ReportBattery(101);
            Assert.Equal(-1, state.Current.Battery);
            state.ReportBattery(-5);
            Assert.Equal(-1, state.Current.Battery);
        }
    }
}
