/*
 * Drives a SessionRecorder with made-up telemetry at 20 updates a second and checks what it writes
 * to a temporary folder. SessionSaved can arrive after the call that triggered it. So the handler
 * locks the list and releases a semaphore that the tests wait on for up to 10 s. The tests cover a
 * full save with laps and calories, dropping a session with too little heart rate, and a track
 * change that splits sessions while older files are pruned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FenvaRia.ApexWatch.Core;
using GameReaderCommon;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class SessionRecorderTests : IDisposable
    {
        private readonly string _folder = TestFolder.Create();
        private readonly DateTime _start = new DateTime(2026, 5, 1, 18, 0, 0, DateTimeKind.Utc);
        private readonly List<KeyValuePair<SessionData, string>> _saved = new List<KeyValuePair<SessionData, string>>();
        /// <summary>
        /// Counts reported saves; each Wait consumes one.
        /// </summary>
        private readonly SemaphoreSlim _savedSignal = new SemaphoreSlim(0);

        public void Dispose() { TestFolder.Delete(_folder); }

        private SessionRecorder NewRecorder()
        {
            // The same profile is reused below to recompute the calories of the saved session.
            var recorder = new SessionRecorder(_folder) { Profile = new KcalProfile { MaxNm = 8, Dynamic = true } };
            recorder.SessionSaved += (data, path) => { lock (_saved) _saved.Add(new KeyValuePair<SessionData, string>(data, path)); _savedSignal.Release(); };
            return recorder;
        }

        /// <summary>
        /// LastLapTime is 60 + lap - 1 seconds, so lap 2 reports 61 s and lap 3 reports 62 s. The
        /// saved PrevLapTimeMs values are checked against these.
        /// </summary>
        private static GameData Driving(string track, int lap, double pos)
        {
            return new GameData
            {
                GameRunning = true,
                GameName = "AC",
                NewData = new StatusDataBase
                {
                    TrackName = track, CarModel = "GT3", SessionTypeName = "Practice",
                    CurrentLap = lap, TrackPositionPercent = pos, SpeedKmh = 150,
                    LastLapTime = TimeSpan.FromSeconds(60 + lap - 1),   // the lap just completed
                    CarCoordinates = new[] { pos * 100, 1.0, pos * 50 },
                },
            };
        }

        /// <summary>Drives for the given seconds at 20 updates a second, a lap every 70 s.</summary>
        private DateTime Drive(SessionRecorder recorder, DateTime from, double seconds, int hr, string track = "Monza")
        {
            DateTime now = from;
            for (int i = 0; i < seconds * 20; i++)
            {
                // Time is measured from _start, not from, so later drives keep counting laps from
                // the first one. For example, t = 75 gives lap 2 at 5/70 of the lap.
                double t = (now - _start).TotalSeconds;
                recorder.Update(Driving(track, 1 + (int)(t / 70), t % 70 / 70), hr, now);
                now = now.AddMilliseconds(50);
            }
            return now;
        }

        [Fact]
        public void ADriveIsSavedWithItsLapsAndCalories()
        {
            SessionRecorder recorder = NewRecorder();
            // 180 s at 20 updates a second is 3600 updates, covering laps 1 to 3.
            DateTime end = Drive(recorder, _start, 180, 140);
            SessionData live = recorder.GetLiveCopy();
            Assert.NotNull(live);
            Assert.True(recorder.IsRecording);
            Assert.True(recorder.CurrentKcal > 0);

            // Reporting the game as stopped ends the session and saves it. The save is awaited
            // through the semaphore.
            recorder.Update(new GameData { GameRunning = false }, 140, end);
            Assert.True(_savedSignal.Wait(10000));
            Assert.Null(recorder.GetLiveCopy());
            Assert.Equal(0, recorder.CurrentKcal);

            string[] files = Directory.GetFiles(_folder, "*.json");
            Assert.Single(files);
            Assert.Single(_saved);
            Assert.Equal(files[0], _saved[0].Value);

            SessionData loaded = SessionStore.Load(files[0]);
            Assert.Equal(new[] { 1, 2, 3 }, loaded.Laps.ConvertAll(l => l.Lap));
            Assert.Equal(0f, loaded.Laps[0].T);
            Assert.Equal(61000, loaded.Laps[1].PrevLapTimeMs);
            Assert.Equal(62000, loaded.Laps[2].PrevLapTimeMs);
            Assert.Equal("Monza", loaded.Track);
            Assert.Equal(140, loaded.AvgHr);
            Assert.True(loaded.HasCoordinates);
            // 3600 updates give between 700 and 725 stored samples, so only part of the updates
            // are stored.
            Assert.InRange(loaded.Count, 700, 725);
            Assert.True(loaded.Kcal > 0);
            Assert.Equal(recorder.Profile.Summary, loaded.KcalProfile);

            // Recomputing with the same profile and passing the result through
            // KcalHistory.FromSession gives the saved kcal rounded to one decimal.
            double recomputed = KcalCalculator.ComputeSession(loaded, recorder.Profile);
            KcalEntry entry = KcalHistory.FromSession(loaded, files[0], recomputed, recorder.Profile);
            Assert.Equal(Math.Round(loaded.Kcal, 1), entry.Kcal);
        }

        [Fact]
        public void ASessionWithUnderThirtySecondsOfHeartRateIsDropped()
        {
            SessionRecorder recorder = NewRecorder();
            // Only 20 s carry a heart rate, and the next 60 s report 0. That is under the 30 s
            // needed, so Finish writes nothing.
            DateTime now = Drive(recorder, _start, 20, 130);
            now = Drive(recorder, now, 60, 0);
            recorder.Finish(true);
            Assert.Empty(Directory.GetFiles(_folder));
            Assert.Empty(_saved);
        }

        [Fact]
        public void ATrackChangeStartsANewSessionAndOldOnesArePruned()
        {
            SessionRecorder recorder = NewRecorder();
            recorder.MaxStoredSessions = 2;
            DateTime now = Drive(recorder, _start, 40, 120, "Monza");
            // The one-minute gap and the new track name close the first session, whose save is
            // awaited next.
            now = Drive(recorder, now.AddMinutes(1), 40, 120, "Spa");
            Assert.True(_savedSignal.Wait(10000));
            now = Drive(recorder, now.AddMinutes(1), 40, 120, "Imola");
            Assert.True(_savedSignal.Wait(10000));
            // _saved is read without waiting after this call, so the test relies on the last save
            // being reported by the time Finish(true) returns.
            recorder.Finish(true);

            Assert.Equal(3, _saved.Count);
            string[] kept = Directory.GetFiles(_folder, "*.json");
            Assert.Equal(2, kept.Length);
            // With at most two sessions kept, the oldest file is pruned; file names contain the
            // track name.
            Assert.DoesNotContain(kept, f => f.Contains("Monza"));
        }
    }
}
