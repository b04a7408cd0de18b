/*
 * Code-behind for the plugin's tabbed settings page. The parameterless constructor only builds the
 * XAML and shows the stream logo preview. The plugin constructor chains to it, sets a view model
 * as DataContext, hosts the history and kcal views, and runs a 500 ms timer while the page is
 * loaded. Each tick refreshes the view model and redraws the heart-rate gauge from the plugin's
 * current state. Most handlers forward to the view model or plugin through null-conditional calls,
 * so a page built without a plugin ignores clicks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Overlay;
using SimHub.Plugins.Styles;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// Pagina impostazioni: design SimHub con tab. Mostra anche l'indicatore della frequenza
    /// cardiaca, lo storico e le kcal.
    /// </summary>
    public partial class SettingsPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stays null when the page comes from the parameterless constructor, so every use of it is
        /// guarded.
        /// </summary>
        private readonly ApexWatchPlugin _plugin;
        private readonly SettingsViewModel _vm;
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Used without a plugin, this leaves the view model and timer unset and only the XAML and
        /// logo preview active.
        /// </summary>
        public SettingsPage()
        {
            InitializeComponent();
            // Anteprima del loghino stream
            StreamLogoPreview.Source = StreamLogoWindow.Logo;
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent first, so the named elements assigned below
        /// already exist.
        /// </summary>
        public SettingsPage(ApexWatchPlugin plugin) : this()
        {
            _plugin = plugin;
            _vm = new SettingsViewModel(plugin);
            DataContext = _vm;

            // Loghino della marca in apertura pagina (res\ApexWatch.Logo.png)
            LogoImage.Source = AppImages.Load(AppImages.Logo);

            // Titolo localizzato del comando che mostra/nasconde il mirino
            ToggleOverlayEditor.FriendlyName = Loc.T("ov_toggle_action");

            // Storico allenamenti: pagina separata ospitata nel tab Storico
            HistoryHost.Content = new HistoryView(plugin);

            // Kcal bruciate: pagina ospitata nel tab Kcal
            KcalHost.Content = new KcalView(plugin);

            // Ticks twice a second; each tick refreshes bindings and the gauge together.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (s, e) => { _vm.Refresh(); UpdateGauge(); };
            // Refreshing once on Loaded avoids showing stale values until the first tick, and
            // stopping on Unloaded means no redraws while the page is off screen; the timer
            // restarts on the next Loaded.
            Loaded += (s, e) => { _vm.Refresh(); UpdateGauge(); _timer.Start(); };
            Unloaded += (s, e) => _timer.Stop();
        }

        /// <summary>
        /// Selezione della scheda (indice); valori fuori intervallo vengono ignorati.
        /// </summary>
        public int SelectedTab
        {
            get => Tabs.SelectedIndex;
            // With four tabs, for example, setting 4 or -1 leaves the current selection unchanged.
            set { if (value >= 0 && value < Tabs.Items.Count) Tabs.SelectedIndex = value; }
        }

        private void UpdateGauge()
        {
            if (_plugin == null || HrGauge == null) return;
            // Any exception while reading state or drawing is swallowed, so a failing tick cannot
            // escape the timer handler and the next tick simply tries again.
            try
            {
                var v = _plugin.State.Current;
                var zones = _plugin.Zones;
                int max = _plugin.Settings.MaxHeartRate;
                // A valid reading maps the heart rate to a zone, and the zone colour falls back to
                // gray when the zone has none.
                if (v.IsHeartRateValid(DateTime.UtcNow))
                {
                    int zone = HeartRateZones.Compute(zones, v.HeartRate);
                    var color = HeartRateZones.ColorOrDefault(HeartRateZones.ColorOf(zones, zone), Colors.Gray);
                    // The percentage is rounded to the nearest integer, so 79.6 is shown as 80.
                    int pct = (int)Math.Round(HeartRateZones.PercentOfMax(v.HeartRate, max));
                    // When the plugin's alert is active, the alarm text is appended after a dash.
                    string sub = Loc.F("hr_pct_max_fmt", pct) + (_plugin.HeartRateAlertActive ? " — " + Loc.T("alarm_caps") : "");
                    HrGauge.Update(v.HeartRate, zone, HeartRateZones.NameOf(zones, zone), color, zones, max, sub);
                }
                else
                {
                    // Messages are checked in order: no watch connected first, then no sensor
                    // contact, otherwise still waiting for data.
                    string waiting = !v.Connected ? Loc.T("no_watch")
                        : !v.SensorContact ? Loc.T("sensor_no_contact") : Loc.T("ov_waiting");
                    // The gauge is drawn with value 0, zone 0 and gray, keeping the zone scale and
                    // maximum.
                    HrGauge.Update(0, 0, waiting, Colors.Gray, zones, max, "");
                }
            }
            catch { }
        }

        // ===== Profili utente =====

        private void OnAddProfileClick(object sender, RoutedEventArgs e) => _vm?.AddProfile();

        private void OnRenameProfileClick(object sender, RoutedEventArgs e) => _vm?.RenameProfile();

        private void OnDeleteProfileClick(object sender, RoutedEventArgs e)
        {
            // With no active profile there is nothing to delete, so no dialog is shown.
            var profile = _plugin?.ActiveProfile;
            if (profile == null) return;
            // Conferma sicura (default "No")
            if (MessageBox.Show(Loc.F("profile_delete_confirm_fmt", profile.Name),
                    "ApexWatch", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            // Id catturato subito: la cancellazione avviene al termine del click.
            string id = profile.Id;
            // The deletion is queued on the dispatcher, so it runs only after this click handler
            // has returned, using the id read before the dialog.
            Dispatcher.BeginInvoke(new Action(() => _plugin.DeleteProfile(id)));
        }

        private void OnLinkWatchClick(object sender, RoutedEventArgs e) => _vm?.LinkConnectedWatch();

        private void OnUnlinkWatchesClick(object sender, RoutedEventArgs e) => _vm?.UnlinkWatches();

        private async void OnActivateLicenseClick(object sender, RoutedEventArgs e)
        {
            // Events need async void handlers; the view model does the actual license work.
            if (_vm != null) await _vm.ActivateLicenseAsync();
        }

        private void OnGetLicenseClick(object sender, RoutedEventArgs e) => _vm?.OpenLicensePage();

        private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
        {
            if (_vm != null) await _vm.CheckUpdateAsync();
        }

        private async void OnInstallUpdateClick(object sender, RoutedEventArgs e)
        {
            if (_vm != null) await _vm.InstallUpdateAsync();
        }

        private async void OnDeactivateLicenseClick(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            // Deactivation goes ahead only on an explicit Yes, and No is the default button.
            if (MessageBox.Show(Loc.T("lic_deactivate_confirm"),
                    "ApexWatch", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                await _vm.DeactivateLicenseAsync();
        }

        private void OnReconnectClick(object sender, RoutedEventArgs e) => _plugin?.RestartSource();

        private void OnResetStatsClick(object sender, RoutedEventArgs e) => _plugin?.ResetSessionStats();

        private void OnApplyPortsClick(object sender, RoutedEventArgs e) => _vm?.ApplyPorts();

        private async void OnScanClick(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            // A failed Bluetooth scan is written to the plugin log and not shown to the user.
            try { await _vm.ScanAsync(); }
            catch (Exception ex)
            {
                // L'errore viene solo tracciato nel log.
                PluginLog.Error("Bluetooth search", ex);
            }
        }

        private void OnUseDeviceClick(object sender, RoutedEventArgs e) => _vm?.UseSelectedDevice();

        private void OnResetOverlayClick(object sender, RoutedEventArgs e) => _vm?.ResetOverlayPosition();

        private void OnLogTextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest log lines visible by scrolling to the end on every text change.
            LogBox.ScrollToEnd();
        }

        // Riquadro colore di una zona cardio
        private void OnZoneSwatchClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked swatch's DataContext identifies the zone row, which is null when the
            // sender is not a FrameworkElement or is not bound to a zone row.
            var row = (sender as FrameworkElement)?.DataContext as ZoneRowViewModel;
            _vm?.PickZoneColor(row);
            // Marking the event handled stops the mouse press from reaching parent elements.
            e.Handled = true;
        }

        // Invio su una casella: applica il valore inserito.
        private void OnZoneTextKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return commits; UpdateSource pushes the typed text into the bound property at
            // once instead of waiting for the binding's own update trigger.
            if (e.Key != Key.Return) return;
            (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }

        // Riquadri colore del mirino
        private void OnOverlayColorSwatchClick(object sender, MouseButtonEventArgs e)
        {
            // The swatch's Tag holds the string key of the overlay colour, and a missing or
            // non-string Tag does nothing.
            var key = (sender as FrameworkElement)?.Tag as string;
            if (key != null) _vm?.PickOverlayColor(key);
            e.Handled = true;
        }

        private void OnOverlayColorResetClick(object sender, RoutedEventArgs e)
        {
            var key = (sender as FrameworkElement)?.Tag as string;
            // Uses the same Tag key as the swatch, so each reset button must carry the key of its
            // colour.
            if (key != null) _vm?.ResetOverlayColor(key);
        }

        // Cornice del mirino: colore dedicato e trasparenza
        private void OnOverlayBorderSwatchClick(object sender, MouseButtonEventArgs e)
        {
            _vm?.PickOverlayBorderColor();
            e.Handled = true;
        }

        private void OnOverlayBorderTransparentClick(object sender, RoutedEventArgs e)
            => _vm?.MakeOverlayBorderTransparent();

        /// <summary>
        /// Zone bounds are recalculated by the view model from the configured maximum heart rate.
        /// </summary>
        private void OnZonesFromMaxClick(object sender, RoutedEventArgs e) => _vm?.ZonesFromMaxHeartRate();

        private void OnResetZonesClick(object sender, RoutedEventArgs e) => _vm?.ResetZones();
    }
}
