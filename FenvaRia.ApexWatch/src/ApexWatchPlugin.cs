using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GameReaderCommon;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using FenvaRia.ApexWatch.Overlay;
using FenvaRia.ApexWatch.UI;
using SimHub.Plugins;

namespace FenvaRia.ApexWatch
{
    [PluginDescription("Heart rate from a Wear OS smartwatch via Bluetooth LE or Wi-Fi: 5 custom zones, in-game overlay, dashboard properties, session history with chart and track map, calorie tracking. 11 languages.")]
    [PluginAuthor("fenvaria")]
    [PluginName("ApexWatch")]
    public class ApexWatchPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        private const string SettingsKey = "GeneralSettings";

        public VitalsState State { get; } = new VitalsState();
        private readonly object _sourceLock = new object();
        private readonly object _saveLock = new object();
        private IVitalsSource _source;

        private volatile VitalsOverlayWindow _overlay;       // metric overlay
        private volatile VitalsOverlayWindow _kcalOverlay;   // overlay with the calories burnt
        private volatile StreamLogoWindow _streamLogo;       // stream logo window
        private Timer _saveTimer;

        /// <summary>Whether a game is running (from SimHub DataUpdate).</summary>
        private volatile bool _gameRunning;
        /// <summary>True once End has begun: it cuts off any activity still in flight (open windows).</summary>
        private volatile bool _ending;

        /// <summary>Worker checking for a new version (<see cref="Core.UpdateChecker"/>).</summary>
        public UpdateChecker Updates { get; } = new UpdateChecker();

        private volatile bool _hrAlertActive;
        private bool _wasConnected;
        private bool _recorderErrorLogged;

        /// <summary>Licensing status: <see cref="Core.Security.LicenseStatus"/>.</summary>
        public LicenseService License { get; private set; }
        private DateTime _lastLicenseCheckUtc = DateTime.MinValue;

        /// <summary>
        /// Current settings. Lives as long as the plugin and stays referenced by
        /// the window bindings, so never reassign it, only mutate its properties.
        /// </summary>
        public ApexWatchSettings Settings { get; private set; }

        /// <summary>Automatic recording of the sessions.</summary>
        public SessionRecorder Recorder { get; private set; }

        /// <summary>Calorie history of the active profile.</summary>
        public KcalHistory Kcal { get; private set; }

        public PluginManager PluginManager { get; set; }

        /// <summary>Zone array, refreshed on language changes and when zones are edited.</summary>
        private volatile HeartRateZoneSetting[] _zones = new HeartRateZoneSetting[0];
        private string _lastDeviceKey = "";
        private readonly object _profileSync = new object();
        private int _lastZone = -1;

        /// <summary>Whether a game is currently running.</summary>
        public bool IsGameRunning => _gameRunning;

        /// <summary>Whether the high heart rate alert is active.</summary>
        public bool HeartRateAlertActive => _hrAlertActive;

        /// <summary>The current heart rate zones.</summary>
        public IList<HeartRateZoneSetting> Zones => _zones;

