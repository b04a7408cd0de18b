/*
 * Keeps the installer's language as an index into SetupStrings.Languages and looks texts up by key
 * in SetupStrings.Table, whose rows hold one column per language in that same order. The index
 * starts at 0 until Apply sets it.
 */
using System;
using System.Globalization;

namespace FenvaRia.ApexWatch.Setup
{
    // Installer UI language. The texts come from the SetupStrings table.
    internal static class Localizer
    {
        /// <summary>
        /// Must match Codes in order and length; NativeName and SetupForm.FillLanguages index both
        /// arrays together.
        /// </summary>
        public static readonly string[] NativeNames = new[] {
            "English", "Italiano", "Français", "Español", "Deutsch", "Português",
            "Русский", "中文", "日本語", "한국어", "हिन्दी" };

        public static string[] Codes { get { return SetupStrings.Languages; } }

        private static int _index;
        public static string Current { get { return Codes[_index]; } }

        public static string SystemLanguage()
        {
            string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            return Array.IndexOf(Codes, two) >= 0 ? two : "en";
        }

        /// <summary>
        /// An unknown setting falls back to the system language, and Math.Max turns a code missing
        /// from Codes into index 0.
        /// </summary>
        public static void Apply(string setting)
        {
            string code = Array.IndexOf(Codes, setting) >= 0 ? setting : SystemLanguage();
            _index = Math.Max(0, Array.IndexOf(Codes, code));
        }

        public static string NativeName(string code)
        {
            int i = Array.IndexOf(Codes, code);
            return i >= 0 ? NativeNames[i] : code;
        }

        /// <summary>
        /// A missing key returns the key itself, and an empty cell falls back to column 0.
        /// </summary>
        public static string Translate(string key)
        {
            string[] row;
            if (!SetupStrings.Table.TryGetValue(key, out row)) return key;
            if (!string.IsNullOrEmpty(row[_index])) return row[_index];
            return row[0];
        }

        /// <summary>
        /// A translation whose placeholders do not fit the arguments is returned unformatted
        /// instead of throwing.
        /// </summary>
        public static string FormatText(string key, params object[] args)
        {
            try { return string.Format(Translate(key), args); }
            catch (FormatException) { return Translate(key); }
        }
    }
}
