using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// Calories page: chart of the calories burnt per period, profile fields
    /// and recalculation of the stored history.
    /// </summary>
    public partial class KcalView : UserControl
    {
        private readonly ApexWatchPlugin _plugin;
        private readonly KcalViewModel _vm;
        private readonly DispatcherTimer _timer;
        private bool _subscribed;
        private bool _busy;

        public KcalView()
        {
            InitializeComponent();
        }

        public KcalView(ApexWatchPlugin plugin) : this()
        {
            _plugin = plugin;
            _vm = new KcalViewModel(plugin);
            // Switching period reloads the bars right away, without waiting for the timer.
            _vm.PeriodChanged += () => Refresh(false);
            DataContext = _vm;
            // The 2-second poll refreshes the bars with full false; only history changes and load
            // ask for a full reload.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += (s, e) => Refresh(false);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_plugin == null)
                return;
            // The flag stops a second subscription when Loaded fires again after a tab switch, and
            // Unloaded undoes it so the plugin does not keep the view alive.
            if (!_subscribed && _plugin.Kcal != null)
            {
                _plugin.Kcal.Changed += OnHistoryChanged;
                _subscribed = true;
            }
            Refresh(true);
            _timer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            if (!_subscribed || _plugin?.Kcal == null)
                return;
            _plugin.Kcal.Changed -= OnHistoryChanged;
            _subscribed = false;
        }

        /// <summary>The history may change in the background: reload the
        /// graph on the dispatcher thread.</summary>
        private void OnHistoryChanged()
        {
            // Changed may be raised from a worker thread; the chart can only be touched on the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() => Refresh(true)));
        }

        /// <summary>Reloads the chart bars from the view model; errors are
        /// only logged.</summary>
        private void Refresh(bool full)
        {
            if (_vm == null)
                return;
            try
            {
                Chart.SetData(_vm.Refresh(full));
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Calories page: " + ex.Message);
            }
        }

        /// <summary>Enter commits the field to its binding immediately.</summary>
        private void OnFieldKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }

        /// <summary>Asks for confirmation, recalculates the whole history in the
        /// background and refreshes the graph.</summary>
        private void OnRecalculateClick(object sender, RoutedEventArgs e)
        {
            // _busy and the disabled button together stop two recalculations from running at once.
            if (_plugin?.Kcal == null || _busy)
                return;
            var ask = MessageBox.Show(Loc.T("recalc_confirm"), "ApexWatch",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (ask != MessageBoxResult.Yes)
                return;

            _busy = true;
            RecalcButton.IsEnabled = false;
            _vm.RecalcMessage = Loc.T("recalc_running");
            // The profile is read here on the UI thread, so edits made during the run do not
            // affect it.
            var profile = KcalProfile.FromSettings(_plugin.Settings);
            // The session being recorded is left out of the recalculation.
            var exclude = _plugin.Recorder?.CurrentPath;
            Task.Run(() => _plugin.Kcal.Recalculate(profile, exclude))
                .ContinueWith(t =>
                {
                    _busy = false;
                    RecalcButton.IsEnabled = true;
                    // A fault is shown to the user; reading t.Result in that case would throw.
                    if (t.Exception != null)
                    {
                        _vm.RecalcMessage = t.Exception.GetBaseException().Message;
                        PluginLog.Warn("Calorie recalculation: " + t.Exception.GetBaseException().Message);
                    }
                    else
                    {
                        _vm.RecalcMessage = Loc.F("recalc_done_fmt", t.Result);
                        PluginLog.Info("Calories recalculated for " + t.Result + " sessions.");
                    }
                    Refresh(true);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>One row of the calorie history: date, track, car, duration, average heart rate, kcal.</summary>
    public sealed class KcalSessionRow
    {
        public string DateText { get; set; }
        public string Track { get; set; }
        public string Car { get; set; }
        public string DurationText { get; set; }
        public string AvgHrText { get; set; }
        public string KcalText { get; set; }
    }
}
