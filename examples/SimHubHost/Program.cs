// SimHub's part, for trying the plugin without SimHub on a Windows PC: it creates and starts the
// plugin as SimHub does, shows its settings page and feeds it the data of a running game.
using System;
using System.Windows;
using System.Windows.Threading;
using FenvaRia.ApexWatch;
using GameReaderCommon;
using SimHub.Plugins;

namespace SimHubHost
{
    public static class Program
    {
        private const double LapSeconds = 90;

        [STAThread]
        public static void Main()
        {
            var manager = new PluginManager();
            var plugin = new ApexWatchPlugin();
            plugin.PluginManager = manager;
            plugin.Init(manager);

            // One car on one track: a lap of LapSeconds, the track position and lap moving with time.
            DateTime start = DateTime.UtcNow;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };
            timer.Tick += (s, e) =>
            {
                double seconds = (DateTime.UtcNow - start).TotalSeconds;
                var data = new GameData
                {
                    GameRunning = true,
                    GameName = "AssettoCorsa",
                    NewData = new StatusDataBase
                    {
                        TrackName = "monza",
                        CarModel = "GT3",
                        SessionTypeName = "Practice",
                        CurrentLap = 1 + (int)(seconds / LapSeconds),
                        TrackPositionPercent = seconds % LapSeconds / LapSeconds,
                        SpeedKmh = 160 + 60 * Math.Sin(seconds / 5),
                        LastLapTime = seconds < LapSeconds ? TimeSpan.Zero : TimeSpan.FromSeconds(LapSeconds),
                    },
                };
                plugin.DataUpdate(manager, ref data);
            };

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Content = plugin.GetWPFSettingsControl(manager),
                Width = 1100,
                Height = 800,
            };
            window.Closed += (s, e) => { timer.Stop(); plugin.End(manager); };
            timer.Start();
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(window);
        }
    }
}
