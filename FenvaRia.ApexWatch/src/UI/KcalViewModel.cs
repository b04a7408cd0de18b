/*
 * Binds the calorie panel's profile controls to the plugin settings and builds every readout
 * string from the calorie history and the running recorder. Each profile setter keeps the raw text
 * the user typed, checks a range, and only then writes the setting and calls ApplyKcalProfile
 * through ProfileChanged. Refresh is the one place that reads the history, the recorder and the
 * active profile. It passes the entries and the live calories to KcalStats for the totals and the
 * chart bars. Property changes reach the view through INotifyPropertyChanged, and a period change
 * is announced through the PeriodChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// ViewModel of the «Consumo» panel: the user profile used to compute the calories from the
    /// wheel-base torque, the live + cumulative calorie readout (today / week / month / year + the
    /// all-time bests) and the per-session history. Disk I/O never lives here — it asks the
    /// plugin (<see cref="ApexWatchPlugin.ApplyKcalProfile"/>, <see cref="KcalHistory"/>).
    /// </summary>
    public sealed class KcalViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The single route to settings, history, recorder, active profile and persistence; the
        /// view model holds no copy of that data.
        /// </summary>
        private readonly ApexWatchPlugin _plugin;

        /// <summary>
        /// These hold the text exactly as typed, even when invalid, so a text box never jumps back
        /// while the settings keep the last valid value.
        /// </summary>
        private string _ageText;
        private string _weightText;
        private string _heightText;
        private WheelBase _selectedWheelBase;
        private string _customNmText;

        /// <summary>
        /// Readout strings start empty, so bound controls show nothing until the first Refresh.
        /// </summary>
        private string _profileMessage = "";
        private string _liveTitle = "";
        private string _liveDetails = "";
        private string _todayText = "";
        private string _weekText = "";
        private string _monthText = "";
        private string _yearText = "";
        private string _bestDayText = "";
        private string _bestWeekText = "";
        private string _bestMonthText = "";
        private string _bestYearText = "";
        private string _bestDayDate = "";
        private string _bestWeekDate = "";
        private string _bestMonthDate = "";
        private string _bestYearDate = "";
        private string _summaryText = "";
        private List<KcalSessionRow> _sessions = new List<KcalSessionRow>();
        private string _recalcMessage = "";

        /// <summary>
        /// Seeds the text boxes from the saved settings in Loc.Culture; "0.#" shows 72.0 as "72"
        /// and 72.46 as "72.5".
        /// </summary>
        public KcalViewModel(ApexWatchPlugin plugin)
        {
            _plugin = plugin;

            var s = Settings;
            _ageText = s.KcalAge.ToString(Loc.Culture);
            _weightText = s.KcalWeightKg.ToString("0.#", Loc.Culture);
            _heightText = s.KcalHeightCm.ToString(Loc.Culture);
            _customNmText = s.KcalCustomNm.ToString("0.#", Loc.Culture);

            WheelBaseList = WheelBases.All;
            // When Find yields null for the stored id, the first wheel base is selected, so the
            // combo box never starts empty.
            _selectedWheelBase = WheelBases.Find(s.KcalWheelBase) ?? WheelBases.All[0];

            // The order of this list is the index space of PeriodIndex, which accepts only 0 to 3.
            Periods = new List<string> { Loc.T("period_days"), Loc.T("period_weeks"),
                                         Loc.T("period_months"), Loc.T("period_years") };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private ApexWatchSettings Settings => _plugin.Settings;

        // ------------------------------------------------------------------ profile

        /// <summary>Radio pair over <see cref="ApexWatchSettings.KcalSex"/>.</summary>
        public bool IsMale
        {
            // Any value other than "F", including an empty string, counts as male, so exactly one
            // radio button is always checked.
            get => Settings.KcalSex != "F";
            // Only a true value acts: a radio pair also sends false to the button being cleared,
            // and that must not write anything.
            set { if (value) SetSex("M"); }
        }

        public bool IsFemale
        {
            get => Settings.KcalSex == "F";
            set { if (value) SetSex("F"); }
        }

        private void SetSex(string sex)
        {
            // Re-selecting the current sex returns early and skips a redundant ApplyKcalProfile.
            if (Settings.KcalSex == sex) return;
            Settings.KcalSex = sex;
            ProfileChanged();
            OnPropertyChanged(nameof(IsMale));
            OnPropertyChanged(nameof(IsFemale));
        }

        public string AgeText
        {
            get => _ageText;
            set
            {
                _ageText = value;
                // Accepts whole numbers from 10 to 100. Input such as "5" or "abc" shows the error
                // while the setting keeps its previous age.
                if (int.TryParse((value ?? "").Trim(), NumberStyles.Integer, Loc.Culture, out var age)
                    && age >= 10 && age <= 100)
                {
                    Settings.KcalAge = age;
                    ProfileChanged();
                }
                else ShowProfileError(Loc.T("kcal_err_age"));
                OnPropertyChanged(nameof(AgeText));
            }
        }

        public string WeightText
        {
            get => _weightText;
            set
            {
                _weightText = value;
                // Accepts 30 to 250 kg, stored rounded to one decimal; "72,46" becomes 72.46 and
                // is stored as 72.5.
                if (TryParseNumber(value, out var kg) && kg >= 30 && kg <= 250)
                {
                    Settings.KcalWeightKg = Math.Round(kg, 1);
                    ProfileChanged();
                }
                else ShowProfileError(Loc.T("kcal_err_weight"));
                OnPropertyChanged(nameof(WeightText));
            }
        }

        public string HeightText
        {
            get => _heightText;
            set
            {
                _heightText = value;
                // Accepts whole centimetres from 120 to 230; out-of-range input leaves the stored
                // height unchanged.
                if (int.TryParse((value ?? "").Trim(), NumberStyles.Integer, Loc.Culture, out var cm)
                    && cm >= 120 && cm <= 230)
                {
                    Settings.KcalHeightCm = cm;
                    ProfileChanged();
                }
                else ShowProfileError(Loc.T("kcal_err_height"));
                OnPropertyChanged(nameof(HeightText));
            }
        }

        public IList<WheelBase> WheelBaseList { get; }

        public WheelBase SelectedWheelBase
        {
            get => _selectedWheelBase;
            set
            {
                // A null coming from the combo box and a re-selection of the same instance are
                // both ignored.
                if (value == null || ReferenceEquals(value, _selectedWheelBase)) return;
                _selectedWheelBase = value;
                Settings.KcalWheelBase = value.Id;
                ProfileChanged();
                OnPropertyChanged(nameof(SelectedWheelBase));
                // IsCustomBase is derived from the selection, so it is announced here to update
                // what binds to it.
                OnPropertyChanged(nameof(IsCustomBase));
            }
        }

        /// <summary>Only the custom base has a settable Nm value.</summary>
        public bool IsCustomBase => _selectedWheelBase != null && _selectedWheelBase.IsCustom;

        public string CustomNmText
        {
            get => _customNmText;
            set
            {
                _customNmText = value;
                // Accepts 1 to 60 Nm, rounded to one decimal; this value is only editable when
                // IsCustomBase is true.
                if (TryParseNumber(value, out var nm) && nm >= 1 && nm <= 60)
                {
                    Settings.KcalCustomNm = Math.Round(nm, 1);
                    ProfileChanged();
                }
                else ShowProfileError(Loc.T("kcal_err_nm"));
                OnPropertyChanged(nameof(CustomNmText));
            }
        }

        public bool IsStaticRig
        {
            get => !Settings.KcalDynamicRig;
            set { if (value) SetDynamic(false); }
        }

        public bool IsDynamicRig
        {
            get => Settings.KcalDynamicRig;
            set { if (value) SetDynamic(true); }
        }

        private void SetDynamic(bool dynamic)
        {
            // Same guard as SetSex: an unchanged value triggers no profile recomputation.
            if (Settings.KcalDynamicRig == dynamic) return;
            Settings.KcalDynamicRig = dynamic;
            ProfileChanged();
            OnPropertyChanged(nameof(IsStaticRig));
            OnPropertyChanged(nameof(IsDynamicRig));
        }

        /// <summary>Error line under the profile; empty when every control is valid.</summary>
        public string ProfileMessage
        {
            get => _profileMessage;
            private set => Set(ref _profileMessage, value);
        }

        /// <summary>
        /// The error stays visible until some valid edit reaches ProfileChanged.
        /// </summary>
        private void ShowProfileError(string text) => ProfileMessage = text;

        private void ProfileChanged()
        {
            // Clears the message even if another field still holds invalid text, because only the
            // last edit is validated.
            ProfileMessage = "";
            _plugin.ApplyKcalProfile();
        }

        private static bool TryParseNumber(string text, out double value)
        {
            var t = (text ?? "").Trim();
            // NumberStyles.Float allows no thousands separator, so a wrong decimal mark fails the
            // first parse. In a comma culture "7.5" fails, and the fallback parses it invariantly
            // as 7.5. In a dot culture "7,5" becomes "7.5", which is also 7.5.
            return double.TryParse(t, NumberStyles.Float, Loc.Culture, out value)
                || double.TryParse(t.Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out value);
        }

        // ------------------------------------------------------------------ readout

        public string LiveTitle { get => _liveTitle; private set => Set(ref _liveTitle, value); }
        public string LiveDetails { get => _liveDetails; private set => Set(ref _liveDetails, value); }

        public string TodayText { get => _todayText; private set => Set(ref _todayText, value); }
        public string WeekText { get => _weekText; private set => Set(ref _weekText, value); }
        public string MonthText { get => _monthText; private set => Set(ref _monthText, value); }
        public string YearText { get => _yearText; private set => Set(ref _yearText, value); }

        public string BestDayText { get => _bestDayText; private set => Set(ref _bestDayText, value); }
        public string BestWeekText { get => _bestWeekText; private set => Set(ref _bestWeekText, value); }
        public string BestMonthText { get => _bestMonthText; private set => Set(ref _bestMonthText, value); }
        public string BestYearText { get => _bestYearText; private set => Set(ref _bestYearText, value); }
        public string BestDayDate { get => _bestDayDate; private set => Set(ref _bestDayDate, value); }
        public string BestWeekDate { get => _bestWeekDate; private set => Set(ref _bestWeekDate, value); }
        public string BestMonthDate { get => _bestMonthDate; private set => Set(ref _bestMonthDate, value); }
        public string BestYearDate { get => _bestYearDate; private set => Set(ref _bestYearDate, value); }

        public string SummaryText { get => _summaryText; private set => Set(ref _summaryText, value); }

        public IList<string> Periods { get; }

        public int PeriodIndex
        {
            get => Settings.KcalChartPeriod;
            set
            {
                // Only 0 to 3 are accepted, matching the four entries of Periods; an unchanged
                // value does nothing.
                if (value < 0 || value > 3 || value == Settings.KcalChartPeriod) return;
                Settings.KcalChartPeriod = value;
                _plugin.RequestSaveSettings();
                OnPropertyChanged(nameof(PeriodIndex));
                // The setting is already stored when listeners run, so a Refresh they trigger
                // builds bars for the new period.
                PeriodChanged?.Invoke();
            }
        }

        public event Action PeriodChanged;

        public List<KcalSessionRow> Sessions
        {
            get => _sessions;
            // Always raises the change, since every Refresh(true) assigns a newly built list.
            private set { _sessions = value; OnPropertyChanged(nameof(Sessions)); }
        }

        /// <summary>
        /// The only readout with a public setter, so code outside this class can write the message.
        /// </summary>
        public string RecalcMessage { get => _recalcMessage; set => Set(ref _recalcMessage, value); }

        // ------------------------------------------------------------------ refresh

        /// <summary>
        /// Recomputes the whole readout from the history plus the live,
        /// uncommitted part of the running session. Returns the chart bars for the selected
        /// period. <paramref name="full"/> = also rebuild the session grid (history changed,
        /// not just the live calories growing).
        /// </summary>
        public List<KcalBar> Refresh(bool full)
        {
            var culture = Loc.Culture;
            // Week boundaries follow the UI culture's first day of week, both for totals and for
            // chart bars.
            var first = culture.DateTimeFormat.FirstDayOfWeek;
            var now = DateTime.Now;
            var history = _plugin.Kcal;
            // Without a history, an empty list makes every total depend on the live value alone.
            var entries = history != null ? history.Snapshot() : new List<KcalEntry>();

            var rec = _plugin.Recorder;
            // Live calories count only while the recorder is running; otherwise the figures come
            // from stored entries only.
            var live = rec != null && rec.IsRecording ? rec.CurrentKcal : 0;
            if (rec != null && rec.IsRecording)
            {
                LiveTitle = Kcal(live);
                LiveDetails = Loc.F("kcal_live_fmt",
                    Math.Round(rec.CurrentKcalPerHour).ToString("N0", culture),
                    HeartRateChart.FormatTime(rec.CurrentDurationSeconds));
            }
            else
            {
                LiveTitle = "—";
                LiveDetails = Loc.T("kcal_not_recording");
            }

            // Passing live with the entries lets today, week, month, year and the bests include
            // the session not yet committed.
            var stats = KcalStats.Compute(entries, live, now, first);

            TodayText = Kcal(stats.Today);
            WeekText = Kcal(stats.Week);
            MonthText = Kcal(stats.Month);
            YearText = Kcal(stats.Year);

            // A best of 0 means there is no data for that span, so it shows a dash and an empty
            // date.
            BestDayText = stats.BestDay.Value > 0 ? Kcal(stats.BestDay.Value) : "—";
            BestDayDate = stats.BestDay.Value > 0 ? KcalStats.Capitalize(stats.BestDay.Start.ToString("D", culture), culture) : "";
            BestWeekText = stats.BestWeek.Value > 0 ? Kcal(stats.BestWeek.Value) : "—";
            // A week is shown from its start to six days later, for example a Monday the 3rd to
            // Sunday the 9th.
            BestWeekDate = stats.BestWeek.Value > 0 ? stats.BestWeek.Start.ToString("d", culture) + " – " + stats.BestWeek.Start.AddDays(6).ToString("d", culture) : "";
            BestMonthText = stats.BestMonth.Value > 0 ? Kcal(stats.BestMonth.Value) : "—";
            BestMonthDate = stats.BestMonth.Value > 0 ? KcalStats.Capitalize(stats.BestMonth.Start.ToString("MMMM yyyy", culture), culture) : "";
            BestYearText = stats.BestYear.Value > 0 ? Kcal(stats.BestYear.Value) : "—";
            BestYearDate = stats.BestYear.Value > 0 ? stats.BestYear.Start.Year.ToString(CultureInfo.InvariantCulture) : "";

            var name = _plugin.ActiveProfile?.Name ?? "";
            // The profile prefix and separator appear only when the active profile has a non-empty
            // name.
            var leader = name.Length > 0 ? Loc.F("kcal_profile_fmt", name) + " · " : "";
            SummaryText = leader + Loc.F("kcal_summary_fmt", stats.Sessions, Kcal(stats.AllTime));

            // The grid is rebuilt only on a full refresh, so live ticks update the totals without
            // replacing the session rows.
            if (full)
                Sessions = entries.Select(e => new KcalSessionRow
                {
                    DateText = e.StartLocal.ToString("g", culture),
                    Track = e.Track,
                    Car = e.Car,
                    DurationText = HeartRateChart.FormatTime(e.DurationSec),
                    AvgHrText = e.AvgHr > 0 ? e.AvgHr.ToString(culture) : "--",
                    KcalText = Math.Round(e.Kcal).ToString("N0", culture)
                }).ToList();

            // Bars use the stored period, the same value that PeriodIndex exposes.
            return KcalStats.Bars(entries, live, now, first, Settings.KcalChartPeriod, culture);
        }

        /// <summary>
        /// Rounds to whole kcal with N0 grouping before formatting; 1234.6 becomes "1,235" in an
        /// English culture.
        /// </summary>
        private static string Kcal(double value) =>
            Loc.F("kcal_fmt", Math.Round(value).ToString("N0", Loc.Culture));

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early, so a repeated Refresh raises no PropertyChanged for text
            // that did not change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
