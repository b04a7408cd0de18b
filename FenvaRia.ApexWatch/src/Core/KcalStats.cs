/*
 * Turns saved session energy entries, plus an optional live amount stamped at now, into totals for
 * the current day, week, month and year, all-time figures, best periods and chart bars. Compute
 * and Bars each flatten the entries into (start time, kcal) points. Compute adds each point into
 * dictionaries keyed by period start through Add, reads the current periods with Get and picks
 * maxima with Best, while Bars sums the points in each bar's range. Weeks come from WeekStart with
 * the caller's first day of week, so both methods agree only when given the same firstDay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// One stored session; the shown code reads only StartLocal, which picks the periods it counts
    /// in, and Kcal.
    /// </summary>
    public sealed class KcalEntry
    {
        public string Id { get; set; } = "";
        public DateTime StartLocal { get; set; }
        public double DurationSec { get; set; }
        public double Kcal { get; set; }
        public int AvgHr { get; set; }
        public string Track { get; set; } = "";
        public string Car { get; set; } = "";
        public string Game { get; set; } = "";
        public string Profile { get; set; } = "";
        public bool Dynamic { get; set; }
    }

    /// <summary>
    /// One chart bar: Start is the first day of its period and IsCurrent marks the period
    /// containing now.
    /// </summary>
    public sealed class KcalBar
    {
        public DateTime Start { get; set; }
        public string Label { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public double Value { get; set; }
        public bool IsCurrent { get; set; }
    }

    public sealed class KcalStats
    {
        /// <summary>
        /// These four totals cover the periods containing now and include the live amount.
        /// </summary>
        public double Today;
        public double Week;
        public double Month;
        public double Year;
        public double AllTime;
        /// <summary>
        /// When no period total is above zero, a record stays as Best newly constructed it.
        /// </summary>
        public KcalRecord BestDay;
        public KcalRecord BestWeek;
        public KcalRecord BestMonth;
        public KcalRecord BestYear;
        /// <summary>
        /// Counts stored entries only; the live amount adds energy but no session.
        /// </summary>
        public int Sessions;

        public static DateTime WeekStart(DateTime day, DayOfWeek firstDay)
        {
            var d = day.Date;
            // Days since the first day of the week, e.g. Wednesday (3) with Monday (1) first gives
            // (3 − 1 + 7) % 7 = 2, and Sunday (0) gives 6.
            int back = ((int)d.DayOfWeek - (int)firstDay + 7) % 7;
            return d.AddDays(-back);
        }

        public static KcalStats Compute(IList<KcalEntry> entries, double liveKcal, DateTime now, DayOfWeek firstDay)
        {
            var all = entries.Select(e => new KeyValuePair<DateTime, double>(e.StartLocal, e.Kcal)).ToList();
            // The live amount is one point at now, so it lands in the current day, week, month and
            // year; zero or negative is ignored.
            if (liveKcal > 0) all.Add(new KeyValuePair<DateTime, double>(now, liveKcal));
            var s = new KcalStats { Sessions = entries.Count };
            var today = now.Date;
            var week0 = WeekStart(now, firstDay);
            var monthKey = new DateTime(now.Year, now.Month, 1);
            var byDay = new Dictionary<DateTime, double>();
            var byWeek = new Dictionary<DateTime, double>();
            var byMonth = new Dictionary<DateTime, double>();
            var byYear = new Dictionary<DateTime, double>();
            // Each point is added to all four maps under its period's start date, keyed by
            // calendar day, not time.
            foreach (var x in all)
            {
                var day = x.Key.Date;
                Add(byDay, day, x.Value);
                Add(byWeek, WeekStart(day, firstDay), x.Value);
                Add(byMonth, new DateTime(day.Year, day.Month, 1), x.Value);
                Add(byYear, new DateTime(day.Year, 1, 1), x.Value);
                s.AllTime += x.Value;
            }
            // A period with no points reads as 0.
            s.Today = Get(byDay, today);
            s.Week = Get(byWeek, week0);
            s.Month = Get(byMonth, monthKey);
            s.Year = Get(byYear, new DateTime(now.Year, 1, 1));
            s.BestDay = Best(byDay);
            s.BestWeek = Best(byWeek);
            s.BestMonth = Best(byMonth);
            s.BestYear = Best(byYear);
            return s;
        }

        /// <summary>
        /// period 1 gives 26 weeks, 2 gives 12 months, 3 gives years, any other value 30 days; bars
        /// run oldest first and the last is the current one.
        /// </summary>
        public static List<KcalBar> Bars(IList<KcalEntry> entries, double liveKcal, DateTime now, DayOfWeek firstDay,
            int period, CultureInfo culture)
        {
            var all = entries.Select(e => new KeyValuePair<DateTime, double>(e.StartLocal, e.Kcal)).ToList();
            if (liveKcal > 0) all.Add(new KeyValuePair<DateTime, double>(now, liveKcal)); // current period includes the running ride
            var list = new List<KcalBar>();
            var dayMonth = ShortDayMonthPattern(culture);
            switch (period)
            {
                case 1:
                {
                    var week0 = WeekStart(now, firstDay);
                    for (int i = 25; i >= 0; i--)
                    {
                        var start = week0.AddDays(-7 * i);
                        var end = start.AddDays(7);
                        // Ranges are half-open, so a point at a week's start counts only in that
                        // week.
                        double v = all.Where(x => x.Key >= start && x.Key < end).Sum(x => x.Value);
                        list.Add(new KcalBar
                        {
                            Start = start, Value = v, IsCurrent = i == 0,
                            Label = start.ToString(dayMonth, culture),
                            Tooltip = start.ToString("d", culture) + " – " + end.AddDays(-1).ToString("d", culture)
                        });
                    }
                    break;
                }
                case 2:
                {
                    var month0 = new DateTime(now.Year, now.Month, 1);
                    for (int i = 11; i >= 0; i--)
                    {
                        var start = month0.AddMonths(-i);
                        var end = start.AddMonths(1);
                        double v = all.Where(x => x.Key >= start && x.Key < end).Sum(x => x.Value);
                        list.Add(new KcalBar { Start = start, Value = v, IsCurrent = i == 0, Label = start.ToString("MMM", culture), Tooltip = Capitalize(start.ToString("MMMM yyyy", culture), culture) });
                    }
                    break;
                }
                case 3:
                {
                    // Starts at the earliest point's year but never after now's year; with no
                    // points only the current year gets a bar.
                    int from = all.Count > 0 ? Math.Min(all.Min(x => x.Key.Year), now.Year) : now.Year;
                    // At most 20 bars: with points 30 years back only the last 20 years are shown,
                    // and points after now's year are never counted.
                    for (int year = Math.Max(from, now.Year - 19); year <= now.Year; year++)
                    {
                        int yy = year;
                        double v = all.Where(x => x.Key.Year == yy).Sum(x => x.Value);
                        list.Add(new KcalBar { Start = new DateTime(year, 1, 1), Value = v, IsCurrent = year == now.Year, Label = year.ToString(CultureInfo.InvariantCulture), Tooltip = year.ToString(CultureInfo.InvariantCulture) });
                    }
                    break;
                }
                default:
                {
                    var d0 = now.Date;
                    for (int i = 29; i >= 0; i--)
                    {
                        var day = d0.AddDays(-i);
                        var end = day.AddDays(1);
                        double v = all.Where(x => x.Key >= day && x.Key < end).Sum(x => x.Value);
                        list.Add(new KcalBar { Start = day, Value = v, IsCurrent = i == 0, Label = day.ToString(dayMonth, culture), Tooltip = Capitalize(day.ToString("D", culture), culture) });
                    }
                    break;
                }
            }
            return list;
        }

        /// <summary>Short "day + month, no year" pattern in the culture's word order (e.g. it-IT → "dd/MM", en-US → "M/d"),
        /// derived from the short date pattern with the year removed; falls back to "dd/MM".</summary>
        public static string ShortDayMonthPattern(CultureInfo culture)
        {
            // Strips year tokens, e.g. "M/d/yyyy" → "M/d/" and "dd/MM/yyyy" → "dd/MM/", before
            // separators are trimmed.
            string p = culture.DateTimeFormat.ShortDatePattern.Replace("yyyy", "").Replace("yy", "").Replace("y", "");
            p = p.Trim(' ', '/', '.', '-', '年');
            // Doubled slashes appear when the year sat in the middle; a pattern lacking day or
            // month falls back.
            if (p.IndexOf('d') >= 0 && p.IndexOf('M') >= 0) { while (p.Contains("//")) p = p.Replace("//", "/"); return p; }
            return "dd/MM";
        }

        public static string Capitalize(string text, CultureInfo culture)
        {
            // Only the first character is uppercased using the culture's rules; null or empty text
            // is returned unchanged.
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], culture) + text.Substring(1);
        }

        private static void Add(Dictionary<DateTime, double> map, DateTime key, double value)
        {
            // A missing key leaves cur at 0, so the first value for a period starts the sum.
            map.TryGetValue(key, out double cur);
            map[key] = cur + value;
        }

        private static double Get(Dictionary<DateTime, double> map, DateTime key)
        {
            return map.TryGetValue(key, out double v) ? v : 0;
        }

        private static KcalRecord Best(Dictionary<DateTime, double> map)
        {
            var r = new KcalRecord();
            foreach (var kv in map)
                if (kv.Value > r.Value) { r.Value = kv.Value; r.Start = kv.Key; }
            return r;
        }
    }
}
