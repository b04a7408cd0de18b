/*
 * A WPF control lets the user pick a stored or in-progress heart-rate session and shows it as a
 * chart, a track map, a lap table and a text readout for the cursor position. Chart and map keep
 * one shared cursor in step. Session lists and files are read on worker tasks, and their results
 * are applied on the UI thread through the synchronization context captured when each task starts.
 * A version counter throws away file loads that a newer selection has overtaken. Plugin events are
 * wired on Loaded and removed on Unloaded, and a two-second timer redraws the live session only
 * while that session is selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    public partial class HistoryView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// These are preset choices for the stored-session limit. The constructor adds the saved
        /// value if it is not among them, so a saved 750 gives the sorted list 50…500, 750, 1000,
        /// 2000.
        /// </summary>
        private static readonly int[] MaxSessionChoices = { 50, 100, 200, 300, 500, 1000, 2000 };

        private readonly ApexWatchPlugin _plugin;
        private readonly DispatcherTimer _liveTimer;
        private SessionInfo _current;
        private SessionData _data;
        /// <summary>
        /// LoadSession increments this counter, and each async load compares the value it captured
        /// against it before showing its result.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// This flag is true while code sets combo, grid or checkbox values, so selection and check
        /// handlers return early instead of loading sessions or saving settings.
        /// </summary>
        private bool _updatingUi;
        /// <summary>
        /// This flag guards against subscribing twice when Loaded fires again after the control is
        /// reattached.
        /// </summary>
        private bool _subscribed;

        public HistoryView()
        {
            // This constructor only builds the markup, so no plugin, timer, event or
            // Loaded/Unloaded handler is wired.
            InitializeComponent();
        }

        public HistoryView(ApexWatchPlugin plugin) : this()
        {
            _plugin = plugin;
            Chart.CursorMoved += OnChartCursorMoved;
            Map.PointPicked += OnMapPointPicked;

            // Saved settings are pushed into the controls under the flag, so the checkbox and
            // combo handlers do not write the same values back and request a save.
            _updatingUi = true;
            MirrorCheck.IsChecked = plugin.Settings.TrackMapMirror;
            Map.Mirror = plugin.Settings.TrackMapMirror;
            Map.Rotation = plugin.Settings.TrackMapRotation;
            RecordCheck.IsChecked = plugin.Settings.RecordSessions;
            var choices = MaxSessionChoices.ToList();
            if (!choices.Contains(plugin.Settings.MaxStoredSessions)) choices.Add(plugin.Settings.MaxStoredSessions);
            choices.Sort();
            MaxSessionsCombo.ItemsSource = choices;
            MaxSessionsCombo.SelectedItem = plugin.Settings.MaxStoredSessions;
            _updatingUi = false;

            // These calls give a legend and the "no session" title before the first asynchronous
            // list arrives.
            ApplyZones();
            ShowData(null, null, false);

            // The timer is created here but only runs between Loaded and Unloaded.
            _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _liveTimer.Tick += (s, e) => OnLiveTick();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public bool ShowWindowButton
        {
            // This property is write-only. The pop-out window sets it to false on its own copy of
            // the view.
            set { WindowButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A plugin is required because the refresh, the timer and the subscriptions all read
            // it.
            if (_plugin == null) return;
            if (!_subscribed)
            {
                _plugin.ZonesChanged += OnZonesChanged;
                if (_plugin.Recorder != null) _plugin.Recorder.SessionsChanged += OnSessionsChanged;
                _subscribed = true;
            }
            RefreshList();
            _liveTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The timer is stopped even when nothing was subscribed. The event handlers are
            // removed so the plugin's events no longer hold this detached view.
            _liveTimer.Stop();
            if (_plugin == null || !_subscribed) return;
            _plugin.ZonesChanged -= OnZonesChanged;
            if (_plugin.Recorder != null) _plugin.Recorder.SessionsChanged -= OnSessionsChanged;
            _subscribed = false;
        }

        private void OnZonesChanged()
        {
            // The handler queues ApplyZones on this control's dispatcher, so the UI work runs on
            // its thread whichever thread raised the event, and the raiser does not wait.
            Dispatcher.BeginInvoke(new Action(ApplyZones));
        }

        private void OnSessionsChanged()
        {
            Dispatcher.BeginInvoke(new Action(RefreshList));
        }

        private void ApplyZones()
        {
            // Without a plugin, a default zone set from HeartRateZones.CreateDefault is used, so
            // chart, map and legend still have zones.
            var zones = _plugin != null ? _plugin.Zones : HeartRateZones.CreateDefault(190);
            Chart.SetZones(zones);
            Map.SetZones(zones);

            // The legend has one entry per zone, such as "Z2  name  (range)", plus a final grey
            // entry for samples without heart rate.
            var legend = new List<LegendItem>();
            for (int i = 0; i < zones.Count; i++)
            {
                legend.Add(new LegendItem
                {
                    Brush = new SolidColorBrush(HeartRateZones.ColorOrDefault(zones[i].Color, System.Windows.Media.Colors.Gray)),
                    Text = "Z" + (i + 1) + "  " + zones[i].Name + "  (" + HeartRateZones.RangeText(zones, i) + ")"
                });
            }
            legend.Add(new LegendItem
            {
                Brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x90, 0x90, 0x90)),
                Text = Loc.T("hr_unavailable")
            });
            Legend.ItemsSource = legend;

            // The readout is rebuilt because it shows the zone number and name for the current
            // heart rate.
            UpdateCursorText(Chart.CursorIndex);
        }

        private void RefreshList()
        {
            if (_plugin == null) return;
            var recorder = _plugin.Recorder;
            string folder = recorder != null ? recorder.Folder : SessionStore.DefaultFolder;
            // The current selection is captured before the listing runs, because the combo's
            // ItemsSource is replaced and the selection must be restored afterwards.
            string keepPath = _current != null ? _current.FilePath : null;
            var keepLive = _current != null && _current.IsLive;

            // The folder is listed off the UI thread, and the continuation runs on the context of
            // the caller, so RefreshList must be called on the UI thread. A failed listing becomes
            // an empty list plus a logged warning.
            Task.Run(() => SessionStore.List(folder)).ContinueWith(t =>
            {
                var stored = t.Status == TaskStatus.RanToCompletion ? t.Result : new List<SessionInfo>();
                if (t.Exception != null) PluginLog.Warn("Reading history: " + t.Exception.GetBaseException().Message);

                var items = new List<SessionInfo>();
                // The live copy is taken when the continuation runs and is listed first. A stored
                // file at the recorder's current path is left out, so the session being written
                // appears only once.
                var liveData = recorder != null ? recorder.GetLiveCopy() : null;
                string livePath = recorder != null ? recorder.CurrentPath : null;
                if (liveData != null) items.Add(SessionInfo.FromData(liveData, livePath, true));
                items.AddRange(stored.Where(i => livePath == null || !string.Equals(i.FilePath, livePath, StringComparison.OrdinalIgnoreCase)));

                _updatingUi = true;
                SessionCombo.ItemsSource = items;
                // The selection is chosen in this order: the live entry if live was selected, then
                // the entry at the previously selected path, then the first item. When a recording
                // ends, the former live path now belongs to a stored file, and that file is
                // picked.
                SessionInfo selected = null;
                if (keepLive) selected = items.FirstOrDefault(i => i.IsLive);
                if (selected == null && keepPath != null)
                    selected = items.FirstOrDefault(i => !i.IsLive && string.Equals(i.FilePath, keepPath, StringComparison.OrdinalIgnoreCase));
                if (selected == null && keepLive && keepPath != null)
                    selected = items.FirstOrDefault(i => string.Equals(i.FilePath, keepPath, StringComparison.OrdinalIgnoreCase));
                if (selected == null && items.Count > 0) selected = items[0];
                SessionCombo.SelectedItem = selected;
                _updatingUi = false;

                // Entries are rebuilt on every refresh, so they are compared by live flag and path
                // rather than by reference. The same stored file is also reloaded when _data is
                // null, as after a failed load.
                bool selectionChanged = selected == null ? _current != null
                    : _current == null || selected.IsLive != _current.IsLive
                      || !string.Equals(selected.FilePath, _current.FilePath, StringComparison.OrdinalIgnoreCase);
                if (selectionChanged) LoadSession(selected);
                else if (selected != null && !selected.IsLive && _data == null) LoadSession(selected);

                DeleteButton.IsEnabled = selected != null && !selected.IsLive;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnSessionSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The handler ignores changes made by RefreshList under the flag and reacts only to
            // the user's choice.
            if (_updatingUi) return;
            var selected = SessionCombo.SelectedItem as SessionInfo;
            DeleteButton.IsEnabled = selected != null && !selected.IsLive;
            LoadSession(selected);
        }

        private void LoadSession(SessionInfo info)
        {
            // The version and _current are updated before any async work, so the live tick and
            // RefreshList see the new selection at once.
            int version = ++_loadVersion;
            _current = info;

            if (info == null) { ShowData(null, null, false); return; }

            // A live session is copied from the recorder synchronously, with no file read and no
            // version check.
            if (info.IsLive)
            {
                ShowData(_plugin.Recorder != null ? _plugin.Recorder.GetLiveCopy() : null, info, false);
                return;
            }

            TitleText.Text = Loc.T("loading");
            string path = info.FilePath;
            // If the user picks A (version 1) and then B (version 2), A's load finishing late is
            // dropped because _loadVersion is already 2.
            Task.Run(() => SessionStore.Load(path)).ContinueWith(t =>
            {
                if (version != _loadVersion) return; // a newer selection arrived

                // On failure or a null result the view is cleared first, then the subtitle is set,
                // because ShowData sets the subtitle to empty for a selected session with no data.
                if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
                {
                    string msg = t.Exception != null ? t.Exception.GetBaseException().Message : Loc.T("empty_file");
                    PluginLog.Warn("Unable to open session " + Path.GetFileName(path) + ": " + msg);
                    ShowData(null, info, false);
                    SubtitleText.Text = Loc.F("open_failed_fmt", msg);
                    return;
                }
                ShowData(t.Result, info, false);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnLiveTick()
        {
            // Every two seconds the live view is redrawn, keeping the chart view. Once the
            // recorder has no live copy, RefreshList moves the selection to the stored file.
            if (_plugin == null || _current == null || !_current.IsLive) return;
            var data = _plugin.Recorder != null ? _plugin.Recorder.GetLiveCopy() : null;
            if (data == null) { RefreshList(); return; }
            ShowData(data, _current, true);
        }

        /// <summary>
        /// keepView is true only from the live tick. It keeps the chart's view and cursor and
        /// avoids rebinding the lap table.
        /// </summary>
        private void ShowData(SessionData data, SessionInfo info, bool keepView)
        {
            _data = data;
            Chart.SetData(data, keepView);
            Map.SetData(data);

            if (data == null)
            {
                TitleText.Text = info == null ? Loc.T("hist_none_title") : Loc.T("session_unavailable");
                SubtitleText.Text = info == null ? Loc.T("hist_none_sub") : "";
                LapGrid.ItemsSource = null;
                CursorText.Text = "";
                return;
            }

            // A leading dot marks the live session. Join drops a missing track or car without
            // leaving a stray separator.
            TitleText.Text = ((info != null && info.IsLive) ? "● " : "") + Join("  ·  ", data.Track, data.Car);

            var c = Loc.Culture;
            var parts = new List<string>
            {
                Capitalize(data.StartLocal.ToString("D", c)),
                data.StartLocal.ToString("t", c)
            };
            if (!string.IsNullOrWhiteSpace(data.SessionType)) parts.Add(data.SessionType);
            if (!string.IsNullOrWhiteSpace(data.Game)) parts.Add(data.Game);
            parts.Add(Loc.F("duration_fmt", HeartRateChart.FormatTime(data.DurationSec)));
            var lapStats = data.ComputeLapStats();
            // Only laps not flagged Partial are counted, so a lap cut off at the start or end is
            // not included.
            int completeLaps = lapStats.Count(l => !l.Partial);
            parts.Add(completeLaps == 1 ? Loc.T("laps_complete_one")
                                        : Loc.F("laps_complete_fmt", completeLaps));
            if (data.AvgHr > 0) parts.Add(Loc.F("hr_summary_fmt", data.AvgHr, data.MinHr, data.MaxHr));
            if (data.Kcal > 0) parts.Add(Loc.F("kcal_fmt", Math.Round(data.Kcal).ToString("0", c)));
            if (info != null && info.IsLive) parts.Add(Loc.T("in_progress"));
            SubtitleText.Text = string.Join("  ·  ", parts);

            // On live ticks the lap grid is rebound only when the lap count changes, so the user's
            // lap selection survives most ticks. The flag stops the rebind from triggering a zoom.
            if (!keepView || LapGrid.Items.Count != lapStats.Count)
            {
                _updatingUi = true;
                LapGrid.ItemsSource = lapStats;
                _updatingUi = false;
            }

            // For newly shown data the cursor starts at the first sample with heart rate. On live
            // ticks the map follows the cursor the chart already has.
            if (!keepView)
            {
                int start = FirstValidHeartRate(data);
                Chart.SetCursor(start, false);
                Map.CursorIndex = start;
                UpdateCursorText(start);
            }
            else
            {
                Map.CursorIndex = Chart.CursorIndex;
                UpdateCursorText(Chart.CursorIndex);
            }
        }

        /// <summary>
        /// This returns the first index with Hr &gt; 0, otherwise 0 when samples exist, or -1 when
        /// there are none, which makes the readout empty. For example, Hr = [0, 0, 142] gives 2.
        /// </summary>
        private static int FirstValidHeartRate(SessionData d)
        {
            for (int i = 0; i < d.Count; i++) if (d.Hr[i] > 0) return i;
            return d.Count > 0 ? 0 : -1;
        }

        private void OnChartCursorMoved(int index)
        {
            // Chart moves drive the map, and map picks drive the chart, so both show one position.
            Map.CursorIndex = index;
            UpdateCursorText(index);
        }

        private void OnMapPointPicked(int index)
        {
            Chart.SetCursor(index, true);
            UpdateCursorText(index);
        }

        private void UpdateCursorText(int index)
        {
            var d = _data;
            // With no data or an index out of range, as with -1 for an empty session, the readout
            // is cleared.
            if (d == null || index < 0 || index >= d.Count)
            {
                CursorText.Text = "";
                return;
            }
            var zones = _plugin != null ? _plugin.Zones : null;
            int hr = d.Hr[index];
            var parts = new List<string>
            {
                Loc.F("lap_n_fmt", d.Lap[index]),
                HeartRateChart.FormatTime(d.T[index])
            };
            if (hr > 0)
            {
                // For zone 0 no "Zn" prefix is printed, only the name NameOf returns for 0.
                int zone = HeartRateZones.Compute(zones, hr);
                parts.Add(hr + " " + Loc.T("bpm") + " (" + (zone > 0 ? "Z" + zone + " " : "") + HeartRateZones.NameOf(zones, zone) + ")");
            }
            else parts.Add(Loc.T("hr_unavailable_lc"));
            parts.Add(Math.Round(d.Speed[index]).ToString(CultureInfo.InvariantCulture) + " km/h");
            // Pos is scaled by 100 and rounded, so 0.437 is shown as 44. Speed and position use
            // invariant digits.
            parts.Add(Loc.F("lap_pos_fmt", Math.Round(d.Pos[index] * 100).ToString(CultureInfo.InvariantCulture)));
            if (d.Pit[index] != 0) parts.Add(Loc.T("in_pit"));
            CursorText.Text = string.Join("   ·   ", parts);
        }

        private void OnLapSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_updatingUi || _data == null) return;
            var lap = LapGrid.SelectedItem as LapStat;
            // A lap whose indices fall outside the current samples is ignored, which covers a grid
            // left over from other data.
            if (lap == null || lap.StartIndex < 0 || lap.EndIndex >= _data.Count) return;
            // The chart is zoomed to the lap's time span, and the cursor is set on the lap's first
            // sample.
            Chart.ZoomTo(_data.T[lap.StartIndex], _data.T[lap.EndIndex]);
            Chart.SetCursor(lap.StartIndex, true);
            Map.CursorIndex = lap.StartIndex;
            UpdateCursorText(lap.StartIndex);
        }

        private void OnFullViewClick(object sender, RoutedEventArgs e)
        {
            Chart.ResetView();
            _updatingUi = true;
            // The lap selection is cleared under the flag so the lap handler does not run for this
            // change.
            LapGrid.SelectedItem = null;
            _updatingUi = false;
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e) { RefreshList(); }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var sel = SessionCombo.SelectedItem as SessionInfo;
            // Live entries and entries without a path cannot be deleted, and the dialog defaults
            // to No.
            if (sel == null || sel.IsLive || string.IsNullOrEmpty(sel.FilePath)) return;
            var answer = MessageBox.Show(
                Loc.T("delete_confirm") + "\n\n" + sel.DisplayText,
                "ApexWatch", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                SessionStore.Delete(sel.FilePath);
                // The session's calorie history entry is removed along with its file. Any error is
                // logged, and the list is still refreshed.
                if (_plugin.Kcal != null) _plugin.Kcal.Remove(KcalHistory.IdFromPath(sel.FilePath));
                PluginLog.Info("Session deleted: " + Path.GetFileName(sel.FilePath));
            }
            catch (Exception ex)
            {
                PluginLog.Error("Deleting session", ex);
            }
            // Clearing _current and _data makes RefreshList treat the selection as changed and
            // load whichever entry comes first.
            _current = null;
            _data = null;
            RefreshList();
        }

        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first so Explorer opens an existing path, and it is quoted
                // so paths with spaces work.
                string folder = _plugin?.Recorder?.Folder ?? SessionStore.DefaultFolder;
                Directory.CreateDirectory(folder);
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex) { PluginLog.Warn("Unable to open the folder: " + ex.Message); }
        }

        private void OnOpenWindowClick(object sender, RoutedEventArgs e)
        {
            if (_plugin == null) return;
            var owner = Window.GetWindow(this);
            // The window gets its own view bound to the same plugin, with the pop-out button
            // hidden so windows do not spawn more windows.
            var view = new HistoryView(_plugin) { ShowWindowButton = false, Margin = new Thickness(12) };
            var win = new Window
            {
                Title = Loc.T("history_window_title"),
                Content = view,
                Width = 1300,
                Height = 900,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true
            };
            // No Owner is set, so the window stands alone. Only the host's background and
            // foreground are copied to match its look.
            if (owner != null)
            {
                win.Background = owner.Background;
                win.Foreground = owner.Foreground;
            }
            win.Show();
        }

        private void OnMirrorChanged(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || _plugin == null) return;
            bool mirror = MirrorCheck.IsChecked == true;
            Map.Mirror = mirror;
            // The map change is applied at once, and the setting is stored through the plugin's
            // save request.
            _plugin.Settings.TrackMapMirror = mirror;
            _plugin.RequestSaveSettings();
        }

        private void OnRotateClick(object sender, RoutedEventArgs e)
        {
            if (_plugin == null) return;
            // The value saved is whatever Map.Rotation holds after the increment, so any wrapping
            // it does is saved too.
            Map.Rotation = Map.Rotation + 1;
            _plugin.Settings.TrackMapRotation = Map.Rotation;
            _plugin.RequestSaveSettings();
        }

        private void OnRecordChanged(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || _plugin == null) return;
            // The current stored-session limit is passed unchanged, since only the recording flag
            // changed.
            _plugin.SetRecordingOptions(RecordCheck.IsChecked == true, _plugin.Settings.MaxStoredSessions);
        }

        private void OnMaxSessionsChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_updatingUi || _plugin == null) return;
            // The type check skips the call when the selection is cleared and SelectedItem is
            // null.
            if (MaxSessionsCombo.SelectedItem is int)
                _plugin.SetRecordingOptions(_plugin.Settings.RecordSessions, (int)MaxSessionsCombo.SelectedItem);
        }

        private static string Join(string separator, params string[] values)
        {
            // Null and whitespace values are dropped before joining, so missing parts leave no
            // empty separators.
            return string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        private static string Capitalize(string text)
        {
            // The first character is uppercased in Loc.Culture, because the long date format can
            // begin with a lowercase word.
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], Loc.Culture) + text.Substring(1);
        }
    }
}