        public void Init(PluginManager pluginManager)
        {
            PluginLog.Info($"Starting ApexWatch {Version} (author: fenvaria)");
            ApexWatchSettings importedFromWatchVitals = TryReadWatchVitalsSettings();
            Settings = importedFromWatchVitals
                ?? this.ReadCommonSettings(SettingsKey, () => new ApexWatchSettings());
            string fromInstaller = Core.Loc.ReadInstallerLanguage(out long installerStamp);
            // The installer language only wins when its stamp differs from the one already
            // consumed, so a later change in the settings window survives restarts.
            if (fromInstaller != null && installerStamp != Settings.InstallerLanguageStamp)
            {
                Settings.Language = fromInstaller;
                Settings.InstallerLanguageStamp = installerStamp;
                PluginLog.Info("Language chosen in the installer: " + fromInstaller);
            }
            Core.Loc.Apply(Settings.Language);
            // A stored language that is not among the known codes leaves Loc on its detected
            // language; that detected code is written back so the next start finds a valid value.
            bool languageAutoDetected = Array.IndexOf(Core.Loc.Codes, Settings.Language) < 0;
            if (languageAutoDetected)
                Settings.Language = Core.Loc.Current;
            PluginLog.Info("Language: " + Core.Loc.Current + (languageAutoDetected ? " (detected)" : ""));

            // Normalize runs both before and after ApplyTo: the first pass makes ActiveProfile
            // resolvable from possibly raw or imported settings, the second clamps the values the
            // profile just applied.
            Settings.Normalize();
            UserProfile profile = Settings.ActiveProfile;
            profile.ApplyTo(Settings);
            Settings.Normalize();
            // Zones are translated before cloning so default zone names appear in the current
            // language; _zones is a private copy, so later edits to Settings.Zones do not reach
            // DataUpdate until SetZones or a profile switch recopies it.
            Settings.Zones = HeartRateZones.TranslateDefaultNames(Settings.Zones);
            _zones = CloneZones(Settings.Zones);
            PluginLog.Info("Profile: " + profile.Name + " (" + Settings.Profiles.Count + " profiles)");

            // The timer is created disarmed; it only fires after RequestSaveSettings arms it.
            _saveTimer = new Timer(_ => SaveSettingsNow(), null, Timeout.Infinite, Timeout.Infinite);
            // A save is scheduled only when this start changed the stored settings (import,
            // installer language or detected language).
            if (importedFromWatchVitals != null || fromInstaller != null || languageAutoDetected)
                RequestSaveSettings();

            Recorder = new SessionRecorder(profile.SessionsFolder)
            {
                Enabled = Settings.RecordSessions,
                MaxStoredSessions = Settings.MaxStoredSessions,
                Profile = KcalProfile.FromSettings(Settings)
            };
            Kcal = new KcalHistory(profile.KcalHistoryPath, profile.SessionsFolder);
            Kcal.Load();
            Recorder.SessionSaved += OnSessionSaved;
            Loc.LanguageChanged += OnLanguageChanged;
            License = new LicenseService(AppDataFolder.Root);
            // This is a delegate so the licence status is read when it is called, not captured
            // once at start.
            OfficialApp.ReceiverLicensed = () => Edition.Licensed && License != null
                && License.Status == LicenseStatus.Active;
            License.Load();
            License.Changed += OnLicenseChanged;
            // Changed is subscribed before RestoreIfNeeded so a status change raised by the
            // restore reaches OnLicenseChanged.
            License.RestoreIfNeeded();
            PluginLog.Info($"Edition: {Edition.Name}"
                + (Edition.Licensed ? $", license {License.Status}" : ""));

            // Shortly after the start, silently check if a new version is out.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(5000).ConfigureAwait(false);   // do not slow down SimHub startup
                    // _ending is checked after the delay because End can run during those five
                    // seconds.
                    if (!_ending) await Updates.CheckAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { PluginLog.Error("Update check", ex); }
            });

            AttachProperties();
            RegisterActionsAndEvents();

            // The source starts after properties and events are registered, so the first data
            // already has its dashboard properties and events.
            RestartSource();
            RunOnUi(EnsureOverlay);

            // The history is completed in background from the session files of the active profile,
            // after migrating the sessions left by Watch Vitals.
            Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(2000);   // let SimHub finish starting up first
                    AppDataFolder.MigrateFromWatchVitals(SessionStore.DefaultFolder);
                    // Runs on a pool thread and may overlap the first recorded sessions;
                    // Recorder.CurrentPath is passed along with the profile.
                    int calculated = Kcal.ImportMissing(Recorder.Profile, Recorder.CurrentPath);
                    if (calculated > 0)
                        PluginLog.Info("Calories calculated for " + calculated + " sessions already in the history.");
                    Recorder.NotifySessionsChanged();   // main-window views refresh when there is something new
                }
                catch (Exception ex) { PluginLog.Warn("Calorie history import: " + ex.Message); }
            });
        }

        /// <summary>
        /// One-time migration from the Watch Vitals settings. It only runs when our own
        /// settings file does not exist yet, so it never overrides a later configuration.
        /// </summary>
        private static ApexWatchSettings TryReadWatchVitalsSettings()
        {
            try
            {
                string common = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common");
                string own = Path.Combine(common, "ApexWatchPlugin.GeneralSettings.json");
                string other = Path.Combine(common, "WatchVitalsPlugin.GeneralSettings.json");
                // Import happens only when our own file is absent and the Watch Vitals file
                // exists, so it happens at most until the first own save.
                if (File.Exists(own) || !File.Exists(other)) return null;
                var imported = Newtonsoft.Json.JsonConvert.DeserializeObject<ApexWatchSettings>(File.ReadAllText(other));
                if (imported != null) PluginLog.Info("Settings imported from Watch Vitals.");
                return imported;
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Watch Vitals settings not imported: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A recorded session becomes an entry in the calorie history of the profile
        /// whose folder holds the written file.
        /// </summary>
        private void OnSessionSaved(SessionData snapshot, string path)
        {
            // The entry is built before the null check on Kcal, so the calorie value comes from
            // the snapshot and not from the active profile's history.
            KcalEntry entry = KcalHistory.FromSession(snapshot, path, snapshot.Kcal, Recorder.Profile);
            // A profile name stored in the snapshot overrides the one taken from Recorder.Profile,
            // keeping the profile that was active while recording.
            if (!string.IsNullOrEmpty(snapshot.KcalProfile)) entry.Profile = snapshot.KcalProfile;
            KcalHistory history = Kcal;
            if (history == null) return;
            string folder = Path.GetDirectoryName(path) ?? "";
            // Trailing separators are trimmed and case is ignored because Windows paths "C:\x\"
            // and "c:\x" name the same folder.
            if (string.Equals(folder.TrimEnd('\\', '/'), (history.SessionsFolder ?? "").TrimEnd('\\', '/'),
                              StringComparison.OrdinalIgnoreCase))
            {
                // Calories go where the session is: changing folder must not lose or move them
                history.AddOrUpdate(entry);
            }
            else
            {
                // A session saved after a profile switch lands in the previous profile's folder;
                // its history is loaded from disk and updated there, so those calories are not
                // credited to the new profile.
                UserProfile other = Settings.Profiles
                    .FirstOrDefault(p => string.Equals(p.SessionsFolder.TrimEnd('\\', '/'),
                                                       folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                // A folder that belongs to no profile keeps no calorie entry.
                if (other == null) return;
                var foreign = new KcalHistory(other.KcalHistoryPath, other.SessionsFolder);
                foreign.Load();
                foreign.AddOrUpdate(entry);
            }
        }

        // ------------------------------------------------------------ profiles

        /// <summary>The active profile, or null before the plugin is initialised.</summary>
        public UserProfile ActiveProfile => Settings?.ActiveProfile;

        /// <summary>
        /// Switches to the given profile: its preferences are applied to the
        /// running settings (see <see cref="UserProfile"/> for the per-profile
        /// list) and calories/sessions go to its history folder, so the whole
        /// application reflects the new profile. No-op when the profile is unknown
        /// or already active.
        /// </summary>
        public bool SwitchProfile(string id, bool automatic = false)
        {
            if (Settings == null) return false;
            UserProfile next;
            lock (_profileSync)
            {
                next = Settings.FindProfile(id);
                // Returning false for the profile already active lets callers such as AddProfile
                // detect that nothing was switched.
                if (next == null || next.Id == Settings.ActiveProfileId) return false;

                // The outgoing profile captures the running settings before the next one
                // overwrites them, or edits made since the last save would be lost.
                Settings.CaptureActiveProfile();
                next.ApplyTo(Settings);
                Settings.ActiveProfileId = next.Id;
                Settings.Normalize();
                Settings.Zones = HeartRateZones.TranslateDefaultNames(Settings.Zones);
                _zones = CloneZones(Settings.Zones);
                // Alert and zone state are reset so the new profile's thresholds and zones do not
                // inherit a high alert or fire a zone-change event against the previous zones.
                _hrAlertActive = false;
                _lastZone = -1;

                if (Recorder != null)
                {
                    // The recorder switches folder under the same lock, so a session saved after
                    // this point goes to the new profile.
                    Recorder.SwitchFolder(next.SessionsFolder);
                    Recorder.Enabled = Settings.RecordSessions;
                    Recorder.MaxStoredSessions = Settings.MaxStoredSessions;
                    Recorder.Profile = KcalProfile.FromSettings(Settings);
                }
                Kcal?.Switch(next.KcalHistoryPath, next.SessionsFolder);
                // Session statistics and the session maximum belong to one user, so they start
                // again for the new profile.
                State.ResetSession();   // stats and session max heart rate are per user
            }
            // Logging, saving and notifications run outside the lock so event handlers in the UI
            // cannot block on or re-enter _profileSync.
            PluginLog.Info("Profile: " + next.Name + (automatic
                ? " (watch " + LinkedWatch.DescribeKey(_lastDeviceKey, State.Current.DeviceName) + ")" : ""));
            RequestSaveSettings();
            try { ZonesChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Zone update: " + ex.Message); }
            ApplyOverlaySettings();
            RaiseProfileChanged();
            // In the new folder there may be sessions without calories yet: complete that history right away.
            KcalHistory history = Kcal;
            SessionRecorder recorder = Recorder;
            if (history != null && recorder != null)
                Task.Run(() =>
                {
                    try { history.ImportMissing(recorder.Profile, recorder.CurrentPath); }
                    catch (Exception ex) { PluginLog.Warn("Calorie history import: " + ex.Message); }
                });
            return true;
        }

        /// <summary>Adds a new profile with the current preferences as starting point and switches to it.</summary>
        public UserProfile AddProfile(string name)
        {
            if (Settings == null) return null;
            UserProfile created;
            lock (_profileSync)
            {
                created = UserProfile.CreateNew(UniqueProfileName(name));
                Settings.Profiles.Add(created);
            }
            PluginLog.Info("Profile added: " + created.Name);
            // When the switch does not happen, its own save and notification are missing, so they
            // are issued here.
            if (!SwitchProfile(created.Id, false)) { RequestSaveSettings(); RaiseProfileChanged(); }
            return created;
        }

        public void RenameProfile(string id, string name)
        {
            UserProfile profile = Settings?.FindProfile(id);
            if (profile == null || string.IsNullOrWhiteSpace(name)) return;
            lock (_profileSync) profile.Name = UniqueProfileName(name, profile.Id);
            RequestSaveSettings();
            RaiseProfileChanged();
        }

        /// <summary>
        /// Deletes a profile together with its sessions and history.
        /// The last remaining profile cannot be deleted.
        /// </summary>
        public bool DeleteProfile(string id)
        {
            UserProfile profile = Settings?.FindProfile(id);
            // At least one profile always remains, since the settings need an active profile.
            if (profile == null || Settings.Profiles.Count <= 1) return false;
            if (profile.Id == Settings.ActiveProfileId)
            {
                UserProfile fallback = Settings.Profiles.First(p => p.Id != id);
                // The active profile is moved away first so its preferences are captured and the
                // recorder leaves its folder before the data is deleted.
                SwitchProfile(fallback.Id);
            }
            lock (_profileSync) Settings.Profiles.Remove(profile);
            PluginLog.Info("Profile deleted: " + profile.Name);
            DeleteProfileData(profile);
            RequestSaveSettings();
            RaiseProfileChanged();
            return true;
        }

        /// <summary>
        /// Removes the sessions and history of a deleted profile: its own folder for
        /// additional profiles, and only the profile's own files for the default one
        /// (which lives in the common ApexWatch folder that other profiles may use too).
        /// </summary>
        private static void DeleteProfileData(UserProfile profile)
        {
            try
            {
                // The default profile shares the common folder with others, so only its own
                // sessions folder and history file go, never DataFolder as a whole.
                if (profile.Id == "default")
                {
                    if (Directory.Exists(profile.SessionsFolder)) Directory.Delete(profile.SessionsFolder, true);
                    if (File.Exists(profile.KcalHistoryPath)) File.Delete(profile.KcalHistoryPath);
                }
                else if (Directory.Exists(profile.DataFolder))
                    Directory.Delete(profile.DataFolder, true);
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Profile data not deleted: " + ex.Message);
            }
        }

        // ------------------------------------------------- profile per watch

        /// <summary>
        /// Links a device (as reported by the source) to a profile, moving it away
        /// from any other profile: one watch belongs to exactly one profile.
        /// </summary>
        public void LinkWatch(string profileId, string key, string name)
        {
            UserProfile profile = Settings?.FindProfile(profileId);
            if (profile == null || string.IsNullOrEmpty(key)) return;
            lock (_profileSync)
            {
                // Removing the key from every profile first keeps each watch in exactly one
                // profile, including when it is linked again to the same profile.
                foreach (UserProfile other in Settings.Profiles)
                    other.Watches.RemoveAll(w => w.Key == key);
                profile.Watches.Add(new LinkedWatch { Key = key, Name = name ?? "" });
            }
            PluginLog.Info("Watch " + LinkedWatch.DescribeKey(key, name) + " linked to profile " + profile.Name);
            RequestSaveSettings();
            RaiseProfileChanged();
        }

        /// <summary>Forgets the watches linked to a profile: it goes back to unidentified-watch behaviour.</summary>
        public void UnlinkWatches(string profileId)
        {
            UserProfile profile = Settings?.FindProfile(profileId);
            if (profile == null || profile.Watches.Count == 0) return;
            lock (_profileSync) profile.Watches.Clear();
            RequestSaveSettings();
            RaiseProfileChanged();
        }

        /// <summary>The profile linked to a device, or null when it is unknown (or empty).</summary>
        public UserProfile ProfileForWatch(string key)
        {
            return string.IsNullOrEmpty(key) ? null : Settings?.Profiles.FirstOrDefault(p => p.HasWatch(key));
        }

        /// <summary>
        /// A device just finished identifying itself: switch to the linked profile if
        /// automatic switching is enabled; otherwise, when the active profile has no
        /// watch yet, link the device to it.
        /// </summary>
        private void OnWatchIdentified(string key, string name)
        {
            if (string.IsNullOrEmpty(key) || Settings == null) return;
            UserProfile linked = ProfileForWatch(key);
            if (linked != null)
            {
                // A linked watch never relinks: with automatic switching off, the active profile
                // simply stays.
                if (Settings.AutoSwitchProfile && linked.Id != Settings.ActiveProfileId)
                    SwitchProfile(linked.Id, true);
                return;
            }
            UserProfile current = Settings.ActiveProfile;
            // Only a profile with no watch yet adopts an unknown device, so an unknown watch never
            // steals a profile that already has one.
            if (current != null && current.Watches.Count == 0)
            {
                LinkWatch(current.Id, key, name);
                return;
            }
            PluginLog.Info("Watch " + LinkedWatch.DescribeKey(key, name) + " is not linked to any profile: using "
                           + (current != null ? current.Name : "-"));
            RaiseProfileChanged();
        }

        /// <summary>Profile name with a number appended when another profile already uses it.</summary>
        private string UniqueProfileName(string name, string exceptId = null)
        {
            string baseName = string.IsNullOrWhiteSpace(name) ? Loc.F("profile_default_name_fmt", Settings.Profiles.Count + 1) : name.Trim();
            // Names are capped at 40 characters before the suffix is added, so a suffixed name can
            // be slightly longer.
            if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
            string candidate = baseName;
            // Names compare case-insensitively in the current culture; exceptId keeps a profile
            // being renamed from clashing with its own name. Example: "Anna" taken gives "Anna
            // (2)", then "Anna (3)".
            for (int n = 2; Settings.Profiles.Any(p => p.Id != exceptId
                             && string.Equals(p.Name, candidate, StringComparison.CurrentCultureIgnoreCase)); n++)
                candidate = baseName + " (" + n + ")";
            return candidate;
        }

        private void RaiseProfileChanged()
        {
            try { ProfileChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Profile update: " + ex.Message); }
        }

        private void OnLanguageChanged()
        {
            if (Settings == null) return;
            // If zones still carry the names of the previous language, translate them too
            List<HeartRateZoneSetting> translated = HeartRateZones.TranslateDefaultNames(Settings.Zones);
            bool changed = false;
            // Only names that actually changed trigger SetZones, which saves and renormalises;
            // otherwise only the overlays refresh their texts.
            for (int i = 0; i < translated.Count && i < Settings.Zones.Count; i++)
                if (translated[i].Name != Settings.Zones[i].Name) changed = true;
            if (changed)
            {
                SetZones(translated);   // saves, notifies the UI and refreshes the overlays
                return;
            }
            ApplyOverlaySettings();
        }

        /// <summary>Switches the interface language and saves it; the settings window follows via <see cref="Core.Loc.LanguageChanged"/>.</summary>
        public void SetLanguage(string code)
        {
            if (Settings == null || Array.IndexOf(Core.Loc.Codes, code) < 0) return;
            Settings.Language = code;
            RequestSaveSettings();
            PluginLog.Info("Language set to " + code);
            Core.Loc.Apply(code);   // fires Loc.LanguageChanged -> OnLanguageChanged updates the zones
        }

        /// <summary>Applies the calorie profile after its settings were edited, and saves.</summary>
        public void ApplyKcalProfile()
        {
            Settings.Normalize();
            if (Recorder != null)
                Recorder.Profile = KcalProfile.FromSettings(Settings);
            RequestSaveSettings();
        }

        public void End(PluginManager pluginManager)
        {
            // Set before any teardown so EnsureOverlay, RestartSource and OnLicenseChanged, which
            // may still be queued on other threads, return early instead of reopening windows or a
            // connection.
            _ending = true;   // from here nothing may reopen windows
            PluginLog.Info("Stopping ApexWatch");
            Core.Loc.LanguageChanged -= OnLanguageChanged;
            // The recording is finished before the source stops, so the last samples are written
            // while the connection state is still intact; saveImmediately avoids relying on a
            // timer that is about to be disposed.
            try { Recorder?.Finish(saveImmediately: true); } catch (Exception ex) { PluginLog.Error("Closing session recording", ex); }
            lock (_sourceLock) StopSourceLocked();
            // The fields are copied and cleared first so that nothing reaching them after this
            // point sees a window that is about to close.
            Window[] overlays = { _overlay, _kcalOverlay, _streamLogo };
            _overlay = null;
            _kcalOverlay = null;
            _streamLogo = null;
            // Close the windows on their own thread: SimHub can call End
            // from a different thread and the window must be stopped on the UI one.
            RunOnUi(() =>
            {
                foreach (Window overlay in overlays)
                    try { overlay?.Close(); } catch { }
            });
            // The debounce timer is disposed before the final save so a pending tick cannot run
            // SaveSettingsNow concurrently after End; _saveLock still serialises the two if one is
            // already running.
            try { _saveTimer?.Dispose(); } catch { }
            SaveSettingsNow();
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            _gameRunning = data != null && data.GameRunning;

            ApexWatchSettings s = Settings;
            if (s == null) return;

            DateTime now = DateTime.UtcNow;
            VitalsSnapshot snapshot = State.Current;

            // Licensing: periodic expiry check and refresh of the key when due.
            if (Edition.Licensed && now - _lastLicenseCheckUtc > TimeSpan.FromMinutes(1))
            {
                _lastLicenseCheckUtc = now;
                License?.CheckExpiry();
                License?.RefreshIfNeeded();
            }

            // Watch connections/disconnections: events and session recording
            if (snapshot.Connected != _wasConnected)
            {
                _wasConnected = snapshot.Connected;
                this.TriggerEvent(snapshot.Connected ? "WatchConnected" : "WatchDisconnected");
                if (snapshot.Connected)
                {
                    _lastDeviceKey = snapshot.DeviceKey ?? "";
                    OnWatchIdentified(_lastDeviceKey, snapshot.DeviceName);
                }
            }
            else if (snapshot.Connected && (snapshot.DeviceKey ?? "") != _lastDeviceKey)
            {
                // Devices can identify themselves after the link is up:
                // follow the profile linked to them when that happens, without reconnecting.
                _lastDeviceKey = snapshot.DeviceKey ?? "";
                OnWatchIdentified(_lastDeviceKey, snapshot.DeviceName);
            }

            // High heart rate alert with hysteresis (hold-down on exit)
            int hr = snapshot.ValidHeartRate(now);
            if (!_hrAlertActive)
            {
                // hr > 0 keeps a missing or stale reading from raising the alert.
                if (s.HeartRateAlertEnabled && hr > 0 && hr >= s.HeartRateAlertThreshold)
                {
                    _hrAlertActive = true;
                    this.TriggerEvent("HeartRateHigh");
                }
            }
            else if (!s.HeartRateAlertEnabled || hr <= 0 || hr < s.HeartRateAlertThreshold - 3)
            {
                _hrAlertActive = false;
            }

            // Zone change event
            int zoneIndex = hr > 0 ? HeartRateZones.Compute(_zones, hr) : -1;
            if (zoneIndex != _lastZone)
            {
                int previous = _lastZone;
                _lastZone = zoneIndex;
                // The event fires only between two valid zones, not when the reading first appears
                // or is lost (index -1).
                if (zoneIndex >= 0 && previous >= 0) this.TriggerEvent("HeartRateZoneChanged");
            }

            // Automatic session recording (see Core.SessionRecorder)
            SessionRecorder recorder = Recorder;
            if (recorder != null)
            {
                try { recorder.Update(data, hr, now); }
                catch (Exception ex)
                {
                    // Only the first recorder error is logged, so a failure repeating every update
                    // cannot flood the log.
                    if (!_recorderErrorLogged) { _recorderErrorLogged = true; PluginLog.Error("Session recording error", ex); }
                }
            }
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new ApexWatchSettingsControl(this);
        }

        private int CurrentZone()
        {
            int hr = State.Current.ValidHeartRate(DateTime.UtcNow);
            // Without a valid reading the dashboard zone is 0, while DataUpdate uses -1 for the
            // same case.
            return hr > 0 ? HeartRateZones.Compute(_zones, hr) : 0;
        }

        private void AttachProperties()
        {
            this.AttachDelegate("HeartRate", () => State.Current.ValidHeartRate(DateTime.UtcNow));
            this.AttachDelegate("HeartRateValid", () => State.Current.IsHeartRateValid(DateTime.UtcNow));
            this.AttachDelegate("HeartRatePercentMax", () => HeartRateZones.PercentOfMax(State.Current.ValidHeartRate(DateTime.UtcNow), Settings.MaxHeartRate));
            this.AttachDelegate("HeartRateMaxSetting", () => Settings.MaxHeartRate);
            this.AttachDelegate("HeartRateSessionMin", () => State.Current.SessionMin);
            this.AttachDelegate("HeartRateSessionMax", () => State.Current.SessionMax);
            this.AttachDelegate("HeartRateSessionAvg", () => Math.Round(State.Current.SessionAvg, 1));
            this.AttachDelegate("HeartRateAlert", () => _hrAlertActive);
            this.AttachDelegate("SensorContact", () => State.Current.SensorContact);
            this.AttachDelegate("HeartRateZone", () => CurrentZone());
            this.AttachDelegate("HeartRateZoneName", () =>
            {
                int hr = State.Current.ValidHeartRate(DateTime.UtcNow);
                return hr <= 0 ? "" : HeartRateZones.NameOf(_zones, HeartRateZones.Compute(_zones, hr));
            });
            this.AttachDelegate("HeartRateZoneColor", () =>
            {
                int hr = State.Current.ValidHeartRate(DateTime.UtcNow);
                return hr <= 0 ? "#FF808080" : HeartRateZones.ToArgbHex(HeartRateZones.ColorOf(_zones, HeartRateZones.Compute(_zones, hr)));
            });
            // Five zones are exposed as properties; ZoneAt returns null for indexes beyond the
            // current array, giving empty name, 0 bpm and the default colour.
            for (int i = 0; i < HeartRateZones.Count; i++)
            {
                int index = i;
                string prefix = "Zone" + (i + 1);
                this.AttachDelegate(prefix + "Name", () => ZoneAt(index)?.Name ?? "");
                this.AttachDelegate(prefix + "MinBpm", () => ZoneAt(index)?.MinBpm ?? 0);
                this.AttachDelegate(prefix + "Color", () => HeartRateZones.ToArgbHex(ZoneAt(index)?.Color));
            }
            this.AttachDelegate("SessionRecording", () => Recorder != null && Recorder.IsRecording);
            this.AttachDelegate("SessionRecordingSeconds", () => Recorder != null ? Math.Round(Recorder.CurrentDurationSeconds) : 0);
            this.AttachDelegate("ProfileName", () => Settings?.ActiveProfile?.Name ?? "");
            this.AttachDelegate("KcalSession", () => Recorder != null ? Math.Round(Recorder.CurrentKcal, 1) : 0);
            this.AttachDelegate("KcalPerHour", () => Recorder != null ? Math.Round(Recorder.CurrentKcalPerHour) : 0);
            // Today's total is the stored history plus the session still being recorded, which is
            // not in the history until it is saved.
            this.AttachDelegate("KcalToday", () => Math.Round((Kcal != null ? Kcal.StoredToday() : 0) + (Recorder != null ? Recorder.CurrentKcal : 0), 1));
            this.AttachDelegate("Connected", () => State.Current.Connected);
            this.AttachDelegate("ConnectionMode", () => Settings.Mode == VitalsConnectionMode.Bluetooth ? "Bluetooth" : "WiFi");
            this.AttachDelegate("DeviceName", () => State.Current.DeviceName ?? "");
            this.AttachDelegate("WatchBattery", () => State.Current.Battery);
            this.AttachDelegate("DataAgeSeconds", () => State.Current.DataAgeSeconds(DateTime.UtcNow));
            this.AttachDelegate("StatusText", () => State.Current.StatusText ?? "");
            this.AttachDelegate("OverlayEnabled", () => Settings.OverlayEnabled);
        }

        private HeartRateZoneSetting ZoneAt(int index)
        {
            // The array is read once into a local because _zones may be replaced by another thread
            // between the bounds check and the index.
            HeartRateZoneSetting[] zones = _zones;
            return index < 0 || index >= zones.Length ? null : zones[index];
        }

        private void RegisterActionsAndEvents()
        {
            this.AddEvent("HeartRateHigh");
            this.AddEvent("HeartRateZoneChanged");
            this.AddEvent("WatchConnected");
            this.AddEvent("WatchDisconnected");
            this.AddAction("ToggleOverlay", (a, b) => ToggleOverlay());
            this.AddAction("ResetSessionStats", (a, b) => ResetSessionStats());
            this.AddAction("Reconnect", (a, b) => RestartSource());
        }

        /// <summary>Settings window event (heart rate zones).</summary>
        public event Action ZonesChanged;

        /// <summary>Settings window event (profile added, renamed or deleted).</summary>
        public event Action ProfileChanged;

        private static HeartRateZoneSetting[] CloneZones(IList<HeartRateZoneSetting> zones)
        {
            var clones = new HeartRateZoneSetting[zones != null ? zones.Count : 0];
            for (int i = 0; i < clones.Length; i++) clones[i] = zones[i].Clone();
            return clones;
        }

        /// <summary>Replaces the zones (from the settings window) and saves.</summary>
        public void SetZones(IList<HeartRateZoneSetting> zones)
        {
            // The list is copied before normalising so the caller's list is never the one stored
            // in Settings.
            Settings.Zones = HeartRateZones.Normalize(zones != null ? new List<HeartRateZoneSetting>(zones) : null, Settings.MaxHeartRate);
            _zones = CloneZones(Settings.Zones);
            RequestSaveSettings();
            try { ZonesChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Zone update: " + ex.Message); }
            ApplyOverlaySettings();
        }

        /// <summary>Recording settings (from the settings window).</summary>
        public void SetRecordingOptions(bool enabled, int maxStoredSessions)
        {
            Settings.RecordSessions = enabled;
            Settings.MaxStoredSessions = maxStoredSessions;
            Settings.Normalize();
            if (Recorder != null)
            {
                Recorder.Enabled = Settings.RecordSessions;
                Recorder.MaxStoredSessions = Settings.MaxStoredSessions;
            }
            RequestSaveSettings();
        }

        /// <summary>
        /// Restarts the connection source (mode or connection parameters changed).
        /// </summary>
        public void RestartSource()
        {
            if (_ending || Settings == null) return;
            lock (_sourceLock)
            {
                // The old source is always stopped first, so at most one source runs even when the
                // restart ends without a new one.
                StopSourceLocked();
                // With no usable license the watch is not connected.
                if (License != null && !License.IsUsable)
                {
                    State.ResetDevice(Loc.T("lic_required_status"));
                    PluginLog.Info("License not active: connection not started.");
                    return;
                }
                VitalsConnectionMode mode = Settings.Mode;
                State.ResetDevice(Loc.T(mode == VitalsConnectionMode.Bluetooth ? "st_starting_ble" : "st_starting_wifi"));
                PluginLog.Info("Connection mode: " + (mode == VitalsConnectionMode.Bluetooth ? "Bluetooth LE" : "Wi-Fi LAN"));
                try
                {
                    _source = mode == VitalsConnectionMode.Bluetooth
                        ? CreateBleClient()
                        : new WifiServer(State, Settings.TcpPort, Settings.DiscoveryPort);
                    _source.Start();
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Unable to start the connection", ex);
                    State.SetStatus(Loc.F("st_start_error_fmt", ex.Message) + (mode == VitalsConnectionMode.Bluetooth ? " " + Loc.T("st_ble_requirement") : ""));
                    // On a start failure the source is cleared so a later licence change or
                    // Reconnect can retry.
                    _source = null;
                }
            }
        }

        /// <summary>
        /// Licensing status change (<see cref="Core.Security.LicenseService.Changed"/>):
        /// the source starts or stops when the license becomes usable again or expires.
        /// </summary>
        private void OnLicenseChanged()
        {
            // While the licence service is busy, intermediate states are ignored; the following
            // Changed event decides.
            if (License == null || License.IsBusy || _ending) return;
            bool running;
            // Only the running flag is read under the lock; RestartSource takes the lock itself.
            lock (_sourceLock) running = _source != null;
            if (License.IsUsable && !running) RestartSource();
            else if (!License.IsUsable && running)
            {
                lock (_sourceLock) StopSourceLocked();
                State.ResetDevice(Loc.T("lic_required_status"));
            }
            LicenseChanged?.Invoke();
        }

        /// <summary>Raised after a licensing status change.</summary>
        public event Action LicenseChanged;

        /// <summary>
        /// Builds the Bluetooth client in a method of its own, never inlined, so that the
        /// BleClient type (which needs the Windows 10 runtime) is only loaded when a
        /// Bluetooth connection actually starts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IVitalsSource CreateBleClient()
        {
            return new BleClient(State, Settings.BleWatchId, Settings.BleAddress, Settings.BleDeviceName);
        }

        private void StopSourceLocked()
        {
            // The field is cleared before Dispose so a second stop does nothing, and a throwing
            // Dispose still leaves no source behind.
            IVitalsSource source = _source;
            _source = null;
            if (source == null) return;
            try { source.Dispose(); }
            catch (Exception ex) { PluginLog.Error("Error while stopping the connection", ex); }
        }

        /// <summary>Sets the connection mode and restarts the source.</summary>
        public void SetConnectionMode(VitalsConnectionMode mode)
        {
            if (Settings.Mode == mode) return;
            Settings.Mode = mode;
            RequestSaveSettings();
            RestartSource();
        }

        /// <summary>Sets the Wi-Fi LAN ports and restarts the source if it is the active mode.</summary>
        public void SetWifiPorts(int tcpPort, int discoveryPort)
        {
            Settings.TcpPort = tcpPort;
            Settings.DiscoveryPort = discoveryPort;
            Settings.Normalize();
            RequestSaveSettings();
            if (Settings.Mode == VitalsConnectionMode.Wifi) RestartSource();
        }

        /// <summary>Selects the Bluetooth LE device: ApexWatch ID and BLE address, and connects.</summary>
        public void SelectBleDevice(uint watchId, ulong address, string name)
        {
            Settings.BleWatchId = watchId;
            Settings.BleAddress = address;
            Settings.BleDeviceName = name ?? "";
            // Selecting a device switches to Bluetooth even from Wi-Fi mode, so the restart
            // connects to it.
            Settings.Mode = VitalsConnectionMode.Bluetooth;   // new preferences take effect at once
            RequestSaveSettings();
            PluginLog.Info("Bluetooth device selected: "
                + (string.IsNullOrEmpty(name) ? WvProtocol.FormatBleAddress(address) : name)
                + (watchId != 0 ? " (ApexWatch ID " + watchId.ToString("X8") + ")" : " (generic heart rate)"));
            RestartSource();
        }

        public void ResetSessionStats()
        {
            State.ResetSession();
            PluginLog.Info("Session statistics reset.");
        }

        private void EnsureOverlay()
        {
            // Guards against an ApplyOverlaySettings queued on the dispatcher before End ran.
            if (_ending) return;   // never reopen a window while plugin shutdown is in progress
            try
            {
                if (_overlay == null)
                {
                    var window = new VitalsOverlayWindow(this, OverlayPart.Main);   // main overlay
                    // Each window's handle is created hidden, so ApplySettings can later show or
                    // position it without a first-show delay; each field is only set after the
                    // handle exists.
                    new WindowInteropHelper(window).EnsureHandle();   // creates the handle without showing the window
                    _overlay = window;
                }
                if (_kcalOverlay == null)
                {
                    var window = new VitalsOverlayWindow(this, OverlayPart.Calories);
                    new WindowInteropHelper(window).EnsureHandle();
                    _kcalOverlay = window;
                }
                if (_streamLogo == null)
                {
                    var window = new StreamLogoWindow(this);
                    new WindowInteropHelper(window).EnsureHandle();
                    _streamLogo = window;
                }
            }
            catch (Exception ex)
            {
                PluginLog.Error("Unable to create the overlay", ex);
            }
        }

        public void ApplyOverlaySettings()
        {
            RunOnUi(() =>
            {
                EnsureOverlay();
                _overlay?.ApplySettings();
                _kcalOverlay?.ApplySettings();
                _streamLogo?.ApplySettings();
            });
        }

        /// <summary>
        /// Raised once an overlay has been moved interactively. The settings
        /// windows listen to it to refresh their position controls.
        /// </summary>
        public event Action OverlayMoved;

        /// <summary>Called by the overlay after an interactive move (the position is already saved).</summary>
        internal void OnOverlayMoved()
        {
            try { OverlayMoved?.Invoke(); } catch { }
        }

        public void ToggleOverlay()
        {
            if (Settings == null) return;
            Settings.OverlayEnabled = !Settings.OverlayEnabled;
            PluginLog.Info("Overlay " + (Settings.OverlayEnabled ? "enabled" : "disabled"));
            RequestSaveSettings();
            ApplyOverlaySettings();
        }

        public void ResetOverlayPosition()
        {
            Settings.OverlayLeft = 40;
            Settings.OverlayTop = 40;
            Settings.OverlayKcalLeft = 40;
            Settings.OverlayKcalTop = 140;
            Settings.StreamLogoLeft = 40;
            Settings.StreamLogoTop = 240;
            RequestSaveSettings();
            ApplyOverlaySettings();
        }

        /// <summary>Saves the settings shortly (debounce: the window changes settings at every keystroke).</summary>
        public void RequestSaveSettings()
        {
            // Each call pushes the single save 1500 ms ahead, so a burst of edits produces one
            // write 1.5 s after the last change.
            try { _saveTimer?.Change(1500, Timeout.Infinite); }
            catch (ObjectDisposedException) { /* plugin end, saving already occurred or will occur */ }
        }

        private void SaveSettingsNow()
        {
            lock (_saveLock)
            {
                try
                {
                    if (Settings != null)
                    {
                        // The running settings are copied back into the active profile before
                        // writing, under _profileSync so a concurrent profile switch cannot
                        // interleave with the copy.
                        lock (_profileSync) Settings.CaptureActiveProfile();
                        this.SaveCommonSettings(SettingsKey, Settings);
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Saving settings failed", ex);
                }
            }
        }

        /// <summary>
        /// Without a WPF application the action is dropped; off the UI thread it is queued, not
        /// awaited, so callers must not expect it to have run on return.
        /// </summary>
        internal static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        /// <summary>Plugin version.</summary>
        public static string Version
        {
            get
            {
                Version v = typeof(ApexWatchPlugin).Assembly.GetName().Version;
                return v.Build > 0 ? v.ToString(3) : v.ToString(2);
            }
        }

        #region left tab images
        private static ImageSource _menuIcon;

        /// <summary>Icon shown in SimHub's left menu.</summary>
        public ImageSource PictureIcon => _menuIcon ?? (_menuIcon = WvIcons.MenuIcon);

        public string LeftMenuTitle => "ApexWatch";
        #endregion
    }
}
