/*
 * Backs the settings tab's bindings by reading most values straight from the plugin's settings and
 * state, and writing edits back through plugin calls. Overlay edits are saved and re-applied at
 * once. Live values such as heart rate, zone, recording, device and log are pulled from the
 * plugin's current vitals snapshot each time Refresh runs. Licence, update and overlay-move events
 * from the plugin trigger targeted notifications. Zone edits arrive from ZoneRowViewModel rows
 * through a callback, and all rows are validated together before the plugin receives them. Port
 * texts wait for ApplyPorts, while colour and position texts are checked on set, and rejected
 * input re-announces the property so the control shows the stored value again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using FenvaRia.ApexWatch.Overlay;
using UiForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace FenvaRia.ApexWatch.UI
{
    // ViewModel of the settings tab. It mutates the plugin's ApexWatchSettings
    // object and raises PropertyChanged so that the UI stays in sync.
    public sealed class SettingsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The plugin owns the state this view model edits. Most properties read through it on
        /// every get, so a binding that re-reads after PropertyChanged sees the plugin's current
        /// values rather than a copy held here.
        /// </summary>
        private readonly ApexWatchPlugin _plugin;

        // Last log version refreshed: the log pane rebuilds its text only when it
        // actually changed.
        private int _logVersion = -1;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Construction order matters here. The zone rows must exist before UpdateZoneRanges fills
        /// their range texts, and Refresh runs last so the live fields start from the current
        /// snapshot instead of placeholder defaults such as "--".
        /// </summary>
        public SettingsViewModel(ApexWatchPlugin plugin)
        {
            _plugin = plugin;

            // Port editor texts start from the applied values; validation happens on apply.
            _tcpPortText = Settings.TcpPort.ToString();
            _discoveryPortText = Settings.DiscoveryPort.ToString();
            // The addresses are collected once here and never recomputed, so the list reflects the
            // network state when the view model was created.
            LocalAddresses = BuildLocalAddresses();

            foreach (var zone in _plugin.Zones)
            {
                // Each row receives its position (the current row count, so 0, 1, 2, ...) and the
                // shared OnZoneRowChanged callback. These positions line up with the plugin's zone
                // list, which UpdateZoneRanges and LoadZoneRows rely on when they pair rows and
                // zones by index.
                ZoneRows.Add(new ZoneRowViewModel(ZoneRows.Count, zone, OnZoneRowChanged));
            }

            UpdateZoneRanges();
            Refresh();

            // The licence handler is attached directly, while the update and overlay-move handlers
            // are wrapped in ApexWatchPlugin.RunOnUi before they touch bindable state.
            _plugin.LicenseChanged += RefreshLicense;
            _plugin.Updates.Changed += () => ApexWatchPlugin.RunOnUi(RefreshUpdate);

            // When the overlay is moved, the four position text boxes are re-read from the
            // settings the plugin updated.
            _plugin.OverlayMoved += () => ApexWatchPlugin.RunOnUi(RaiseOverlayPositions);
        }

        /// <summary>
        /// This re-reads _plugin.Settings on every use, so the view model follows the plugin if it
        /// replaces its settings object.
        /// </summary>
        private ApexWatchSettings Settings => _plugin.Settings;

        /// <summary>
        /// Combines the version with an edition label, separated by a middle dot. The edition comes
        /// from the static Edition.Licensed flag, not from the licence service's status.
        /// </summary>
        public string PluginVersion => Loc.F("version_fmt", ApexWatchPlugin.Version) + "  ·  "
            + Loc.T(Edition.Licensed ? "edition_licensed" : "edition_free");

        public bool IsLicensedEdition => Edition.Licensed;

        // --- License -----------------------------------------------------

        private LicenseService Lic => _plugin.License;

        /// <summary>
        /// A missing licence service counts as not active but idle, so controls bound to
        /// IsLicenseIdle stay enabled while the status text is empty.
        /// </summary>
        public bool IsLicenseActive => Lic != null && Lic.Status == LicenseStatus.Active;
        public bool IsLicenseIdle => Lic == null || !Lic.IsBusy;

        public string LicenseStatusText
        {
            get
            {
                // Copies Lic once so every branch below works on the same service instance.
                LicenseService lic = Lic;
                if (lic == null) return "";
                switch (lic.Status)
                {
                    // For an active licence the text lists holder, code and the local short date
                    // of ExpiresUtc. The second end date is appended only when LicenseExpiresUtc
                    // differs from DateTime.MinValue, which marks it as absent.
                    case LicenseStatus.Active:
                        LicenseInfo info = lic.Info;
                        string text = Loc.F("lic_active_fmt", info.Holder, lic.Code,
                            info.ExpiresUtc.ToLocalTime().ToString("d", Loc.Culture));
                        if (info.LicenseExpiresUtc != DateTime.MinValue)
                        {
                            text += " " + Loc.F("lic_until_fmt",
                                info.LicenseExpiresUtc.ToLocalTime().ToString("d", Loc.Culture));
                        }
                        return text;
                    case LicenseStatus.Expired: return Loc.T("lic_expired_offline");
                    case LicenseStatus.Revoked: return Loc.T("lic_err_revoked");
                    case LicenseStatus.LicenseExpired: return Loc.T("lic_err_expired");
                    case LicenseStatus.Invalid: return Loc.T("lic_err_invalid");
                    // Any status not listed above reads as not activated.
                    default: return Loc.T("lic_not_activated");
                }
            }
        }

        private string _licenseCodeInput = "";
        public string LicenseCodeInput
        {
            get { return _licenseCodeInput; }
            // Null from the binding is stored as an empty string, so the activation call never
            // receives null from this property.
            set { Set(ref _licenseCodeInput, value ?? ""); }
        }

        private string _licenseMessage = "";
        public string LicenseMessage
        {
            get { return _licenseMessage; }
            private set { Set(ref _licenseMessage, value); }
        }

        /// <summary>
        /// The device id is shown only when a licence service exists; otherwise the text is empty.
        /// </summary>
        public string LicenseDeviceText => Lic != null ? Loc.F("lic_device_fmt", Lic.DeviceId) : "";

        /// <summary>
        /// Shows a progress message before awaiting, then replaces it with the returned error or a
        /// success text. A null error is the success signal, and only then is the typed code
        /// cleared. RefreshLicense runs in both outcomes so status, device and busy flags are
        /// re-read.
        /// </summary>
        public async Task ActivateLicenseAsync()
        {
            if (Lic == null) return;
            LicenseMessage = Loc.T("lic_activating");
            string error = await Lic.ActivateAsync(LicenseCodeInput);
            LicenseMessage = error ?? Loc.T("lic_activated");
            if (error == null) LicenseCodeInput = "";
            RefreshLicense();
        }

        /// <summary>
        /// A non-null error is reported through the offline deactivation format with the error
        /// inserted, not as a plain failure. The licence properties are re-read afterwards either
        /// way.
        /// </summary>
        public async Task DeactivateLicenseAsync()
        {
            if (Lic == null) return;
            string error = await Lic.DeactivateAsync();
            LicenseMessage = error == null
                ? Loc.T("lic_deactivated")
                : Loc.F("lic_deactivated_offline_fmt", error);
            RefreshLicense();
        }

        /// <summary>
        /// Opens the licence page with shell execution so the system's default handler is used. If
        /// starting it throws, the address and the exception message go into the licence message
        /// field instead.
        /// </summary>
        public void OpenLicensePage()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://licensing.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LicenseMessage = "https://licensing.example (" + ex.Message + ")";
            }
        }

        // --- Updates -----------------------------------------------------

        private UpdateChecker Upd => _plugin.Updates;

        public string UpdateStatusText
        {
            get
            {
                // Maps each UpdateState to a localized line. The available case shows the latest
                // and the running version side by side. Any state not listed falls to the default
                // text with the current version.
                switch (Upd.State)
                {
                    case UpdateState.NotConfigured: return Loc.T("upd_not_configured");
                    case UpdateState.Checking: return Loc.T("upd_checking");
                    case UpdateState.Available:
                        return Loc.F("upd_available_fmt", Upd.LatestVersion, ApexWatchPlugin.Version);
                    case UpdateState.Failed: return Loc.F("upd_failed_fmt", Upd.Error);
                    case UpdateState.Downloading: return Loc.T("upd_downloading");
                    case UpdateState.Started: return Loc.T("upd_started");
                    default: return Loc.F("upd_none_fmt", ApexWatchPlugin.Version);
                }
            }
        }

        public bool IsUpdateAvailable => Upd.State == UpdateState.Available;
        /// <summary>
        /// A check is offered only when an update source is configured and the checker is not busy,
        /// so the button cannot start an overlapping operation.
        /// </summary>
        public bool CanCheckUpdate => Upd.IsConfigured && !Upd.IsBusy;

        /// <summary>
        /// Both methods return the checker's task unchanged. Progress reaches the UI through the
        /// Changed event wired in the constructor, which ends up in RefreshUpdate.
        /// </summary>
        public Task CheckUpdateAsync() => Upd.CheckAsync();
        public Task InstallUpdateAsync() => Upd.InstallAsync();

        /// <summary>
        /// Announces every update-derived property at once, because all three are computed from the
        /// checker's state on each read and have no backing fields.
        /// </summary>
        public void RefreshUpdate()
        {
            OnPropertyChanged(nameof(UpdateStatusText));
            OnPropertyChanged(nameof(IsUpdateAvailable));
            OnPropertyChanged(nameof(CanCheckUpdate));
        }

        /// <summary>
        /// The four licence properties are computed on read, so only these notifications make
        /// bindings fetch them again.
        /// </summary>
        public void RefreshLicense()
        {
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(IsLicenseActive));
            OnPropertyChanged(nameof(IsLicenseIdle));
            OnPropertyChanged(nameof(LicenseDeviceText));
        }

        /// <summary>
        /// Item type for the language combo box; ToString returns the native name, so it displays
        /// without a template.
        /// </summary>
        public sealed class LanguageOption
        {
            public string Code { get; set; }
            public string Text { get; set; }
            public override string ToString() { return Text; }
        }

        public IList<LanguageOption> Languages
        {
            get
            {
                // Loc.Codes and Loc.NativeNames are parallel arrays read by the same index, so
                // entry i pairs code i with its own native name. A new list is built on each read.
                var list = new List<LanguageOption>();
                for (int i = 0; i < Loc.Codes.Length; i++)
                {
                    list.Add(new LanguageOption { Code = Loc.Codes[i], Text = Loc.NativeNames[i] });
                }
                return list;
            }
        }

        // Unknown codes fall back to the current language; a change is applied
        // deferred on the dispatcher.
        public string LanguageCode
        {
            get
            {
                // A stored language missing from Loc.Codes displays as the currently active
                // language instead.
                if (Array.IndexOf(Loc.Codes, Settings.Language) < 0) return Loc.Current;
                return Settings.Language;
            }
            set
            {
                // Ignores null, the already-stored code and codes outside Loc.Codes. The code is
                // copied into a local so the deferred call uses the value chosen now. With no
                // current WPF application, the null-conditional skips the switch entirely.
                if (value == null || value == Settings.Language || Array.IndexOf(Loc.Codes, value) < 0)
                    return;
                string code = value;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    (Action)(() => _plugin.SetLanguage(code)));
            }
        }

        // --- Live view ----------------------------------------------------

        private string _heartRateText = "--";
        /// <summary>
        /// The live-view properties below have private setters and are written only during Refresh.
        /// Each goes through Set, so a refresh with unchanged values raises no notification.
        /// </summary>
        public string HeartRateText
        {
            get { return _heartRateText; }
            private set { Set(ref _heartRateText, value); }
        }

        private string _heartRateDetails = "";
        public string HeartRateDetails
        {
            get { return _heartRateDetails; }
            private set { Set(ref _heartRateDetails, value); }
        }

        private string _zoneText = "";
        public string ZoneText
        {
            get { return _zoneText; }
            private set { Set(ref _zoneText, value); }
        }

        /// <summary>
        /// Starts gray and keeps its last zone colour when the heart rate becomes invalid, since
        /// the invalid branch of Refresh leaves the brush untouched.
        /// </summary>
        private MediaBrush _zoneBrush = MediaBrushes.Gray;
        public MediaBrush ZoneBrush
        {
            get { return _zoneBrush; }
            private set { Set(ref _zoneBrush, value); }
        }

        private string _recordingText = "";
        public string RecordingText
        {
            get { return _recordingText; }
            private set { Set(ref _recordingText, value); }
        }

        private string _deviceText = "";
        public string DeviceText
        {
            get { return _deviceText; }
            private set { Set(ref _deviceText, value); }
        }

        private string _statusText = "";
        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        private string _sessionText = "";
        public string SessionText
        {
            get { return _sessionText; }
            private set { Set(ref _sessionText, value); }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get { return _isConnected; }
            private set { Set(ref _isConnected, value); }
        }

        private string _logText = "";
        /// <summary>
        /// Holds the whole log as one string, replaced in one piece when PluginLog.Version moves.
        /// </summary>
        public string LogText
        {
            get { return _logText; }
            private set { Set(ref _logText, value); }
        }

        // --- Profiles --------------------------------------------------------

        public sealed class ProfileOption
        {
            /// <summary>
            /// Id is what the combo box pushes into ActiveProfileId; Name is shown through
            /// ToString.
            /// </summary>
            public string Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }

        public IList<ProfileOption> Profiles
        {
            get
            {
                // Projects fresh option objects on each read, so after a Profiles notification a
                // binding sees added or renamed profiles.
                return Settings.Profiles
                    .Select(p => new ProfileOption { Id = p.Id, Name = p.Name })
                    .ToList();
            }
        }

        // Binds the combo box (TwoWay on SelectedValue): changing the selection
        // switches profile. The switch is deferred on the dispatcher because the
        // combo box is still mid-selection when the binding pushes the value.
        public string ActiveProfileId
        {
            get { return Settings.ActiveProfileId; }
            set
            {
                // Null and the already-active id are ignored, so writing back the current
                // selection does nothing.
                if (value == null || value == Settings.ActiveProfileId) return;
                string id = value;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    (Action)(() => _plugin.SwitchProfile(id, automatic: false)));
            }
        }

        /// <summary>
        /// Empty when the plugin has no active profile.
        /// </summary>
        public string ActiveProfileName => _plugin.ActiveProfile?.Name ?? "";

        private string _profileNameText = "";
        public string ProfileNameText
        {
            get { return _profileNameText; }
            set { Set(ref _profileNameText, value); }
        }

        // Automatic profile switching, bound directly to the setting and saved at once.
        public bool AutoSwitchProfile
        {
            get { return Settings.AutoSwitchProfile; }
            set
            {
                // Returns early on an unchanged value, so a repeated binding write neither saves
                // the settings nor raises a notification.
                if (Settings.AutoSwitchProfile == value) return;
                Settings.AutoSwitchProfile = value;
                _plugin.RequestSaveSettings();
                OnPropertyChanged(nameof(AutoSwitchProfile));
            }
        }

        /// <summary>
        /// The last remaining profile cannot be deleted; the delete control is enabled only with
        /// two or more profiles.
        /// </summary>
        public bool CanDeleteProfile => Settings.Profiles.Count > 1;

        // Watches linked to the active profile, described for display.
        public string LinkedWatchesText
        {
            get
            {
                UserProfile profile = _plugin.ActiveProfile;
                // No active profile and a profile without watches both produce the same "no
                // watches" text.
                if (profile == null || profile.Watches.Count == 0) return Loc.T("profile_no_watches");
                return string.Join(", ", profile.Watches.Select(w => w.DisplayText));
            }
        }

        public bool HasLinkedWatches
        {
            // True only when an active profile exists and has at least one linked watch, matching
            // the non-empty case of LinkedWatchesText.
            get { return _plugin.ActiveProfile != null && _plugin.ActiveProfile.Watches.Count > 0; }
        }

        private string _connectedWatchText = "";
        public string ConnectedWatchText
        {
            get { return _connectedWatchText; }
            private set { Set(ref _connectedWatchText, value); }
        }

        private bool _canLinkConnectedWatch;
        public bool CanLinkConnectedWatch
        {
            get { return _canLinkConnectedWatch; }
            private set { Set(ref _canLinkConnectedWatch, value); }
        }

        private string _profileMessage = "";
        public string ProfileMessage
        {
            get { return _profileMessage; }
            set { Set(ref _profileMessage, value); }
        }

        private void RefreshProfileStatus(VitalsSnapshot s)
        {
            UserProfile active = _plugin.ActiveProfile;
            // Without a connection or a device key there is nothing to describe or link, so the
            // text falls back and linking is disabled.
            if (!s.Connected || string.IsNullOrEmpty(s.DeviceKey))
            {
                ConnectedWatchText = Loc.T("profile_watch_none");
                CanLinkConnectedWatch = false;
                return;
            }

            // The watch is described from its key and name, and the plugin is asked which profile,
            // if any, already owns that key.
            string desc = LinkedWatch.DescribeKey(s.DeviceKey, s.DeviceName);
            UserProfile owner = _plugin.ProfileForWatch(s.DeviceKey);
            // Example: with profile A active and the watch owned by B, the text names B and
            // linking is enabled. If A owns the watch, the text names A and linking is disabled.
            // If nobody owns it, the unlinked text is shown and linking is enabled.
            ConnectedWatchText = owner != null
                ? Loc.F("profile_watch_linked_fmt", desc, owner.Name)
                : Loc.F("profile_watch_unlinked_fmt", desc);
            // Linking is offered when the watch is not already in this profile; a watch
            // linked to another profile is reassigned here.
            CanLinkConnectedWatch = active != null
                && (owner == null || owner.Id != active.Id);
        }

        // --- Profile actions (called by SettingsControl) ---

        public void AddProfile()
        {
            // The name is trimmed, so a name made only of spaces is rejected with the name error.
            // A valid name goes to the plugin without further checks here.
            string name = (ProfileNameText ?? "").Trim();
            if (name.Length == 0) { ProfileMessage = Loc.T("profile_err_name"); return; }
            _plugin.AddProfile(name);
        }

        public void RenameProfile()
        {
            // Without an active profile the rename does nothing, and this is checked before the
            // name, so no error message appears in that case.
            string name = (ProfileNameText ?? "").Trim();
            UserProfile profile = _plugin.ActiveProfile;
            if (profile == null) return;
            if (name.Length == 0) { ProfileMessage = Loc.T("profile_err_name"); return; }
            _plugin.RenameProfile(profile.Id, name);
        }

        public void LinkConnectedWatch()
        {
            // Re-reads the current snapshot instead of trusting CanLinkConnectedWatch, so a watch
            // that disconnected since the last Refresh is not linked. The key and name go to the
            // plugin together.
            VitalsSnapshot s = _plugin.State.Current;
            UserProfile profile = _plugin.ActiveProfile;
            if (!s.Connected || string.IsNullOrEmpty(s.DeviceKey) || profile == null) return;
            _plugin.LinkWatch(profile.Id, s.DeviceKey, s.DeviceName);
        }

        public void UnlinkWatches()
        {
            // Asks the plugin to unlink the active profile's watches; without an active profile
            // nothing happens.
            UserProfile profile = _plugin.ActiveProfile;
            if (profile != null) _plugin.UnlinkWatches(profile.Id);
        }

        /// <summary>
        /// Copies the plugin's current vitals snapshot into the live-view and profile-status
        /// properties. Because the setters go through Set, calling it repeatedly with unchanged
        /// data raises no notifications.
        /// </summary>
        public void Refresh()
        {
            DateTime now = DateTime.UtcNow;
            VitalsSnapshot s = _plugin.State.Current;

            RefreshProfileStatus(s);

            IsConnected = s.Connected;
            StatusText = s.StatusText;
            // A connected device shows its name, its connection label and, when Battery is zero or
            // more, the battery text. A negative value leaves the battery part out. For example,
            // name W, label L and battery 80 give "W (L) — " followed by the formatted battery.
            DeviceText = s.Connected
                ? s.DeviceName + " (" + s.ConnectionLabel + ")"
                    + (s.Battery >= 0 ? " — " + Loc.F("battery_fmt", s.Battery) : "")
                : Loc.T("no_watch");

            // Freshness is judged against the time captured above. Only a valid reading gets a
            // zone, a percentage and a colour.
            if (s.IsHeartRateValid(now))
            {
                var zones = _plugin.Zones;
                int zone = HeartRateZones.Compute(zones, s.HeartRate);
                HeartRateText = s.HeartRate.ToString();
                // The percentage is taken against the configured maximum heart rate. An active
                // heart-rate alert appends the alarm label after a dash.
                HeartRateDetails = Loc.F("hr_details_fmt",
                    HeartRateZones.PercentOfMax(s.HeartRate, Settings.MaxHeartRate))
                    + (_plugin.HeartRateAlertActive ? " — " + Loc.T("alarm_caps") : "");
                // Zone 0 gets no prefix, so zone 3 reads "Z3 · " followed by its name, while zone
                // 0 shows only its name.
                ZoneText = (zone > 0 ? "Z" + zone + " · " : "") + HeartRateZones.NameOf(zones, zone);
                Color color = HeartRateZones.ColorOrDefault(
                    HeartRateZones.ColorOf(zones, zone), MediaColors.Gray);
                // A brush is a DependencyObject and compares by reference, so a new brush on every
                // pass would raise a notification each time. A brush is built only when the
                // current one is not a solid brush of the same colour, and it is frozen so it is
                // immutable and usable across threads.
                if (!(ZoneBrush is System.Windows.Media.SolidColorBrush existing)
                    || existing.Color != color)
                {
                    var brush = new System.Windows.Media.SolidColorBrush(color);
                    brush.Freeze();
                    ZoneBrush = brush;
                }
            }
            else
            {
                // Without a valid reading the value becomes "--". The details line shows the
                // no-contact text for a connected watch without sensor contact, and the plain unit
                // text in all other cases.
                HeartRateText = "--";
                HeartRateDetails = s.Connected && !s.SensorContact
                    ? Loc.T("sensor_no_contact")
                    : Loc.T("bpm");
                ZoneText = "";
            }

            SessionRecorder rec = _plugin.Recorder;
            // The setting is checked before the recorder, so with recording disabled the disabled
            // text wins even if a recorder exists. While recording, the duration goes through
            // HeartRateChart.FormatTime and the kcal are rounded to a whole number; for example,
            // 152.6 shows as "153".
            if (!Settings.RecordSessions)
            {
                RecordingText = Loc.T("rec_disabled");
            }
            else if (rec != null && rec.IsRecording)
            {
                RecordingText = Loc.F("rec_active_fmt", HeartRateChart.FormatTime(rec.CurrentDurationSeconds),
                    Math.Round(rec.CurrentKcal).ToString("0", Loc.Culture));
            }
            else
            {
                RecordingText = Loc.T("rec_ready");
            }

            // Session statistics appear once at least one sample exists. The average is rounded,
            // and minimum and maximum are shown as stored.
            SessionText = s.SessionSamples > 0
                ? Loc.F("session_stats_fmt", s.SessionMin, Math.Round(s.SessionAvg), s.SessionMax)
                : Loc.T("session_no_data");

            // Live log, rebuilt only when new entries have been added.
            int logVersion = PluginLog.Version;
            // _logVersion starts at -1, so the first pass loads the log whenever PluginLog.Version
            // differs from that. After that, GetText runs only when the version has moved.
            if (logVersion != _logVersion)
            {
                _logVersion = logVersion;
                LogText = PluginLog.GetText();
            }
        }

        /// <summary>
        /// This forms a radio-button pair with IsBluetoothMode, and only a true value acts. A group
        /// unchecks the other button by writing false, which must not change the mode. Both flags
        /// are then re-announced so the other button updates.
        /// </summary>
        public bool IsWifiMode
        {
            get { return Settings.Mode == VitalsConnectionMode.Wifi; }
            set
            {
                if (!value) return;
                _plugin.SetConnectionMode(VitalsConnectionMode.Wifi);
                RaiseModeChanged();
            }
        }

        public bool IsBluetoothMode
        {
            get { return Settings.Mode == VitalsConnectionMode.Bluetooth; }
            set
            {
                if (!value) return;
                _plugin.SetConnectionMode(VitalsConnectionMode.Bluetooth);
                RaiseModeChanged();
            }
        }

        private void RaiseModeChanged()
        {
            OnPropertyChanged(nameof(IsWifiMode));
            OnPropertyChanged(nameof(IsBluetoothMode));
        }

        // --- Network / ports ---------------------------------------------

        // Editable text of the two ports. Applied only through ApplyPorts: typing
        // must not restart the listener on every keystroke.
        private string _tcpPortText;
        public string TcpPortText
        {
            get { return _tcpPortText; }
            set { Set(ref _tcpPortText, value); }
        }

        private string _discoveryPortText;
        public string DiscoveryPortText
        {
            get { return _discoveryPortText; }
            set { Set(ref _discoveryPortText, value); }
        }

        private string _portMessage = "";
        public string PortMessage
        {
            get { return _portMessage; }
            private set { Set(ref _portMessage, value); }
        }

        /// <summary>
        /// Filled once by BuildLocalAddresses in the constructor and never announced as changed.
        /// </summary>
        public string LocalAddresses { get; private set; }

        /// <summary>
        /// Both texts must parse as integers from 1024 to 65535 inclusive; for example, "80" or
        /// "70000" shows the invalid message and nothing changes. Equal ports such as 5000 and 5000
        /// are refused separately. After SetWifiPorts the texts are reloaded from the settings, so
        /// they show what the plugin stored.
        /// </summary>
        public void ApplyPorts()
        {
            if (!int.TryParse(TcpPortText, out int tcp)
                || tcp < 1024 || tcp > 65535 || !int.TryParse(DiscoveryPortText, out int discovery)
                || discovery < 1024 || discovery > 65535)
            {
                PortMessage = Loc.T("ports_invalid");
                return;
            }

            if (tcp == discovery)
            {
                PortMessage = Loc.T("ports_same");
                return;
            }

            _plugin.SetWifiPorts(tcp, discovery);
            TcpPortText = Settings.TcpPort.ToString();
            DiscoveryPortText = Settings.DiscoveryPort.ToString();
            PortMessage = Loc.T("ports_applied");
        }

        // --- Bluetooth ---------------------------------------------------

        private BleDeviceInfo _selectedBleDevice;
        /// <summary>
        /// Setting the selection also re-announces CanUseSelectedDevice, which is derived from the
        /// same field.
        /// </summary>
        public BleDeviceInfo SelectedBleDevice
        {
            get { return _selectedBleDevice; }
            set
            {
                Set(ref _selectedBleDevice, value);
                OnPropertyChanged(nameof(CanUseSelectedDevice));
            }
        }

        public bool CanUseSelectedDevice => _selectedBleDevice != null;

        /// <summary>
        /// Filled by ScanAsync and emptied at the start of each scan.
        /// </summary>
        public ObservableCollection<BleDeviceInfo> BleDevices { get; } = new ObservableCollection<BleDeviceInfo>();

        private bool _isScanning;
        public bool IsScanning
        {
            get { return _isScanning; }
            // IsNotScanning is derived, so its notification is raised here together with
            // IsScanning.
            private set { Set(ref _isScanning, value); OnPropertyChanged(nameof(IsNotScanning)); }
        }

        public bool IsNotScanning => !_isScanning;

        private string _bleMessage = "";
        public string BleMessage
        {
            get { return _bleMessage; }
            private set { Set(ref _bleMessage, value); }
        }

        public string SelectedBleText
        {
            get
            {
                // No watch chosen at all.
                if (Settings.BleWatchId == 0 && Settings.BleAddress == 0)
                    return Loc.T("ble_none_selected");

                // A blank stored name is replaced by the localized no-name text.
                string name = string.IsNullOrWhiteSpace(Settings.BleDeviceName)
                    ? Loc.T("ble_no_name") : Settings.BleDeviceName;

                // An identity comes first; the address is shown only as technical
                // fallback when the firmware announced no identity.
                if (Settings.BleWatchId == 0)
                {
                    return name + " — " + WvProtocol.FormatBleAddress(Settings.BleAddress)
                        + " (" + Loc.T("ble_generic_hr") + ")";
                }

                // The identity is shown as eight upper-case hex digits, so an id of 0x1A2B reads
                // "00001A2B".
                return name + " — ApexWatch ID " + Settings.BleWatchId.ToString("X8");
            }
        }

        // Invoked by the scan button.
        public async Task ScanAsync()
        {
            // The IsScanning guard stops a second click from starting an overlapping scan. The
            // list is emptied before scanning so stale devices disappear.
            if (IsScanning) return;
            IsScanning = true;
            BleMessage = Loc.T("ble_scanning");
            BleDevices.Clear();
            try
            {
                // ConfigureAwait(true) resumes on the captured context, which keeps the additions
                // to the ObservableCollection on the UI thread.
                var found = await RunScanAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(true);
                // The result of the ten-second scan is filtered to devices whose IsApexWatch flag
                // is set, and the first of them is preselected.
                var candidates = found.FindAll(d => d.IsApexWatch);
                foreach (BleDeviceInfo dev in candidates) BleDevices.Add(dev);
                BleMessage = candidates.Count == 0
                    ? Loc.T("ble_none_found")
                    : Loc.F("ble_found_fmt", candidates.Count);
                if (candidates.Count > 0) SelectedBleDevice = candidates[0];
            }
            catch (Exception ex)
            {
                // Any failure, including one from loading the Bluetooth types inside RunScanAsync,
                // is reported in the message and the log. The finally block always clears
                // IsScanning so the button becomes usable again.
                BleMessage = Loc.F("ble_scan_failed_fmt", ex.Message);
                PluginLog.Warn("Bluetooth search failed: " + ex.Message);
            }
            finally
            {
                IsScanning = false;
            }
        }

        // Kept in its own method (NoInlining): referencing the Bluetooth types forces
        // their assembly to load; if that fails, the exception lands in the caller's catch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Task<List<BleDeviceInfo>> RunScanAsync(TimeSpan duration)
        {
            // Passes CancellationToken.None, so nothing in this view model can cancel the scan.
            return BleScanner.ScanAsync(duration, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Hands the selected device's id, address and name to the plugin. It then re-announces the
        /// summary text and both mode flags so the radio buttons re-read Settings.Mode.
        /// </summary>
        public void UseSelectedDevice()
        {
            BleDeviceInfo d = SelectedBleDevice;
            if (d == null) return;
            _plugin.SelectBleDevice(d.WatchId, d.Address, d.Name);
            OnPropertyChanged(nameof(SelectedBleText));
            RaiseModeChanged();
            BleMessage = Loc.T("ble_saved");
        }

        // --- Overlay settings -------------------------------------------

        public bool OverlayEnabled
        {
            get { return Settings.OverlayEnabled; }
            // Each overlay setter writes the setting first and then calls OverlayChanged.
            // CallerMemberName fills in the property name, so this setter announces
            // "OverlayEnabled" without spelling it out.
            set { Settings.OverlayEnabled = value; OverlayChanged(); }
        }

        public bool OverlayLocked
        {
            get { return Settings.OverlayLocked; }
            set { Settings.OverlayLocked = value; OverlayChanged(); }
        }

        public bool OverlayOnlyInGame
        {
            get { return Settings.OverlayOnlyInGame; }
            set { Settings.OverlayOnlyInGame = value; OverlayChanged(); }
        }

        public bool OverlayShowZoneName
        {
            get { return Settings.OverlayShowZoneName; }
            set { Settings.OverlayShowZoneName = value; OverlayChanged(); }
        }

        public bool OverlayPulseAnimation
        {
            get { return Settings.OverlayPulseAnimation; }
            set { Settings.OverlayPulseAnimation = value; OverlayChanged(); }
        }

        public double OverlayScale
        {
            get { return Settings.OverlayScale; }
            set
            {
                // The slider value is rounded to two decimals before storing; for example, 1.2468
                // becomes 1.25. The derived text "125%" is announced separately.
                Settings.OverlayScale = Math.Round(value, 2);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayScaleText));
            }
        }

        public string OverlayScaleText => Math.Round(Settings.OverlayScale * 100) + "%";

        public double OverlayBackgroundOpacity
        {
            get { return Settings.OverlayBackgroundOpacity; }
            set
            {
                Settings.OverlayBackgroundOpacity = Math.Round(value, 2);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayOpacityText));
            }
        }

        public string OverlayOpacityText => Math.Round(Settings.OverlayBackgroundOpacity * 100) + "%";

        public bool StreamLogoEnabled
        {
            get { return Settings.StreamLogoEnabled; }
            set { Settings.StreamLogoEnabled = value; OverlayChanged(); }
        }

        public double StreamLogoScale
        {
            get { return Settings.StreamLogoScale; }
            set
            {
                Settings.StreamLogoScale = Math.Round(value, 2);
                OverlayChanged();
                OnPropertyChanged(nameof(StreamLogoScaleText));
            }
        }

        public string StreamLogoScaleText => Math.Round(Settings.StreamLogoScale * 100) + "%";

        public double StreamLogoBackgroundOpacity
        {
            get { return Settings.StreamLogoBackgroundOpacity; }
            set
            {
                Settings.StreamLogoBackgroundOpacity = Math.Round(value, 2);
                OverlayChanged();
                OnPropertyChanged(nameof(StreamLogoOpacityText));
            }
        }

        public string StreamLogoOpacityText => Math.Round(Settings.StreamLogoBackgroundOpacity * 100) + "%";

        // Default colour of the outline drawn around the overlay card.
        private static readonly Color DefaultOverlayBorderColor = Color.FromRgb(0xFF, 0xCA, 0x28);

        public string OverlayBorderColorText
        {
            get { return Settings.OverlayBorderColor; }
            set
            {
                // Unparsable text is rejected, and the notification makes the text box read the
                // stored value again. Valid text is stored in the normalized form from ToHex, and
                // the swatch brush is re-announced.
                if (!HeartRateZones.TryParseColor(value, out Color parsed))
                {
                    OnPropertyChanged(nameof(OverlayBorderColorText));
                    return;
                }

                Settings.OverlayBorderColor = HeartRateZones.ToHex(parsed);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayBorderBrush));
            }
        }

        public MediaBrush OverlayBorderBrush
        {
            get
            {
                // Builds a new frozen brush on each read from the stored colour, with
                // DefaultOverlayBorderColor as the fallback passed to ColorOrDefault.
                var brush = new MediaSolidColorBrush(
                    HeartRateZones.ColorOrDefault(Settings.OverlayBorderColor, DefaultOverlayBorderColor));
                brush.Freeze();
                return brush;
            }
        }

        public double OverlayBorderOpacity
        {
            get { return Settings.OverlayBorderOpacity; }
            set
            {
                Settings.OverlayBorderOpacity = Math.Round(value, 2);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayBorderOpacityText));
            }
        }

        /// <summary>
        /// At 0.001 or below the text shows the transparent word instead of a percentage. Values
        /// above are rounded, so 0.456 reads "46%".
        /// </summary>
        public string OverlayBorderOpacityText => Settings.OverlayBorderOpacity <= 0.001
            ? Loc.T("transparent_lc")
            : Math.Round(Settings.OverlayBorderOpacity * 100) + "%";

        public double OverlayBorderThickness
        {
            get { return Settings.OverlayBorderThickness; }
            set
            {
                // Rounded to one decimal. The "0.#" format prints 1.0 as "1 px" and 1.5 with one
                // decimal in Loc.Culture's notation, while 0.001 or less shows the none word.
                Settings.OverlayBorderThickness = Math.Round(value, 1);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayBorderThicknessText));
            }
        }

        public string OverlayBorderThicknessText => Settings.OverlayBorderThickness <= 0.001
            ? Loc.T("none_lc")
            : Settings.OverlayBorderThickness.ToString("0.#", Loc.Culture) + " px";

        // Shorthand: hides the border by setting its opacity to zero.
        public void MakeOverlayBorderTransparent()
        {
            // Goes through the property setter, so the zero is saved and applied. The following
            // line announces the slider value once more.
            OverlayBorderOpacity = 0;
            OnPropertyChanged(nameof(OverlayBorderOpacity));
        }

        // Standard Windows colour dialog (System.Windows.Forms.ColorDialog).
        public void PickOverlayBorderColor()
        {
            // The dialog starts at the current border colour or the default. Only red, green and
            // blue are passed, so alpha is not part of the choice, and the stored border colour is
            // offered as a custom swatch.
            Color current = HeartRateZones.ColorOrDefault(Settings.OverlayBorderColor, DefaultOverlayBorderColor);
            try
            {
                using (var dialog = new UiForms.ColorDialog())
                {
                    dialog.AnyColor = true;
                    dialog.FullOpen = true;
                    dialog.Color = Drawing.Color.FromArgb(current.R, current.G, current.B);
                    dialog.CustomColors = ZoneRowViewModel.DialogCustomColors(new[] { Settings.OverlayBorderColor });
                    if (dialog.ShowDialog() != UiForms.DialogResult.OK) return;
                    // The picked colour is written through OverlayBorderColorText, so it takes the
                    // same parse, store and apply path as typed text.
                    OverlayBorderColorText = HeartRateZones.ToHex(Color.FromRgb(
                        dialog.Color.R, dialog.Color.G, dialog.Color.B));
                    OnPropertyChanged(nameof(OverlayBorderColorText));
                    // Picking a colour implies a visible border: otherwise it stays
                    // hidden behind a zero opacity.
                    if (Settings.OverlayBorderOpacity <= 0.001)
                    {
                        OverlayBorderOpacity = 1;
                        OnPropertyChanged(nameof(OverlayBorderOpacity));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Border color picker failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared tail of the overlay setters: announce the property, ask the plugin to save, then
        /// have it re-apply the overlay so the change shows at once. Callers update Settings before
        /// calling, because the plugin reads from there.
        /// </summary>
        private void OverlayChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(name);
            _plugin.RequestSaveSettings();
            _plugin.ApplyOverlaySettings();
        }

        /// <summary>
        /// After the plugin resets the position, the four position texts are re-announced so they
        /// show the new coordinates.
        /// </summary>
        public void ResetOverlayPosition()
        {
            _plugin.ResetOverlayPosition();
            RaiseOverlayPositions();
        }

        public bool OverlayShowHeart
        {
            get { return Settings.OverlayShowHeart; }
            set { Settings.OverlayShowHeart = value; OverlayChanged(); }
        }

        public bool OverlayShowCalories
        {
            get { return Settings.OverlayShowCalories; }
            // Showing or hiding calories also changes whether the kcal position fields are
            // enabled, so that derived flag is re-announced.
            set { Settings.OverlayShowCalories = value; OverlayChanged(); OnPropertyChanged(nameof(IsKcalPositionEnabled)); }
        }

        public bool OverlaySeparate
        {
            get { return Settings.OverlaySeparate; }
            // Separate mode affects both the kcal position fields and the layout choice, so both
            // derived flags are announced.
            set { Settings.OverlaySeparate = value; OverlayChanged(); OnPropertyChanged(nameof(IsKcalPositionEnabled)); OnPropertyChanged(nameof(IsLayoutEnabled)); }
        }

        // The kcal position controls stay usable only with a separate block.
        public bool IsKcalPositionEnabled => Settings.OverlaySeparate && Settings.OverlayShowCalories;

        // The layout applies only while heart and kcal share one card.
        public bool IsLayoutEnabled => !Settings.OverlaySeparate;

        /// <summary>
        /// Index 0 is horizontal and 1 is vertical, matching OverlayLayoutIndex. The list is
        /// rebuilt on each read, so it follows the current language.
        /// </summary>
        public List<string> OverlayLayouts => new List<string>
            { Loc.T("ov_layout_h"), Loc.T("ov_layout_v") };

        public int OverlayLayoutIndex
        {
            // Only 1 selects vertical; any other index, including -1 from an empty selection,
            // stores horizontal.
            get { return Settings.OverlayVertical ? 1 : 0; }
            set { Settings.OverlayVertical = value == 1; OverlayChanged(); }
        }

        /// <summary>
        /// Six entries, indices 0 to 5, which is the range OverlayAnimationIndex clamps to.
        /// </summary>
        public List<string> OverlayAnimations => new List<string>
            { Loc.T("ov_anim_none"), Loc.T("ov_anim_beat"), Loc.T("ov_anim_breath"),
              Loc.T("ov_anim_glow"), Loc.T("ov_anim_bounce"), Loc.T("ov_anim_ripple") };

        public int OverlayAnimationIndex
        {
            // A stored value outside 0 to 5 is shown clamped; for example, 9 shows as 5 and -2 as
            // 0. The setter clamps the same way and keeps the pulse flag in step: any index other
            // than 0 turns it on.
            get { return Math.Max(0, Math.Min(5, Settings.OverlayAnimation)); }
            set { Settings.OverlayAnimation = Math.Max(0, Math.Min(5, value)); Settings.OverlayPulseAnimation = Settings.OverlayAnimation > 0; OverlayChanged(); }
        }

        // --- Colours of the overlay ---------------------------------------

        // Animation choices of the kcal flame icon.
        public List<string> OverlayFlameAnimations => new List<string>
            { Loc.T("ov_anim_none"), Loc.T("ov_flame_flicker"), Loc.T("ov_flame_sway"),
              Loc.T("ov_flame_glow"), Loc.T("ov_flame_flare"), Loc.T("ov_flame_hot") };

        public int OverlayFlameAnimationIndex
        {
            // Clamped to 0 to 5, one index per entry of OverlayFlameAnimations.
            get { return Math.Max(0, Math.Min(5, Settings.OverlayFlameAnimation)); }
            set { Settings.OverlayFlameAnimation = Math.Max(0, Math.Min(5, value)); OverlayChanged(); }
        }

        public string OverlayHeartColorText
        {
            get { return Settings.OverlayHeartColor; }
            // The four colour texts route through SetOverlayColor with a key. The key decides
            // which setting is written and which text-and-brush pair is announced.
            set { SetOverlayColor("heart", value); }
        }

        public string OverlayFlameColorText
        {
            get { return Settings.OverlayFlameColor; }
            set { SetOverlayColor("flame", value); }
        }

        public string OverlayValueColorText
        {
            get { return Settings.OverlayValueColor; }
            set { SetOverlayColor("value", value); }
        }

        public string OverlayLabelColorText
        {
            get { return Settings.OverlayLabelColor; }
            set { SetOverlayColor("label", value); }
        }

        /// <summary>
        /// Swatches for the colour buttons. Heart and label are the optional colours, so their
        /// empty values show dimmed.
        /// </summary>
        public MediaBrush OverlayHeartBrush => SwatchBrush(Settings.OverlayHeartColor, DefaultHeartSwatch, true);
        public MediaBrush OverlayFlameBrush => SwatchBrush(Settings.OverlayFlameColor, DefaultFlameColor, false);
        public MediaBrush OverlayValueBrush => SwatchBrush(Settings.OverlayValueColor, MediaColors.White, false);
        public MediaBrush OverlayLabelBrush => SwatchBrush(Settings.OverlayLabelColor, DefaultLabelSwatch, true);

        // Optional colours left empty are shown as the default colour at reduced
        // opacity; the others show their colour plainly.
        private static MediaBrush SwatchBrush(string hex, Color fallback, bool optional)
        {
            // Only an optional colour with blank text counts as using the default, and it is drawn
            // with alpha 85 of 255 so the swatch looks faded. A non-optional colour takes its
            // fallback from ColorOrDefault at full opacity.
            bool usingDefault = optional && string.IsNullOrWhiteSpace(hex);
            Color color = HeartRateZones.ColorOrDefault(hex, fallback);
            var brush = new MediaSolidColorBrush(usingDefault
                ? Color.FromArgb(85, color.R, color.G, color.B)
                : color);
            brush.Freeze();
            return brush;
        }

        private string GetOverlayColor(string which)
        {
            // Any key other than heart, flame or value reads the label colour.
            switch (which)
            {
                case "heart": return Settings.OverlayHeartColor;
                case "flame": return Settings.OverlayFlameColor;
                case "value": return Settings.OverlayValueColor;
                default: return Settings.OverlayLabelColor;
            }
        }

        // Empty is a valid value only for the optional colours (label, heart): it
        // means "use the theme default". Flame and value need a real colour.
        private void SetOverlayColor(string which, string value)
        {
            // Example: ("flame", "") only re-announces the flame properties and keeps the stored
            // colour, while ("label", "") stores an empty string. Unparsable text also leaves the
            // setting unchanged.
            bool optional = which == "heart" || which == "label";
            string hex;
            if (string.IsNullOrWhiteSpace(value))
            {
                if (!optional) { NotifyOverlayColor(which); return; }
                hex = "";
            }
            else
            {
                if (!HeartRateZones.TryParseColor(value, out Color parsed))
                {
                    NotifyOverlayColor(which);   // invalid input: restore the stored value
                    return;
                }
                // A valid value is stored in the form produced by ToHex, not as typed.
                hex = HeartRateZones.ToHex(parsed);
            }

            // As in GetOverlayColor, an unknown key writes the label colour.
            switch (which)
            {
                case "heart": Settings.OverlayHeartColor = hex; break;
                case "flame": Settings.OverlayFlameColor = hex; break;
                case "value": Settings.OverlayValueColor = hex; break;
                default: Settings.OverlayLabelColor = hex; break;
            }

            OverlayChanged();
            NotifyOverlayColor(which);
        }

        /// <summary>
        /// Each key announces its text and its brush together, so the text box and the swatch stay
        /// in step.
        /// </summary>
        private void NotifyOverlayColor(string which)
        {
            switch (which)
            {
                case "heart": OnPropertyChanged(nameof(OverlayHeartColorText)); OnPropertyChanged(nameof(OverlayHeartBrush)); break;
                case "flame": OnPropertyChanged(nameof(OverlayFlameColorText)); OnPropertyChanged(nameof(OverlayFlameBrush)); break;
                case "value": OnPropertyChanged(nameof(OverlayValueColorText)); OnPropertyChanged(nameof(OverlayValueBrush)); break;
                default: OnPropertyChanged(nameof(OverlayLabelColorText)); OnPropertyChanged(nameof(OverlayLabelBrush)); break;
            }
        }

        public void PickOverlayColor(string which)
        {
            // The starting colour uses the same fallbacks as the swatch brushes, so the dialog
            // opens on what the swatch shows, without the dimming.
            Color fallback = which == "heart" ? DefaultHeartSwatch
                : which == "flame" ? DefaultFlameColor
                : which == "value" ? MediaColors.White
                : DefaultLabelSwatch;
            Color current = HeartRateZones.ColorOrDefault(GetOverlayColor(which), fallback);
            try
            {
                using (var dialog = new UiForms.ColorDialog())
                {
                    dialog.AnyColor = true;
                    dialog.FullOpen = true;
                    dialog.Color = Drawing.Color.FromArgb(current.R, current.G, current.B);
                    if (dialog.ShowDialog() != UiForms.DialogResult.OK) return;
                    // The choice goes through SetOverlayColor like typed text, so it is
                    // normalized, saved, applied and announced the same way.
                    SetOverlayColor(which, HeartRateZones.ToHex(Color.FromRgb(
                        dialog.Color.R, dialog.Color.G, dialog.Color.B)));
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Color dialog: " + ex.Message);
            }
        }

        public void ResetOverlayColor(string which)
        {
            switch (which)
            {
                // Flame and value cannot be empty, so their reset writes an explicit colour. The
                // flame value has the same components as DefaultFlameColor.
                case "flame": SetOverlayColor(which, "#FF7043"); break;
                case "value": SetOverlayColor(which, "#FFFFFF"); break;
                default: SetOverlayColor(which, ""); break;   // empty = theme default (optional)
            }
        }

        /// <summary>
        /// Pairs a display name with the font family used to preview it.
        /// </summary>
        public sealed class FontChoice
        {
            public string Text { get; set; }
            public FontFamily Family { get; set; }
        }

        private List<FontChoice> _fontChoices;
        public List<FontChoice> OverlayFonts
        {
            get
            {
                // Built on first read and cached for the lifetime of this view model. Names and
                // families are paired by the same index i.
                if (_fontChoices != null) return _fontChoices;
                List<string> names = FenvaRia.ApexWatch.Overlay.OverlayFonts.DisplayNames();
                _fontChoices = names.Select((n, i) => new FontChoice { Text = n, Family = FenvaRia.ApexWatch.Overlay.OverlayFonts.Get(i) }).ToList();
                return _fontChoices;
            }
        }

        public int OverlayFontIndex
        {
            // Clamped to 0 to 20 on both read and write, so a stored index above 20 shows as 20.
            get { return Math.Max(0, Math.Min(20, Settings.OverlayFont)); }
            set { Settings.OverlayFont = Math.Max(0, Math.Min(20, value)); OverlayChanged(); }
        }

        // Font sizes in device px.
        public double OverlayValueSize
        {
            get { return Settings.OverlayValueSize; }
            set
            {
                // Rounded to whole pixels, so 17.6 is stored as 18. Math.Round's default rounds
                // midpoints to even, so 16.5 gives 16.
                Settings.OverlayValueSize = Math.Round(value);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayValueSizeText));
            }
        }

        public string OverlayValueSizeText => Math.Round(Settings.OverlayValueSize) + " px";

        public double OverlayLabelSize
        {
            get { return Settings.OverlayLabelSize; }
            set
            {
                Settings.OverlayLabelSize = Math.Round(value);
                OverlayChanged();
                OnPropertyChanged(nameof(OverlayLabelSizeText));
            }
        }

        public string OverlayLabelSizeText => Math.Round(Settings.OverlayLabelSize) + " px";

        // --- Overlay position (typed pixels, device px) -------------------

        private static string Px(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// NumberStyles.Integer accepts surrounding spaces and a leading sign but no decimal point
        /// or grouping, so " -120 " parses and "12.5" fails. The value must lie strictly between
        /// -20000 and 20000, and null counts as empty and fails.
        /// </summary>
        private static bool TryPx(string text, out double v) =>
            double.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
            && v > -20000 && v < 20000;

        public string OverlayLeftText
        {
            // Px rounds and prints without decimals in the invariant culture, so 99.6 reads "100".
            get { return Px(Settings.OverlayLeft); }
            // Valid text is stored and applied. Invalid text only re-announces the property, so
            // the box reverts to the stored position.
            set { if (TryPx(value, out double v)) { Settings.OverlayLeft = v; OverlayChanged(); } else OnPropertyChanged(nameof(OverlayLeftText)); }
        }

        public string OverlayTopText
        {
            get { return Px(Settings.OverlayTop); }
            set { if (TryPx(value, out double v)) { Settings.OverlayTop = v; OverlayChanged(); } else OnPropertyChanged(nameof(OverlayTopText)); }
        }

        public string OverlayKcalLeftText
        {
            get { return Px(Settings.OverlayKcalLeft); }
            set { if (TryPx(value, out double v)) { Settings.OverlayKcalLeft = v; OverlayChanged(); } else OnPropertyChanged(nameof(OverlayKcalLeftText)); }
        }

        public string OverlayKcalTopText
        {
            get { return Px(Settings.OverlayKcalTop); }
            set { if (TryPx(value, out double v)) { Settings.OverlayKcalTop = v; OverlayChanged(); } else OnPropertyChanged(nameof(OverlayKcalTopText)); }
        }

        /// <summary>
        /// Runs when the plugin reports an overlay move and after a reset. The four texts are
        /// recomputed from the settings when the bindings re-read them.
        /// </summary>
        public void RaiseOverlayPositions()
        {
            OnPropertyChanged(nameof(OverlayLeftText));
            OnPropertyChanged(nameof(OverlayTopText));
            OnPropertyChanged(nameof(OverlayKcalLeftText));
            OnPropertyChanged(nameof(OverlayKcalTopText));
        }

        // --- Heart-rate zones ---------------------------------------------

        public ObservableCollection<ZoneRowViewModel> ZoneRows { get; } = new ObservableCollection<ZoneRowViewModel>();

        public double MaxHeartRate
        {
            get { return Settings.MaxHeartRate; }
            set
            {
                // Rounded to a whole bpm, saved, and followed by new range texts, because each
                // percent is relative to the maximum. The zone thresholds themselves do not change
                // here.
                Settings.MaxHeartRate = (int)Math.Round(value);
                SettingChanged(nameof(MaxHeartRate));
                UpdateZoneRanges();
            }
        }

        // Result message of the last zone edit.
        private string _zoneMessage = "";
        public string ZoneMessage
        {
            get { return _zoneMessage; }
            private set { Set(ref _zoneMessage, value); }
        }

        private bool _zoneMessageIsError;
        public bool ZoneMessageIsError
        {
            get { return _zoneMessageIsError; }
            private set { Set(ref _zoneMessageIsError, value); }
        }

        /// <summary>
        /// True while LoadZoneRows writes into the rows. OnZoneRowChanged ignores changes during
        /// that time, so loading several rows does not apply a half-updated set.
        /// </summary>
        private bool _loadingZones;

        private void OnZoneRowChanged(ZoneRowViewModel row)
        {
            // Outside of loading, any single row edit re-validates and applies all rows together.
            if (_loadingZones) return;
            ApplyZoneRows();
        }

        /// <summary>
        /// Nothing reaches the plugin unless every row yields a zone and the thresholds rise
        /// strictly. The first problem found is shown as an error together with the not-applied
        /// note.
        /// </summary>
        private void ApplyZoneRows()
        {
            var zones = new List<HeartRateZoneSetting>();
            foreach (ZoneRowViewModel row in ZoneRows)
            {
                if (!row.TryGetZone(out HeartRateZoneSetting zone, out string error))
                {
                    ShowZoneMessage(error + " " + Loc.T("zone_err_not_applied"), true);
                    return;
                }
                zones.Add(zone);
            }

            // Ascending thresholds: otherwise the zone ranges overlap or leave gaps.
            for (int i = 1; i < zones.Count; i++)
            {
                // Equal thresholds are refused too. Example: minimums 100, 120, 120 stop at i = 2
                // and report zones 3 and 2 as 1-based numbers.
                if (zones[i].MinBpm <= zones[i - 1].MinBpm)
                {
                    ShowZoneMessage(Loc.F("zone_err_order_fmt", i + 1, i) + " "
                        + Loc.T("zone_err_not_applied"), true);
                    return;
                }
            }

            // After the plugin stores the zones, the range texts are recomputed from the plugin's
            // list rather than from the rows.
            _plugin.SetZones(zones);
            UpdateZoneRanges();
            ShowZoneMessage(Loc.T("zones_applied"), false);
        }

        /// <summary>
        /// All zone results share one message slot; the flag lets the view style errors
        /// differently.
        /// </summary>
        private void ShowZoneMessage(string text, bool error)
        {
            ZoneMessage = text;
            ZoneMessageIsError = error;
        }

        private void LoadZoneRows(IList<HeartRateZoneSetting> zones)
        {
            _loadingZones = true;
            try
            {
                // Pairs rows and zones by index up to the shorter of the two lists; anything
                // beyond that is left untouched.
                for (int i = 0; i < ZoneRows.Count && i < zones.Count; i++)
                    ZoneRows[i].Load(zones[i]);
            }
            finally
            {
                _loadingZones = false;
            }
        }

        private void UpdateZoneRanges()
        {
            IList<HeartRateZoneSetting> zones = _plugin.Zones;
            for (int i = 0; i < ZoneRows.Count && i < zones.Count; i++)
            {
                // Each range text adds the zone minimum as a percent of the maximum heart rate;
                // for example, 114 bpm at a maximum of 190 gives 60. A maximum of zero or less
                // shows 0 instead of dividing.
                double pct = Settings.MaxHeartRate > 0
                    ? Math.Round(zones[i].MinBpm * 100.0 / Settings.MaxHeartRate) : 0;
                ZoneRows[i].RangeText = HeartRateZones.RangeText(zones, i) + "  " + Loc.F("zone_range_pct_fmt", pct);
            }
        }

        // "Reset thresholds": keeps the names and colours, and recomputes the
        // thresholds from the max heart rate.
        public void ZonesFromMaxHeartRate()
        {
            // Each row index takes its threshold from ThresholdsFromMax. A row that does not
            // currently yield a valid zone is replaced by the default zone at the same index, so
            // its name and colour reset too.
            int[] thresholds = HeartRateZones.ThresholdsFromMax(Settings.MaxHeartRate);
            var zones = new List<HeartRateZoneSetting>();
            for (int i = 0; i < ZoneRows.Count; i++)
            {
                HeartRateZoneSetting zone;
                if (!ZoneRows[i].TryGetZone(out zone, out _))
                    zone = HeartRateZones.CreateDefault(Settings.MaxHeartRate)[i];
                zone.MinBpm = thresholds[i];
                zones.Add(zone);
            }
            // The rows are loaded while changes are ignored, and then ApplyZoneRows validates and
            // applies the set once.
            LoadZoneRows(zones);
            ApplyZoneRows();
        }

        public void ResetZones()
        {
            // Loads the full default set into the rows and applies it. The restored message then
            // replaces the applied message that ApplyZoneRows shows on success.
            LoadZoneRows(HeartRateZones.CreateDefault(Settings.MaxHeartRate));
            ApplyZoneRows();
            ShowZoneMessage(Loc.T("zones_restored"), false);
        }

        public void PickZoneColor(ZoneRowViewModel row)
        {
            if (row == null) return;
            // The dialog opens on the row's current colour. An OK result writes the pick into the
            // row's text as hex, the same path as typing a colour.
            var col = row.CurrentColor;
            try
            {
                using (var dialog = new UiForms.ColorDialog())
                {
                    dialog.AnyColor = true;
                    dialog.FullOpen = true;
                    dialog.Color = Drawing.Color.FromArgb(col.R, col.G, col.B);
                    // The zone colours are offered as custom swatches.
                    dialog.CustomColors = ZoneRowViewModel.DialogCustomColors(
                        ZoneRows.Select(r => r.ColorText));
                    if (dialog.ShowDialog() != UiForms.DialogResult.OK) return;
                    row.ColorText = HeartRateZones.ToHex(Color.FromRgb(
                        dialog.Color.R, dialog.Color.G, dialog.Color.B));
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Color picker failed: " + ex.Message);
            }
        }

        public bool HeartRateAlertEnabled
        {
            get { return Settings.HeartRateAlertEnabled; }
            // Alert settings are only saved; unlike the overlay properties, they do not call
            // ApplyOverlaySettings.
            set { Settings.HeartRateAlertEnabled = value; SettingChanged(); }
        }

        public double HeartRateAlertThreshold
        {
            get { return Settings.HeartRateAlertThreshold; }
            // Rounded to a whole bpm before storing.
            set { Settings.HeartRateAlertThreshold = (int)Math.Round(value); SettingChanged(); }
        }

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, while MaxHeartRate passes its name
        /// explicitly. Both paths announce first and then request a save.
        /// </summary>
        private void SettingChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(name);
            _plugin.RequestSaveSettings();
        }

        // --- Usage help ---------------------------------------------------

        public string PropertiesHelp
        {
            get
            {
                // Each row pairs a property suffix with the localization key of its description.
                // The table is rebuilt and re-localized on each read.
                var rows = new[]
                {
                    new[] { "HeartRate", "prop_HeartRate" },
                    new[] { "HeartRateValid", "prop_HeartRateValid" },
                    new[] { "HeartRateZone", "prop_HeartRateZone" },
                    new[] { "HeartRateZoneName", "prop_HeartRateZoneName" },
                    new[] { "HeartRateZoneColor", "prop_HeartRateZoneColor" },
                    new[] { "HeartRatePercentMax", "prop_HeartRatePercentMax" },
                    new[] { "HeartRateMaxSetting", "prop_HeartRateMaxSetting" },
                    new[] { "Zone1Name ... Zone5Name", "prop_ZoneName" },
                    new[] { "Zone1MinBpm ... Zone5MinBpm", "prop_ZoneMinBpm" },
                    new[] { "Zone1Color ... Zone5Color", "prop_ZoneColor" },
                    new[] { "HeartRateSessionMin / Max / Avg", "prop_SessionMinMaxAvg" },
                    new[] { "HeartRateAlert", "prop_HeartRateAlert" },
                    new[] { "SensorContact", "prop_SensorContact" },
                    new[] { "SessionRecording", "prop_SessionRecording" },
                    new[] { "SessionRecordingSeconds", "prop_SessionRecordingSeconds" },
                    new[] { "ProfileName", "prop_ProfileName" },
                    new[] { "KcalSession", "prop_KcalSession" },
                    new[] { "KcalPerHour", "prop_KcalPerHour" },
                    new[] { "KcalToday", "prop_KcalToday" },
                    new[] { "Connected", "prop_Connected" },
                    new[] { "ConnectionMode", "prop_ConnectionMode" },
                    new[] { "DeviceName", "prop_DeviceName" },
                    new[] { "WatchBattery", "prop_WatchBattery" },
                    new[] { "DataAgeSeconds", "prop_DataAgeSeconds" },
                    new[] { "StatusText", "prop_StatusText" },
                };

                var sb = new StringBuilder();
                foreach (string[] r in rows)
                {
                    string prop = "ApexWatchPlugin." + r[0];
                    // Names are padded to 50 characters so the descriptions start in one column in
                    // a fixed-width font; a longer name would push its description out of line.
                    sb.Append(prop.PadRight(50)).AppendLine(Loc.T(r[1]));
                }
                sb.AppendLine();
                sb.AppendLine(Loc.T("examples_title"));
                sb.AppendLine("  NCalc:       [ApexWatchPlugin.HeartRate]");
                sb.AppendLine("  JavaScript:  return $prop('ApexWatchPlugin.HeartRate') + ' bpm';");
                // The localized labels are padded to 13 characters, the width of the fixed
                // "NCalc:" and "JavaScript:" prefixes with their spaces, so all example
                // expressions line up.
                sb.AppendLine("  " + (Loc.T("ex_color") + ":").PadRight(13) + "[ApexWatchPlugin.HeartRateZoneColor]");
                sb.AppendLine("  " + (Loc.T("ex_zone_text") + ":").PadRight(13) + "[ApexWatchPlugin.HeartRateZoneName]");
                sb.AppendLine("  kcal:        format([ApexWatchPlugin.KcalSession], '0') + ' kcal'");
                sb.AppendLine();
                sb.AppendLine(Loc.T("actions_line") + ": ApexWatchPlugin.ToggleOverlay, .ResetSessionStats, .Reconnect");
                sb.Append(Loc.T("events_line") + ": ApexWatchPlugin.HeartRateHigh, .HeartRateZoneChanged, .WatchConnected, .WatchDisconnected");
                return sb.ToString();
            }
        }

        private static string BuildLocalAddresses()
        {
            var sb = new StringBuilder();
            try
            {
                // Lists IPv4 addresses of interfaces that are up, skipping loopback and tunnel
                // adapters, one "address   (interface name)" line each.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        // Link-local 169.254.x.x addresses are self-assigned when no address is
                        // configured, so they are left out of the list.
                        if (unicast.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)) continue;
                        sb.AppendLine(unicast.Address + "   (" + nic.Name + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure adds an error line after whatever was collected before
                // it. An empty result shows the no-address text.
                sb.AppendLine(Loc.F("ips_error_fmt", ex.Message));
            }

            string result = sb.ToString().TrimEnd();
            return result.Length == 0 ? Loc.T("ips_none") : result;
        }

        /// <summary>
        /// Fallback colours for the heart, flame and label swatches and for the colour dialogs'
        /// starting values.
        /// </summary>
        private static readonly Color DefaultHeartSwatch = Color.FromRgb(0xEF, 0x53, 0x50);
        private static readonly Color DefaultFlameColor = Color.FromRgb(0xFF, 0x70, 0x43);
        private static readonly Color DefaultLabelSwatch = Color.FromRgb(0xCC, 0xCC, 0xCC);

        /// <summary>
        /// Stores and announces only when the default equality comparer sees a difference. For
        /// types with reference equality, such as brushes, a new object always counts as a change.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged(string name)
        {
            // The null-conditional makes a call with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
