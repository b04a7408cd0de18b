/*
 * Defines one recorded run: per-sample lists that share one index, lap crossing markers and
 * summary fields, plus a lighter SessionInfo used for listing. ComputeStats fills the summary
 * fields from the samples. ComputeLapStats maps each LapMark time to a sample index with IndexAt's
 * binary search and aggregates heart rate between consecutive marks. LapStat and SessionInfo build
 * their display text through Loc. DeepCopy gives a snapshot whose lists can change without
 * touching the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
	// Marcatore di inizio giro.
	public sealed class LapMark
	{
		public int Lap { get; set; }
		/// <summary>
		/// On the same time scale as SessionData.T, which lets ComputeLapStats find the mark's
		/// sample with IndexAt.
		/// </summary>
		public float T { get; set; }
		// Tempo del giro che si è appena concluso con questo crossing (0 = ignoto).
		public int PrevLapTimeMs { get; set; }
	}

	// Statistiche di un giro: usato in Analisi e nel recap di fine sessione.
	public sealed class LapStat
	{
		public int Lap { get; set; }
		public int StartIndex { get; set; }
		public int EndIndex { get; set; }
		public double DurationSec { get; set; }
		public int LapTimeMs { get; set; }
		public int AvgHr { get; set; }
		public int MaxHr { get; set; }
		public bool Partial { get; set; }

		public string LapText
		{
			get { return Partial ? Loc.F("lap_partial_fmt", Lap) : Loc.F("lap_n_fmt", Lap); }
		}

		public string TimeText
		{
			get
			{
				// Prefers the reported lap time and falls back to the marker-to-marker duration,
				// e.g. DurationSec 92.3456 gives 92345 ms and "1:32.345"; from one hour up only
				// tenths are shown.
				int ms = LapTimeMs > 0 ? LapTimeMs : (int)(DurationSec * 1000.0);
				if (ms <= 0) return "--";
				TimeSpan ts = TimeSpan.FromMilliseconds(ms);
				return ts.TotalHours >= 1
					? ts.ToString(@"h\:mm\:ss\.f", CultureInfo.InvariantCulture)
					: ts.ToString(@"m\:ss\.fff", CultureInfo.InvariantCulture);
			}
		}

		public string HrText
		{
			// Max is shown only alongside a positive average.
			get { return AvgHr > 0 ? Loc.F("lap_hr_fmt", AvgHr, MaxHr) : Loc.T("no_hr"); }
		}
	}

	// Dati di una sessione (campionati) o di una run live. JSON = 1 run = 1 file.
	public sealed class SessionData
	{
		public int FormatVersion { get; set; } = 1;
		public string Game { get; set; } = "";
		public string Track { get; set; } = "";
		public string Car { get; set; } = "";
		public DateTime StartLocal { get; set; }
		public string SessionType { get; set; } = "";
		public int SampleIntervalMs { get; set; } = 250;
		public string KcalProfile { get; set; } = "";

		public double DurationSec { get; set; }
		public int AvgHr { get; set; }
		public int MaxHr { get; set; }
		public int MinHr { get; set; }
		public int LapCount { get; set; }
		public bool HasCoordinates { get; set; }
		public double Kcal { get; set; }

		public List<LapMark> Laps { get; set; } = new List<LapMark>();

		/// <summary>
		/// Index i in T, Hr, Lap, Pos, X, Y, Z, Speed, Pit and Yaw describes the same sample. T is
		/// elapsed seconds, ascending, because IndexAt binary-searches it. Hr 0 means no reading,
		/// and NaN in X means no coordinate.
		/// </summary>
		public List<float> T { get; set; } = new List<float>();
		public List<int> Hr { get; set; } = new List<int>();
		public List<int> Lap { get; set; } = new List<int>();
		// Posizione 0..1 sul giro — unità assoluta di confronto tra giri.
		public List<float> Pos { get; set; } = new List<float>();
		public List<float> X { get; set; } = new List<float>();
		public List<float> Y { get; set; } = new List<float>();
		public List<float> Z { get; set; } = new List<float>();
		public List<float> Speed { get; set; } = new List<float>(); // km/h
		public List<int> Pit { get; set; } = new List<int>();
		public List<float> Yaw { get; set; } = new List<float>();

		/// <summary>
		/// Derived from T, so it is not written to JSON.
		/// </summary>
		[JsonIgnore] public int Count { get { return T.Count; } }

		// La posizione sul giro può arrivare in scala 0..1 o 0..100: viene riportata a 0..1.
		public void NormalizePositions()
		{
			float max = 0f;
			foreach (float p in Pos) if (p > max) max = p;
			// Any value above 1.5 marks a 0..100 scale, e.g. max 99.7 gives factor 0.01 and 50
			// becomes 0.5; afterwards NaN and negatives become 0 and values above 1 are clamped to
			// 1.
			float factor = max > 1.5f ? 0.01f : 1f;
			for (int i = 0; i < Pos.Count; i++)
			{
				float v = Pos[i] * factor;
				if (float.IsNaN(v) || v < 0f) v = 0f;
				if (v > 1f) v = 1f;
				Pos[i] = v;
			}
		}

		public void ComputeStats()
		{
			NormalizePositions();
			// The last timestamp is taken as the duration, so it assumes T starts near 0.
			DurationSec = T.Count > 0 ? T[T.Count - 1] : 0f;
			// Readings of 0 or below are excluded, and all three values stay 0 when none are
			// valid.
			List<int> valid = Hr.Where(h => h > 0).ToList();
			AvgHr = valid.Count > 0 ? (int)Math.Round(valid.Average()) : 0;
			MaxHr = valid.Count > 0 ? valid.Max() : 0;
			MinHr = valid.Count > 0 ? valid.Min() : 0;
			LapCount = Laps.Count;
			int nonNullPos = 0;
			for (int i = 0; i < X.Count; i++) if (!float.IsNaN(X[i])) nonNullPos++;
			// At least 20 non-NaN X values are needed before the run counts as having coordinates.
			HasCoordinates = nonNullPos >= 20;
		}

		public int ValidHeartRateCount()
		{
			return Hr.Count(h => h > 0);
		}

		/// <summary>
		/// Binary search for the first sample with T &gt;= t, then one step back if the previous
		/// sample is strictly closer, so it returns the nearest sample. Example: T = [0, 0.25, 0.5]
		/// and t = 0.3 end the search at 2, then step back to 1. A t past the end gives the last
		/// index, and an empty T gives -1.
		/// </summary>
		public int IndexAt(double t)
		{
			if (T.Count == 0) return -1;
			int lo = 0, hi = T.Count - 1;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (T[mid] < t) lo = mid + 1; else hi = mid;
			}
			if (lo > 0 && Math.Abs(T[lo - 1] - t) < Math.Abs(T[lo] - t)) lo--;
			return lo;
		}

		// Statistiche per giro, delimitate dai timestamp dei marker.
		public List<LapStat> ComputeLapStats()
		{
			var result = new List<LapStat>();
			for (int i = 0; i < Laps.Count; i++)
			{
				LapMark mark = Laps[i];
				int start = IndexAt(mark.T);
				// The lap ends one sample before the next mark, so laps share no samples. A lap is
				// skipped when two marks map to the same sample.
				int end = (i + 1 < Laps.Count) ? IndexAt(Laps[i + 1].T) - 1 : T.Count - 1;
				if (start < 0 || end < start) continue;

				long sum = 0; int n = 0, max = 0;
				for (int j = start; j <= end; j++)
				{
					// Relies on Hr being at least as long as T, which Repair ensures for loaded
					// files.
					int h = Hr[j];
					if (h > 0) { sum += h; n++; if (h > max) max = h; }
				}

				// A crossing reports the lap it closes, so lap i takes its time from mark i+1. The
				// last lap gets 0, and TimeText then falls back to DurationSec.
				int prev = (i + 1 < Laps.Count) ? Laps[i + 1].PrevLapTimeMs : 0;
				double dur = (i + 1 < Laps.Count) ? Laps[i + 1].T : (T.Count > 0 ? T[T.Count - 1] : mark.T);
				// Partial is set for the last lap, which has no closing crossing. It is also set
				// for a first lap whose recording starts at sample 0 with position past 5%, i.e.
				// joined mid-lap.
				result.Add(new LapStat
				{
					Lap = mark.Lap,
					StartIndex = start,
					EndIndex = end,
					DurationSec = dur - mark.T,
					LapTimeMs = prev,
					AvgHr = n > 0 ? (int)Math.Round((double)sum / n) : 0,
					MaxHr = max,
					Partial = i == 0 && start == 0 && Pos.Count > 0 && Pos[0] > 0.05f || i + 1 >= Laps.Count,
				});
			}
			return result;
		}

		public SessionData DeepCopy()
		{
			// MemberwiseClone copies scalars and strings. Every list is then rebuilt, and LapMarks
			// are recreated, so the copy shares no mutable object with the source.
			var copy = (SessionData)MemberwiseClone();
			copy.Laps = Laps.Select(l => new LapMark { Lap = l.Lap, T = l.T, PrevLapTimeMs = l.PrevLapTimeMs }).ToList();
			copy.T = new List<float>(T);
			copy.Hr = new List<int>(Hr);
			copy.Lap = new List<int>(Lap);
			copy.Pos = new List<float>(Pos);
			copy.X = new List<float>(X);
			copy.Y = new List<float>(Y);
			copy.Z = new List<float>(Z);
			copy.Speed = new List<float>(Speed);
			copy.Pit = new List<int>(Pit);
			copy.Yaw = new List<float>(Yaw);
			return copy;
		}
	}

	// Info di una sessione salvata, per il pannello Analisi.
	public sealed class SessionInfo
	{
		public string FilePath { get; set; }
		public bool IsLive { get; set; }
		public string Game { get; set; } = "";
		public string Track { get; set; } = "";
		public string Car { get; set; } = "";
		public DateTime StartLocal { get; set; }
		public string SessionType { get; set; } = "";
		public double DurationSec { get; set; }
		public int AvgHr { get; set; }
		public int MaxHr { get; set; }
		public int LapCount { get; set; }
		public double Kcal { get; set; }

		public string DisplayText
		{
			get
			{
				CultureInfo culture = Loc.Culture;
				string prefix = IsLive ? Loc.T("live_prefix") + " " : "";
				// Negative durations show as 0:00.
				TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0, DurationSec));
				string dur = ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
				// With no heart rate the average shows "--"; durations of an hour or more add the
				// hours field.
				string text = prefix + StartLocal.ToString("g", culture) + "  —  " + Track + "  —  " + Car + "  —  " + dur + "  —  " + Loc.F("avg_hr_short_fmt", AvgHr > 0 ? AvgHr.ToString(culture) : "--");
				// Calories appear only when positive, rounded to a whole number.
				if (Kcal > 0) text += "  —  " + Loc.F("kcal_fmt", Math.Round(Kcal).ToString("0", culture));
				return text;
			}
		}

		public override string ToString()
		{
			return DisplayText;
		}

		/// <summary>
		/// DurationSec, AvgHr, MaxHr and LapCount are copied as they stand, so they reflect the
		/// last ComputeStats call on d.
		/// </summary>
		public static SessionInfo FromData(SessionData d, string path, bool live)
		{
			return new SessionInfo
			{
				FilePath = path,
				IsLive = live,
				StartLocal = d.StartLocal,
				Game = d.Game,
				Track = d.Track,
				Car = d.Car,
				SessionType = d.SessionType,
				DurationSec = d.DurationSec,
				AvgHr = d.AvgHr,
				MaxHr = d.MaxHr,
				LapCount = d.LapCount,
				Kcal = d.Kcal,
			};
		}
	}
}
