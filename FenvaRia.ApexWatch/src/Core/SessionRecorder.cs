using System;
using System.IO;
using System.Threading.Tasks;
using GameReaderCommon;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// Automatic session recording: a session starts by itself when a game runs with data and ends
    /// when it stops (or the game, track or car changes). Sessions with at least 30 s of valid heart
    /// rate are saved in <see cref="Folder"/>; shorter ones are dropped.
    /// </summary>
    public sealed class SessionRecorder
    {
        /// <summary>Minimum valid heart rate, in seconds, for a session to be kept.</summary>
        public const int MinValidHeartRateSeconds = 30;

        private readonly object _lock = new object();
        private SessionData _session;
        private string _path;
        private DateTime _startUtc;
        private int _lastLap;
        private double _kcal;

        public SessionRecorder(string folder)
        {
            Folder = folder;
        }

        public bool Enabled { get; set; } = true;
        public int MaxStoredSessions { get; set; } = 300;
        public KcalProfile Profile { get; set; } = new KcalProfile();

        /// <summary>Folder where new sessions are saved.</summary>
        public string Folder { get; private set; }

        /// <summary>File of the session being recorded, null when idle.</summary>
        public string CurrentPath { get { lock (_lock) return _path; } }

        public bool IsRecording { get { lock (_lock) return _session != null; } }

        public double CurrentDurationSeconds { get { lock (_lock) return DurationLocked(); } }

        public double CurrentKcal { get { lock (_lock) return _session != null ? _kcal : 0; } }

        public double CurrentKcalPerHour
        {
            get
            {
                lock (_lock)
                {
                    double seconds = DurationLocked();
                    return seconds > 0 ? _kcal * 3600.0 / seconds : 0;
                }
            }
        }

        /// <summary>Time of the last sample of the running session, 0 when idle.</summary>
        private double DurationLocked()
        {
            return _session != null && _session.Count > 0 ? _session.T[_session.Count - 1] : 0;
        }

        /// <summary>A session was written: its data (with stats and calories) and its file.</summary>
        public event Action<SessionData, string> SessionSaved;

        /// <summary>The list of sessions changed (one started, one was saved, or the history was completed).</summary>
        public event Action SessionsChanged;

        public void NotifySessionsChanged()
        {
            try { SessionsChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Session list update: " + ex.Message); }
        }

        /// <summary>A copy of the running session with its stats and calories, or null when idle.</summary>
        public SessionData GetLiveCopy()
        {
            lock (_lock)
            {
                if (_session == null) return null;
                SessionData copy = _session.DeepCopy();
                copy.ComputeStats();
                copy.Kcal = _kcal;
                return copy;
            }
        }

        /// <summary>Ends the running session in the old folder; new sessions go to the new one.</summary>
        public void SwitchFolder(string folder)
        {
            Action save;
            lock (_lock)
            {
                save = EndLocked();
                Folder = folder;
            }
            Run(save, false);
        }

        /// <summary>Ends the running session; saveImmediately writes it on the calling thread.</summary>
        public void Finish(bool saveImmediately)
        {
            Action save;
            lock (_lock) save = EndLocked();
            Run(save, saveImmediately);
        }

        /// <summary>Called on every SimHub data update with the valid heart rate (0 = none).</summary>
        public void Update(GameData data, int hr, DateTime utcNow)
        {
            Action save = null;
            bool started = false;
            lock (_lock)
            {
                StatusDataBase d = data?.NewData;
                if (!Enabled || data == null || !data.GameRunning || d == null)
                {
                    save = EndLocked();
                }
                else
                {
                    string game = data.GameName ?? "", track = d.TrackName ?? "", car = d.CarModel ?? "";
                    if (_session != null && (_session.Game != game || _session.Track != track || _session.Car != car))
                        save = EndLocked();
                    if (_session == null)
                    {
                        _session = new SessionData
                        {
                            Game = game, Track = track, Car = car,
                            SessionType = d.SessionTypeName ?? "",
                            StartLocal = utcNow.ToLocalTime(),
                        };
                        _startUtc = utcNow;
                        _kcal = 0;
                        _lastLap = d.CurrentLap;
                        _path = Path.Combine(Folder, SessionStore.MakeFileName(_session));
                        _session.Laps.Add(new LapMark { Lap = d.CurrentLap, T = 0 });
                        started = true;
                    }
                    AddSampleLocked(d, hr, utcNow);
                }
            }
            Run(save, false);
            if (started) NotifySessionsChanged();
        }

        private void AddSampleLocked(StatusDataBase d, int hr, DateTime utcNow)
        {
            SessionData s = _session;
            float t = (float)(utcNow - _startUtc).TotalSeconds;
            if (s.Count > 0 && (t - s.T[s.Count - 1]) * 1000f < s.SampleIntervalMs) return;
            if (d.CurrentLap != _lastLap)
            {
                _lastLap = d.CurrentLap;
                s.Laps.Add(new LapMark { Lap = d.CurrentLap, T = t, PrevLapTimeMs = (int)d.LastLapTime.TotalMilliseconds });
            }
            double[] xyz = d.CarCoordinates;
            bool hasXyz = xyz != null && xyz.Length >= 3;
            s.T.Add(t);
            s.Hr.Add(Math.Max(0, hr));
            s.Lap.Add(d.CurrentLap);
            s.Pos.Add((float)d.TrackPositionPercent);
            s.X.Add(hasXyz ? (float)xyz[0] : float.NaN);
            s.Y.Add(hasXyz ? (float)xyz[1] : float.NaN);
            s.Z.Add(hasXyz ? (float)xyz[2] : float.NaN);
            s.Speed.Add((float)d.SpeedKmh);
            s.Pit.Add(d.IsInPit != 0 ? 1 : 0);
            s.Yaw.Add((float)d.OrientationYaw);

            // The same step as KcalCalculator.ComputeSession, so a later recalculation agrees.
            int i = s.Count - 1;
            if (i < 1 || Profile == null) return;
            float dt = s.T[i] - s.T[i - 1];
            if (dt <= 0) return;
            if (dt > 1) dt = 1;
            _kcal += KcalCalculator.PerMinute(Profile, s.Hr[i], KcalCalculator.IsDriving(s.Speed[i], s.Pit[i] != 0)) * dt / 60.0;
        }

        /// <summary>Detaches the running session; returns what saves it, or null when it is not kept.</summary>
        private Action EndLocked()
        {
            SessionData session = _session;
            string path = _path;
            double kcal = _kcal;
            _session = null;
            _path = null;
            _kcal = 0;
            if (session == null) return null;
            if ((long)session.ValidHeartRateCount() * session.SampleIntervalMs < MinValidHeartRateSeconds * 1000L)
            {
                PluginLog.Info("Session not kept: under " + MinValidHeartRateSeconds + " s of heart rate.");
                return null;
            }
            string folder = Folder;
            int max = MaxStoredSessions;
            KcalProfile profile = Profile;
            // The session is detached, so nothing else touches it: it is completed and saved as it is.
            return () =>
            {
                session.ComputeStats();
                session.Kcal = kcal;
                session.KcalProfile = profile != null ? profile.Summary : "";
                SessionStore.Save(session, path);
                SessionStore.Prune(folder, max);
                PluginLog.Info("Session saved: " + Path.GetFileName(path));
                SessionSaved?.Invoke(session, path);
                NotifySessionsChanged();
            };
        }

        private static void Run(Action save, bool immediately)
        {
            if (save == null) return;
            if (immediately) { save(); return; }
            Task.Run(() =>
            {
                try { save(); }
                catch (Exception ex) { PluginLog.Error("Saving the session", ex); }
            });
        }
    }
}
