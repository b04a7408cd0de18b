/*
 * Saves and loads SessionData as one JSON file per run, and lists, deletes and prunes those files
 * in a folder. Save writes a temporary file and then moves it into place. Load deserializes and
 * runs Repair so every per-sample list matches T's length. ReadInfo streams only the properties
 * that precede the T array to build a SessionInfo, and List uses it on each .json file, newest
 * first. Save, Load and Delete share IoLock; ReadInfo, List and Prune do not take it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
	// Persistenza sessioni: JSON versionato, 1 run = 1 file. Lettura tollerante ai campi mancanti.
	public static class SessionStore
	{
		private static readonly object IoLock = new object();

		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
		{
			Formatting = Formatting.None,
			FloatFormatHandling = FloatFormatHandling.Symbol, // NaN / Infinity come simboli JSON validi
			DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
			Culture = CultureInfo.InvariantCulture,
		};

		public static string DefaultFolder
		{
			get { return Path.Combine(AppDataFolder.Root, "Sessions"); }
		}

		public static string MakeFileName(SessionData d)
		{
			// E.g. Track "Monza GP" and Car "GT3 R" give "<yyyyMMdd_HHmmss>_Monza_GP_GT3_R.json".
			// The timestamp comes first, so names sort by start time, which Prune relies on.
			return string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss}_{1}_{2}.json",
				d.StartLocal, Sanitize(d.Track, 40), Sanitize(d.Car, 40));
		}

		private static string Sanitize(string text, int max)
		{
			if (string.IsNullOrWhiteSpace(text)) return "unknown";
			char[] invalid = Path.GetInvalidFileNameChars();
			var sb = new StringBuilder();
			string s = text.Trim();
			foreach (char c in s)
			{
				// Dots are replaced too, so the only dot in the name is the one before "json".
				if (invalid.Contains(c) || char.IsWhiteSpace(c) || c == '.') sb.Append('_');
				else sb.Append(c);
				// The output stops at max characters, e.g. 40 for track and car; blank input gives
				// "unknown".
				if (sb.Length >= max) break;
			}
			return sb.ToString();
		}

		public static void Save(SessionData data, string path)
		{
			lock (IoLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				string tmp = path + ".tmp";
				// Serializing into path + ".tmp" leaves any existing file at path untouched if
				// writing fails.
				using (var sw = new StreamWriter(tmp, false, new UTF8Encoding(false)))
				using (var jw = new JsonTextWriter(sw))
				{
					var s = JsonSerializer.Create(JsonSettings);
					s.Serialize(jw, data);
				}
				// File.Move throws when the destination exists, so the old file is deleted first.
				if (File.Exists(path)) File.Delete(path);
				File.Move(tmp, path);
			}
		}

		public static SessionData Load(string path)
		{
			lock (IoLock)
			{
				// Unlike ReadInfo, errors here are not caught and reach the caller.
				using (var sr = new StreamReader(path, Encoding.UTF8))
				using (var jr = new JsonTextReader(sr))
				{
					jr.DateTimeZoneHandling = DateTimeZoneHandling.Unspecified;
					var s = JsonSerializer.Create(JsonSettings);
					SessionData data = s.Deserialize<SessionData>(jr);
					// Deserialize returns null for a JSON null document, and that null is returned
					// as is.
					if (data != null) Repair(data);
					return data;
				}
			}
		}

		// Tollerante a file vecchi o corrotti: liste mancanti o di lunghezza diversa vengono riallineate.
		private static void Repair(SessionData d)
		{
			// T's length is the reference. Other lists are cut or padded: Hr, Lap, Pos, Speed and
			// Pit get 0, and X, Y, Z and Yaw get NaN, matching the "no reading" values that
			// ComputeStats ignores.
			if (d.T == null) d.T = new List<float>();
			int n = d.T.Count;
			d.Hr = FixLength(d.Hr, n, 0);
			d.Lap = FixLength(d.Lap, n, 0);
			d.Pos = FixLength(d.Pos, n, 0f);
			d.X = FixLength(d.X, n, float.NaN);
			d.Y = FixLength(d.Y, n, float.NaN);
			d.Z = FixLength(d.Z, n, float.NaN);
			d.Speed = FixLength(d.Speed, n, 0f);
			d.Pit = FixLength(d.Pit, n, 0);
			d.Yaw = FixLength(d.Yaw, n, float.NaN);
			if (d.Laps == null) d.Laps = new List<LapMark>();
			d.Laps.RemoveAll(l => l == null);
			// Runs after padding, so positions loaded in 0..100 scale become 0..1.
			d.NormalizePositions();
		}

		private static List<T> FixLength<T>(List<T> list, int n, T fill)
		{
			// A non-null list is changed in place and returned.
			if (list == null) list = new List<T>(n);
			if (list.Count > n) list.RemoveRange(n, list.Count - n);
			while (list.Count < n) list.Add(fill);
			return list;
		}

		// Legge solo i metadati (senza deserializzare i campioni) per il pannello Analisi.
		public static SessionInfo ReadInfo(string path)
		{
			try
			{
				using (var sr = new StreamReader(path, Encoding.UTF8))
				using (var jr = new JsonTextReader(sr))
				{
					jr.DateTimeZoneHandling = DateTimeZoneHandling.Unspecified;
					// A file that does not start with a JSON object yields null without a warning.
					if (!jr.Read() || jr.TokenType != JsonToken.StartObject) return null;
					var info = new SessionInfo { FilePath = path };
					while (jr.Read())
					{
						if (jr.TokenType == JsonToken.EndObject) break;
						if (jr.TokenType == JsonToken.PropertyName)
						{
							string prop = (string)jr.Value;
							// Reading stops at the sample arrays, so a summary property written
							// after T would not be seen.
							if (prop == "T") break;
							// Moves from the property name to its value token.
							if (!jr.Read()) break;
							switch (prop)
							{
								case "StartLocal":
									// The reader may already return a DateTime; otherwise the text
									// is parsed with invariant culture, and a failed parse leaves
									// the default.
									if (jr.Value is DateTime) info.StartLocal = (DateTime)jr.Value;
									else
									{
										DateTime parsed;
										if (DateTime.TryParse(Convert.ToString(jr.Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
											info.StartLocal = parsed;
									}
									break;
								case "Game": info.Game = Convert.ToString(jr.Value, CultureInfo.InvariantCulture) ?? ""; break;
								case "Track": info.Track = Convert.ToString(jr.Value, CultureInfo.InvariantCulture) ?? ""; break;
								case "Car": info.Car = Convert.ToString(jr.Value, CultureInfo.InvariantCulture) ?? ""; break;
								case "SessionType": info.SessionType = Convert.ToString(jr.Value, CultureInfo.InvariantCulture) ?? ""; break;
								// A value that cannot be converted throws, and the catch below
								// logs the file as unreadable and returns null.
								case "DurationSec": info.DurationSec = Convert.ToDouble(jr.Value, CultureInfo.InvariantCulture); break;
								case "AvgHr": info.AvgHr = Convert.ToInt32(jr.Value, CultureInfo.InvariantCulture); break;
								case "MaxHr": info.MaxHr = Convert.ToInt32(jr.Value, CultureInfo.InvariantCulture); break;
								case "LapCount": info.LapCount = Convert.ToInt32(jr.Value, CultureInfo.InvariantCulture); break;
								case "Kcal": info.Kcal = Convert.ToDouble(jr.Value, CultureInfo.InvariantCulture); break;
								default:
									// Nested objects and arrays, such as Laps, are skipped whole;
									// scalars were already consumed by the Read above.
									if (jr.TokenType == JsonToken.StartObject || jr.TokenType == JsonToken.StartArray) jr.Skip();
									break;
							}
						}
					}
					// A missing or unparsable start time falls back to the file's creation time.
					if (info.StartLocal == default(DateTime)) info.StartLocal = File.GetCreationTime(path);
					return info;
				}
			}
			catch (Exception ex)
			{
				PluginLog.Warn("Unreadable session: " + Path.GetFileName(path) + " (" + ex.Message + ")");
				return null;
			}
		}

		/// <summary>
		/// Files ReadInfo cannot read are left out, and the result is sorted by StartLocal, newest
		/// first.
		/// </summary>
		public static List<SessionInfo> List(string folder)
		{
			var result = new List<SessionInfo>();
			if (!Directory.Exists(folder)) return result;
			foreach (string file in Directory.GetFiles(folder, "*.json"))
			{
				SessionInfo info = ReadInfo(file);
				if (info != null) result.Add(info);
			}
			return result.OrderByDescending(i => i.StartLocal).ToList();
		}

		public static void Delete(string path)
		{
			lock (IoLock)
			{
				if (File.Exists(path)) File.Delete(path);
			}
		}

		// Retention: tieni solo le max sessioni più recenti (max <= 0 = illimitato).
		public static void Prune(string folder, int max)
		{
			if (max <= 0 || !Directory.Exists(folder)) return;
			// Sorts by file name, newest first, which holds for names from MakeFileName. The first
			// max files are kept, e.g. max 3 with 5 files deletes the 2 oldest. A failed delete is
			// logged and the loop continues.
			var files = new DirectoryInfo(folder).GetFiles("*.json").OrderByDescending(f => f.Name).ToList();
			foreach (FileInfo fi in files.Skip(max))
			{
				try { fi.Delete(); }
				catch (Exception ex) { PluginLog.Warn("Unable to delete " + fi.Name + ": " + ex.Message); }
			}
		}
	}
}
