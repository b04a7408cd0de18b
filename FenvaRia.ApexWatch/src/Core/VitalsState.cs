using System;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>A connection to the watch (Wi-Fi server or Bluetooth client) that writes into a <see cref="VitalsState"/>.</summary>
    public interface IVitalsSource : IDisposable
    {
        /// <summary>Starts the connection in the background; may throw when it cannot start.</summary>
        void Start();
    }

    /// <summary>An immutable copy of the live vitals, as published by <see cref="VitalsState"/>.</summary>
    public sealed class VitalsSnapshot
    {
        /// <summary>A reading older than this no longer counts as valid (shorter than the link timeouts).</summary>
        public static readonly TimeSpan ValidFor = TimeSpan.FromSeconds(5);

        public bool Connected { get; internal set; }
        public string DeviceKey { get; internal set; } = "";
        public string DeviceName { get; internal set; } = "";
        public string ConnectionLabel { get; internal set; } = "";
        public string StatusText { get; internal set; } = "";
        public int HeartRate { get; internal set; }
        public bool SensorContact { get; internal set; }
        /// <summary>Battery in %, -1 when unknown.</summary>
        public int Battery { get; internal set; } = -1;
        /// <summary>Time of the last heart rate or battery data; MinValue when none.</summary>
        public DateTime LastDataUtc { get; internal set; } = DateTime.MinValue;
        public DateTime LastHeartRateUtc { get; internal set; } = DateTime.MinValue;
        public int SessionMin { get; internal set; }
        public int SessionMax { get; internal set; }
        public double SessionAvg { get; internal set; }
        public int SessionSamples { get; internal set; }

        public bool IsHeartRateValid(DateTime utcNow)
        {
            return Connected && SensorContact && HeartRate > 0 && utcNow - LastHeartRateUtc <= ValidFor;
        }

        public int ValidHeartRate(DateTime utcNow)
        {
            return IsHeartRateValid(utcNow) ? HeartRate : 0;
        }

        /// <summary>Seconds since the last data received, -1 when nothing was received.</summary>
        public double DataAgeSeconds(DateTime utcNow)
        {
            return LastDataUtc == DateTime.MinValue ? -1 : Math.Max(0, Math.Round((utcNow - LastDataUtc).TotalSeconds, 1));
        }

        internal VitalsSnapshot Copy()
        {
            return (VitalsSnapshot)MemberwiseClone();
        }
    }

    /// <summary>
    /// The live vitals: written by the socket and Bluetooth threads, read by SimHub's data thread and
    /// the UI. Each write publishes a new snapshot, so <see cref="Current"/> is never torn.
    /// </summary>
    public sealed class VitalsState
    {
        private readonly object _lock = new object();
        private volatile VitalsSnapshot _current = new VitalsSnapshot();
        private long _sessionSum;

        public VitalsSnapshot Current => _current;

        private void Update(Action<VitalsSnapshot> change)
        {
            lock (_lock)
            {
                VitalsSnapshot next = _current.Copy();
                change(next);
                _current = next;
            }
        }

        public void SetStatus(string status)
        {
            Update(s => s.StatusText = status ?? "");
        }

        /// <summary>The link is up; heart rate and battery already reported are kept.</summary>
        public void SetConnected(string label, string deviceName, string status, string deviceKey)
        {
            Update(s =>
            {
                s.Connected = true;
                s.ConnectionLabel = label ?? "";
                s.DeviceName = deviceName ?? "";
                s.StatusText = status ?? "";
                s.DeviceKey = deviceKey ?? "";
            });
        }

        /// <summary>The link is gone: no valid reading until it comes back.</summary>
        public void MarkDisconnected(string status)
        {
            Update(s =>
            {
                s.Connected = false;
                s.SensorContact = false;
                s.HeartRate = 0;
                s.StatusText = status ?? "";
            });
        }

        /// <summary>Forgets the device (a new source starts); the session statistics stay.</summary>
        public void ResetDevice(string status)
        {
            Update(s =>
            {
                s.Connected = false;
                s.DeviceKey = "";
                s.DeviceName = "";
                s.ConnectionLabel = "";
                s.HeartRate = 0;
                s.SensorContact = false;
                s.Battery = -1;
                s.LastDataUtc = DateTime.MinValue;
                s.LastHeartRateUtc = DateTime.MinValue;
                s.StatusText = status ?? "";
            });
        }

        public void ReportHeartRate(int bpm, bool contact)
        {
            DateTime now = DateTime.UtcNow;
            Update(s =>
            {
                s.HeartRate = bpm;
                s.SensorContact = contact;
                s.LastHeartRateUtc = now;
                s.LastDataUtc = now;
                if (!contact || bpm <= 0) return;
                _sessionSum += bpm;
                s.SessionSamples++;
                s.SessionMin = s.SessionSamples == 1 ? bpm : Math.Min(s.SessionMin, bpm);
                s.SessionMax = Math.Max(s.SessionMax, bpm);
                s.SessionAvg = (double)_sessionSum / s.SessionSamples;
            });
        }

        /// <summary>Battery in %; anything outside 0..100 is unknown (-1).</summary>
        public void ReportBattery(int percent)
        {
            DateTime now = DateTime.UtcNow;
            Update(s =>
            {
                s.Battery = percent >= 0 && percent <= 100 ? percent : -1;
                s.LastDataUtc = now;
            });
        }

        /// <summary>Starts the session statistics (min/max/average) again.</summary>
        public void ResetSession()
        {
            Update(s =>
            {
                _sessionSum = 0;
                s.SessionMin = 0;
                s.SessionMax = 0;
                s.SessionAvg = 0;
                s.SessionSamples = 0;
            });
        }
    }
}
