// Stand-in for SimHub's game data types (GameReaderCommon, in the host program): the values a
// game reader hands to the plugins on every DataUpdate. The host program is not on this machine.
using System;

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        /// <summary>The newest data of the running game; null while it has none.</summary>
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public string TrackName { get; set; }
        public string CarModel { get; set; }
        public string SessionTypeName { get; set; }
        public int CurrentLap { get; set; }
        /// <summary>Position on the lap, 0..1 (some games give 0..100).</summary>
        public double TrackPositionPercent { get; set; }
        public double SpeedKmh { get; set; }
        public int IsInPit { get; set; }
        public double OrientationYaw { get; set; }
        public TimeSpan LastLapTime { get; set; }
        /// <summary>X, Y, Z of the car, or null when the game gives none.</summary>
        public double[] CarCoordinates { get; set; }
    }
}
