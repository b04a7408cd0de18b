using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
    // Daily calorie history: one JSON file per player,
    // kept next to the sessions so the whole day can be recalculated retrospectively.
    public sealed class KcalHistory
    {
        // Mutable so Switch() can repoint this instance to another player instead of allocating
        // a new one.
        private volatile string _filePath;
        /// <summary>
        /// Volatile because Process reads it outside the lock to detect a player switch that
        /// happens while it scans files.
        /// </summary>
        private volatile string _sessionsFolder;
        private readonly object _sync = new object();
        private List<KcalEntry> _entries = new List<KcalEntry>();
        /// <summary>Set while the history file exists but could not be read, so Save does not overwrite it.</summary>
        private volatile bool _unreadable;

        // Daily total cached (invalidated on mutation).
        private double _todayCache;
        /// <summary>
        /// MinValue means the cache is stale. Every mutation resets it, so the next StoredToday
        /// call recomputes the total.
        /// </summary>
        private DateTime _todayCacheDate = DateTime.MinValue;

        public KcalHistory(string path, string sessionsFolder)
        {
            _filePath = path;
            _sessionsFolder = sessionsFolder;
        }

        public string FilePath { get { return _filePath; } }
        public string SessionsFolder { get { return _sessionsFolder; } }

        // Swaps to a different player's history in place (the instance identity survives).
        // Changed fires even when the player has no history, so the UI clears their data.
        public void Switch(string path, string sessionsFolder)
        {
            lock (_sync)
            {
                _filePath = path;
                _sessionsFolder = sessionsFolder;
                _entries = new List<KcalEntry>();
                _todayCacheDate = DateTime.MinValue;
            }
            // Load reads the new player's file outside the lock and only swaps the list in under
            // it.
            Load();
            RaiseChanged();
        }

        public event Action Changed;

        private void RaiseChanged()
        {
            // Handler exceptions are logged and swallowed. By this point the change is already
            // saved, so a UI fault must not undo it or reach the caller.
            try { var h = Changed; if (h != null) h(); }
            catch (Exception ex) { PluginLog.Warn("Calorie history update: " + ex.Message); }
        }

        public static string DefaultPath
        {
            get { return Path.Combine(AppDataFolder.Root, "kcal_history.json"); }
        }

        public void Load()
        {
            try
            {
                // Capture the path once (like Save does) so entries are never read from one
                // player's file after a switch.
                string path = FilePath;
                _unreadable = false;
                // A missing file is not an error. It means the player has no history yet, so they
                // start with an empty list.
                if (!File.Exists(path)) { lock (_sync) { _entries = new List<KcalEntry>(); _todayCacheDate = DateTime.MinValue; } return; }
                var loaded = JsonConvert.DeserializeObject<List<KcalEntry>>(File.ReadAllText(path, Encoding.UTF8))
                             ?? new List<KcalEntry>();
                lock (_sync)
                {
                    // Entries without an Id are dropped because the Id is the only key used to
                    // match, replace and remove entries.
                    _entries = loaded.Where(e => e != null && !string.IsNullOrEmpty(e.Id)).ToList();
                    _todayCacheDate = DateTime.MinValue;
                }
            }
            catch (Exception ex) { _unreadable = true; PluginLog.Warn("Calorie history not readable: " + ex.Message); }
        }

        public List<KcalEntry> Snapshot()
        {
            // Returns a copy sorted newest first, so callers can iterate it without holding the
            // lock.
            lock (_sync) { return _entries.OrderByDescending(e => e.StartLocal).ToList(); }
        }

        public bool Contains(string id)
        {
            // Ids are compared case-insensitively because they come from file names.
            lock (_sync) { return _entries.Any(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)); }
        }

        public double StoredToday()
        {
            var today = DateTime.Today;
            lock (_sync)
            {
                // The cache is keyed on the date, so crossing midnight forces a recomputation. A
                // value cached for yesterday is never returned for today.
                if (_todayCacheDate != today)
                {
                    _todayCache = _entries.Where(e => e.StartLocal.Date == today).Sum(e => e.Kcal);
                    _todayCacheDate = today;
                }
                return _todayCache;
            }
        }

        public void AddOrUpdate(KcalEntry entry)
        {
            // A null entry or one with an empty Id is ignored without saving or raising Changed.
            if (entry == null || string.IsNullOrEmpty(entry.Id)) return;
            lock (_sync)
            {
                // This replaces any entry with the same Id, which keeps at most one entry per Id.
                _entries.RemoveAll(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                _entries.Add(entry);
                _todayCacheDate = DateTime.MinValue;
            }
            Save();
            RaiseChanged();
        }

        // Removes one entry.
        public void Remove(string id)
        {
            int removed;
            lock (_sync)
            {
                removed = _entries.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
                _todayCacheDate = DateTime.MinValue;
            }
            // When nothing was removed, there is no save and no Changed event.
            if (removed == 0) return;
            Save();
            RaiseChanged();
        }

        public static string IdFromPath(string path)
        {
            // The Id is the session file name without its extension, so "abc.json" becomes "abc".
            // A null or empty path gives "".
            return string.IsNullOrEmpty(path) ? "" : Path.GetFileNameWithoutExtension(path);
        }

        public static KcalEntry FromSession(SessionData d, string path, double kcal, KcalProfile profile)
        {
            // Kcal is rounded to one decimal place, so 123.456 becomes 123.5. A null profile
            // stores Dynamic false and an empty Profile.
            return new KcalEntry
            {
                Id = IdFromPath(path),
                StartLocal = d.StartLocal,
                DurationSec = d.DurationSec,
                Kcal = Math.Round(kcal, 1),
                AvgHr = d.AvgHr,
                Track = d.Track ?? "",
                Car = d.Car ?? "",
                Game = d.Game ?? "",
                Dynamic = profile != null && profile.Dynamic,
                Profile = profile != null ? profile.Summary : ""
            };
        }

        // Adds sessions stored on disk and not yet managed (existing days keep what they have).
        public int ImportMissing(KcalProfile profile, string excludePath)
        {
            return Process(profile, excludePath, false);
        }

        // Recomputes every session stored on disk and rebuilds the history.
        public int Recalculate(KcalProfile profile, string excludePath)
        {
            return Process(profile, excludePath, true);
        }

        private int Process(KcalProfile profile, string excludePath, bool recalculate)
        {
            string folder = SessionsFolder;
            if (!Directory.Exists(folder)) return 0;
            int imported = 0;
            var added = new List<KcalEntry>();
            foreach (string path in Directory.GetFiles(folder, "*.json"))
            {
                // Full paths are compared so that relative and absolute forms of the same file
                // still match.
                if (excludePath != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(excludePath), StringComparison.OrdinalIgnoreCase))
                    continue; // the session currently being written
                string id = IdFromPath(path);
                // Importing skips Ids that are already present, while Recalculate reprocesses
                // every file.
                if (!recalculate && Contains(id)) continue;
                try
                {
                    // Skip (don't adopt) sessions that are unreadable or empty right now, so a later
                    // pass can still add them.
                    SessionData d = SessionStore.Load(path);
                    if (d == null || d.Count == 0) continue;
                    d.ComputeStats();
                    // When importing, a positive Kcal value already stored in the session is
                    // reused. Otherwise, or when recalculating, the value is computed with the
                    // given profile.
                    double kcal = !recalculate && d.Kcal > 0 ? d.Kcal : KcalCalculator.ComputeSession(d, profile);
                    var e = FromSession(d, path, kcal, profile);
                    // Keep the profile the session was computed with.
                    if (!recalculate && d.Kcal > 0 && !string.IsNullOrEmpty(d.KcalProfile)) e.Profile = d.KcalProfile;
                    added.Add(e);
                    imported++;
                }
                catch (Exception ex) { PluginLog.Warn("Calories: session " + Path.GetFileName(path) + " skipped (" + ex.Message + ")"); }
            }
            // If nothing was found, there is no save and no event. Skipped files do not count.
            if (added.Count == 0) return 0;
            // The player may have switched meanwhile: these entries come from the previous
            // player's sessions and must not land in the new player's history.
            if (!string.Equals(folder, SessionsFolder, StringComparison.OrdinalIgnoreCase)) return 0;
            lock (_sync)
            {
                // Each scanned entry replaces any existing entry with the same Id.
                foreach (var e in added) { _entries.RemoveAll(x => string.Equals(x.Id, e.Id, StringComparison.OrdinalIgnoreCase)); _entries.Add(e); }
                _todayCacheDate = DateTime.MinValue;
            }
            Save();
            RaiseChanged();
            return imported;
        }

        private void Save()
        {
            try
            {
                if (_unreadable) { PluginLog.Warn("Calorie history not saved: the file could not be read."); return; }
                List<KcalEntry> data;
                string path;
                // Data and path are captured together under the lock so one player's entries are
                // never written to another player's file. Entries are saved oldest first.
                lock (_sync) { data = _entries.OrderBy(e => e.StartLocal).ToList(); path = _filePath; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temporary file first leaves the existing history untouched if
                // serialization or the write fails.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(data, Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { PluginLog.Warn("Calorie history not saved: " + ex.Message); }
        }
    }

    // Plugin files live in ApexWatch under %LocalAppData%. On the first run the
    // sessions recorded with the previous Watch Vitals release are imported once.
    public static class AppDataFolder
    {
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ApexWatch"); }
        }

        public static void MigrateFromWatchVitals(string newSessionsFolder)
        {
            try
            {
                string oldFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WatchVitals", "Sessioni");
                string marker = Path.Combine(Root, "migrated_from_watchvitals.txt");
                // The marker makes the copy run only once. If the old folder is absent, no marker
                // is written and the check repeats on each run.
                if (!Directory.Exists(oldFolder) || File.Exists(marker)) return;
                Directory.CreateDirectory(newSessionsFolder);
                int copied = 0;
                foreach (string f in Directory.GetFiles(oldFolder, "*.json"))
                {
                    string dest = Path.Combine(newSessionsFolder, Path.GetFileName(f));
                    // Files already in the new folder are never overwritten.
                    if (File.Exists(dest)) continue;
                    File.Copy(f, dest); // old sessions stay where they are, as backup
                    copied++;
                }
                // The marker is written even when zero files were copied, which ends further
                // attempts.
                File.WriteAllText(marker, DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + " " + copied + " sessions" + Environment.NewLine);
                if (copied > 0) PluginLog.Info("Imported " + copied + " sessions recorded with Watch Vitals.");
            }
            catch (Exception ex) { PluginLog.Warn("Watch Vitals session import failed: " + ex.Message); }
        }
    }
}
