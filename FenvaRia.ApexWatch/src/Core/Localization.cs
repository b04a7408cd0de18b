using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Markup;

namespace FenvaRia.ApexWatch.Core
{
    // Runtime string localization: one string per language for each key, aligned with Codes,
    // a self-notifying Loc.Instance indexer for bindings, and an L markup extension.
    // Language = setting, otherwise the Windows UI language, otherwise English.
    public sealed class Loc : INotifyPropertyChanged
    {
        public const string Auto = "auto";

        public static readonly Loc Instance = new Loc();

        /// <summary>
        /// The order of Codes defines the column index into every LocStrings.Table row and into
        /// NativeNames, so all three must stay aligned.
        /// </summary>
        public static readonly string[] Codes = LocStrings.Languages;
        public static readonly string[] NativeNames = new[]
        {
            "English", "Italiano", "Français", "Español", "Deutsch", "Português",
            "Русский", "中文", "日本語", "한국어", "हिन्दी"
        };

        /// <summary>
        /// This is the index into Codes. Column 0 is the fallback used by T and by Apply.
        /// </summary>
        private static volatile int _index;
        private static CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");

        private Loc() { }

        public event PropertyChangedEventHandler PropertyChanged;

        // Fired right after the language actually changes.
        public static event Action LanguageChanged;

        public static string Current { get { return Codes[_index]; } }

        // Culture matching the current UI language, used for formatting.
        public static CultureInfo Culture { get { return _culture; } }

        public string this[string key] { get { return T(key); } }

        public static string T(string key)
        {
            string[] all;
            // An unknown key returns the key itself, so a missing entry shows up visibly in the UI
            // instead of as a blank.
            if (key == null || !LocStrings.Table.TryGetValue(key, out all)) return key ?? "";
            string s = all[_index];
            // An empty translation falls back to the first column.
            return string.IsNullOrEmpty(s) ? all[0] : s;
        }

        // Culture-aware companion for strings containing {0}/{1} placeholders: dates, times
        // and numbers inside them follow the chosen UI language.
        public static string F(string key, params object[] args)
        {
            try { return string.Format(_culture, T(key), args); }
            catch (FormatException) { return T(key); } // stray braces in a translation
        }

        // The string for a given language code, or null when the code or key is unknown.
        public static string In(string code, string key)
        {
            string[] all;
            int i = Array.IndexOf(Codes, code);
            // Returns the raw cell, which can be empty, with no fallback to the first column.
            return i < 0 || !LocStrings.Table.TryGetValue(key, out all) ? null : all[i];
        }

        public static string SystemLanguage()
        {
            foreach (var culture in new[] {
                CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture,
                CultureInfo.InstalledUICulture })
            {
                // The first non-invariant culture decides. An unsupported language yields "en"
                // without trying the later cultures.
                if (culture == null || culture.Equals(CultureInfo.InvariantCulture)) continue;
                var code = culture.TwoLetterISOLanguageName.ToLowerInvariant();
                return Array.IndexOf(Codes, code) >= 0 ? code : "en";
            }
            return "en";
        }

        public static string Resolve(string setting)
        {
            // "auto" is not in Codes, so it resolves to the system language, as does any unknown
            // or null setting.
            return setting != null && Array.IndexOf(Codes, setting) >= 0 ? setting : SystemLanguage();
        }

        public static bool IsValidSetting(string setting)
        {
            return setting == Auto || (setting != null && Array.IndexOf(Codes, setting) >= 0);
        }

        public static string NativeName(string code)
        {
            int i = Array.IndexOf(Codes, code);
            return i >= 0 ? NativeNames[i] : code;
        }

        // True iff the effective language actually changed; the change notifications fire only
        // for a real switch.
        public static bool Apply(string setting)
        {
            string effective = Resolve(setting);
            // Math.Max guards against -1 if the resolved code is somehow missing from Codes.
            int next = Math.Max(0, Array.IndexOf(Codes, effective));
            bool changed = next != _index;
            _index = next;
            // The culture is refreshed even when the index is unchanged, so regional settings
            // changes are picked up.
            _culture = CultureFor(effective);
            if (!changed) return false;
            // "Item[]" tells bindings to refresh every value read through the indexer.
            Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
            try { var h = LanguageChanged; if (h != null) h(); }
            catch (Exception ex) { PluginLog.Warn("Language change: " + ex.Message); }
            return true;
        }

        private static CultureInfo CultureFor(string code)
        {
            try
            {
                var current = CultureInfo.CurrentCulture; // Windows regional settings: dates, weeks, numbers
                // The user's regional culture is kept when its language matches, so "it" with
                // it-CH settings keeps the it-CH formats.
                if (current.TwoLetterISOLanguageName == code) return current;
                switch (code)
                {
                    case "en": return CultureInfo.GetCultureInfo("en-GB");
                    case "pt": return CultureInfo.GetCultureInfo("pt-PT");
                    case "zh": return CultureInfo.GetCultureInfo("zh-CN");
                    case "hi": return CultureInfo.GetCultureInfo("hi-IN");
                    default: return CultureInfo.CreateSpecificCulture(code);
                }
            }
            catch (Exception) { return CultureInfo.InvariantCulture; }
        }

        // Installer pick file next to the plugin DLL; stamp = file time
        // (0 when absent).
        public const string InstallerLanguageFile = "FenvaRia.ApexWatch.language";

        public static string ReadInstallerLanguage(out long stamp)
        {
            stamp = 0;
            try
            {
                string dir = Path.GetDirectoryName(typeof(Loc).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return null;
                string path = Path.Combine(dir, InstallerLanguageFile);
                if (!File.Exists(path)) return null;
                // The write time in ticks lets a caller notice when the installer writes a new
                // pick.
                stamp = File.GetLastWriteTimeUtc(path).Ticks;
                string code = File.ReadAllText(path).Trim().ToLowerInvariant();
                // "auto" is accepted as well as any listed code. Anything else yields null.
                return IsValidSetting(code) ? code : null;
            }
            catch (Exception) { return null; }
        }
    }

    // {l ...} markup extension returning the localized string for a key.
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class L : MarkupExtension
    {
        public L() { }
        public L(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The value is resolved once when the XAML loads and does not follow later language
            // changes. Use Loc.Instance bindings for live updates.
            return Loc.T(Key);
        }
    }
}
