using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// The five heart-rate zones the user customises in Settings → Heart zones.
    /// A zone is just a name, a color and the lower bpm bound; the rest of the range ends where the next zone starts.
    /// Below zone 1 the user has their own base color (no threshold any more).
    /// </summary>
    public static class HeartRateZones
    {
        public const int Count = 5;

        /// <summary>Color returned for "no zone": heart rate at or below zero, no zones loaded, or a zone number out of range.</summary>
        public const string BelowZoneColor = "#90A4AE";

        /// <summary>Translated default name of zone <c>index</c> (0-based) — for display when the user hasn't typed their own name.</summary>
        public static string DefaultName(int index) => Loc.T("zone" + (index + 1) + "_name");

        /// <summary>True when the name is empty or any language's translation for this zone's default name — i.e. the user hasn't renamed it — so it should
        /// be shown in the current language rather than stored (see <see cref="TranslateDefaultNames"/>).</summary>
        public static bool IsDefaultName(int index, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            var t = name.Trim();
            // Matching against every language's default means a name saved under one language
            // still counts as unrenamed after the language changes.
            foreach (var code in Loc.Codes)
                if (string.Equals(Loc.In(code, "zone" + (index + 1) + "_name"), t, StringComparison.CurrentCultureIgnoreCase)) return true;
            return false;
        }

        /// <summary>Replaces each still-default zone name with the current language's translation so the displayed
        /// name follows the active language; names the user renamed are left alone.</summary>
        public static List<HeartRateZoneSetting> TranslateDefaultNames(IList<HeartRateZoneSetting> zones)
        {
            var list = new List<HeartRateZoneSetting>();
            if (zones == null) return list;
            for (int i = 0; i < zones.Count; i++)
            {
                // Entries are cloned so the caller's list is never modified. Entries beyond Count
                // are copied unchanged.
                var z = zones[i].Clone();
                if (i < Count && IsDefaultName(i, z.Name)) z.Name = DefaultName(i);
                list.Add(z);
            }
            return list;
        }

        /// <summary>Default zones: 50–90% of <paramref name="maxHeartRate"/> rounded to whole bpm, default colors. maxHeartRate is taken as-is.</summary>
        public static List<HeartRateZoneSetting> CreateDefault(int maxHeartRate)
        {
            var list = new List<HeartRateZoneSetting>();
            for (int i = 0; i < Count; i++)
            {
                list.Add(new HeartRateZoneSetting
                {
                    Name = DefaultName(i),
                    MinBpm = (int)Math.Round(maxHeartRate * DefaultPercents[i]),
                    Color = DefaultColors[i],
                });
            }
            return list;
        }

        /// <summary>Lower-bound bpm of zones 1..5 for the given max heart rate.</summary>
        public static int[] ThresholdsFromMax(int maxHeartRate)
        {
            var lows = new int[Count];
            for (int i = 0; i < Count; i++) lows[i] = (int)Math.Round(maxHeartRate * DefaultPercents[i]);
            return lows;
        }

        /// <summary>
        /// Snaps an imported / saved list into something sane: exactly five entries (missing or short lists are filled with the defaults, extra ones dropped),
        /// each with a non-empty name, a parseable color, a lower bound within 30–240 bpm, and strictly increasing bounds.
        /// </summary>
        public static List<HeartRateZoneSetting> Normalize(List<HeartRateZoneSetting> zones, int maxHeartRate)
        {
            var defaults = CreateDefault(maxHeartRate);
            var list = new List<HeartRateZoneSetting>();
            for (int i = 0; i < Count; i++)
            {
                // A null list, a short list or a null entry takes the default zone for that
                // position, so the result always has exactly Count entries.
                var src = zones != null && i < zones.Count && zones[i] != null ? zones[i] : defaults[i];
                var z = src.Clone();
                if (string.IsNullOrWhiteSpace(z.Name)) z.Name = DefaultName(i);
                z.Name = z.Name.Trim();
                // A parseable color is rewritten as "#RRGGBB" (alpha dropped); anything
                // unparseable falls back to this zone's default color.
                z.Color = TryParseColor(z.Color, out _) ? ToHex(ColorOrDefault(z.Color, Colors.White)) : DefaultColors[i];
                // A lower bound outside 30–240 bpm is replaced by the default for this zone,
                // before the ordering pass below, so the ordering pass only ever starts from
                // in-range values.
                if (z.MinBpm < 30 || z.MinBpm > 240) z.MinBpm = defaults[i].MinBpm;
                list.Add(z);
            }
            // Each bound must exceed the one before; a bound that doesn't is lifted to previous +
            // 1, capped at 250. Example: 120, 110, 150 becomes 120, 121, 150. Because of the cap,
            // a chain near the top can still end up with equal bounds.
            for (int i = 1; i < Count; i++)
                if (list[i].MinBpm <= list[i - 1].MinBpm)
                    list[i].MinBpm = Math.Min(250, list[i - 1].MinBpm + 1);
            return list;
        }

        /// <summary>
        /// Zone number 1..5 a heart rate falls in: the highest zone whose lower bound it reaches. Rates below zone 1's lower bound still land in zone 1.
        /// Zero, negative, or zones not yet loaded → 0 (not in a zone).
        /// </summary>
        public static int Compute(IList<HeartRateZoneSetting> zones, int heartRate)
        {
            if (zones == null || zones.Count == 0 || heartRate <= 0) return 0;
            // Scans from the top zone down and stops at index 1. Zone 1's bound is never tested,
            // so any positive rate below zone 2 returns 1.
            for (int i = zones.Count - 1; i >= 1; i--)
                if (heartRate >= zones[i].MinBpm) return i + 1;
            return 1;
        }

        public static string NameOf(IList<HeartRateZoneSetting> zones, int zone) =>
            zones != null && zone >= 1 && zone <= zones.Count ? zones[zone - 1].Name : "";

        public static string ColorOf(IList<HeartRateZoneSetting> zones, int zone) =>
            zones != null && zone >= 1 && zone <= zones.Count ? zones[zone - 1].Color : BelowZoneColor;

        /// <summary>Human readable range for a zone: "x–y bpm" (upper = next zone's lower bound − 1), "≤ y bpm" for zone 1, the translated open-ended text for the last zone.</summary>
        public static string RangeText(IList<HeartRateZoneSetting> zones, int index)
        {
            if (zones == null || index < 0 || index >= zones.Count) return "";
            if (index == zones.Count - 1) return Loc.F("range_last_fmt", zones[index].MinBpm);
            // Zone 1 has no lower bound in the text. Example: zone 2 starts at 114, so the text is
            // "≤ 113 bpm". This needs at least two zones, because the last-zone case above catches
            // a single-zone list first.
            if (index == 0) return "≤ " + (zones[1].MinBpm - 1) + " bpm";
            return zones[index].MinBpm + "–" + (zones[index + 1].MinBpm - 1) + " bpm";
        }

        /// <summary>Percentage of max HR, rounded to one decimal; 0 when either value is not positive.</summary>
        public static double PercentOfMax(int heartRate, int maxHeartRate) =>
            heartRate <= 0 || maxHeartRate <= 0 ? 0 : Math.Round(heartRate * 100.0 / maxHeartRate, 1);

        /// <summary>Parses #RGB / #RRGGBB / #AARRGGBB / a WPF named color (case-insensitive). The alpha channel of the result is forced to 255.</summary>
        public static bool TryParseColor(string text, out Color color)
        {
            color = Colors.White;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim();
            // A leading "#" is added to bare hex digits, so "FF0000" parses as a hex color and
            // a named color such as "Red" is left as it is.
            if (!t.StartsWith("#", StringComparison.Ordinal) && Array.TrueForAll(t.ToCharArray(), Uri.IsHexDigit)) t = "#" + t;
            try
            {
                var c = ColorConverter.ConvertFromString(t);
                if (!(c is Color parsed)) return false;
                color = parsed;
                // Alpha is forced to opaque, so "#80FF0000" comes back as fully opaque red.
                color.A = 255;
                return true;
            }
            catch (Exception) { /* ColorConverter throws FormatException (or ArgumentException) on bad input */ }
            return false;
        }

        /// <summary>
        /// R, G and B are written with invariant culture, so the string is the same in every
        /// locale. Alpha is omitted.
        /// </summary>
        public static string ToHex(Color c) => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

        /// <summary>#RRGGBB → "#FFRRGGBB" (idempotent for "#FFRRGGBB"); unparseable input gives opaque white.</summary>
        public static string ToArgbHex(string rgbHex)
        {
            if (!TryParseColor(rgbHex, out var c)) return "#FFFFFFFF";
            // Output always has an "FF" alpha, whatever alpha the input had.
            return string.Format(CultureInfo.InvariantCulture, "#FF{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        public static Color ColorOrDefault(string hex, Color fallback) =>
            TryParseColor(hex, out var c) ? c : fallback;

        public static readonly string[] DefaultColors = { "#4FC3F7", "#66BB6A", "#FFEE58", "#FFA726", "#EF5350" };
        /// <summary>Lower bounds as a fraction of max HR for each zone (50%, 60%, 70%, 80%, 90%).</summary>
        public static readonly double[] DefaultPercents = { 0.50, 0.60, 0.70, 0.80, 0.90 };
    }
}
