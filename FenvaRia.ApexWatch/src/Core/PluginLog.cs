/*
 * Keeps a bounded, timestamped in-memory log of plugin messages and forwards each message to
 * SimHub's logger. Info, Warn and Error all append through Add under one lock, then forward
 * outside it, and any exception from forwarding is swallowed. Version rises on every append, so a
 * changed Version means GetText now returns new text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FenvaRia.ApexWatch.Core
{
	// Log in memoria delle ultime righe del plugin, inoltrate anche a SimHub.Logging.
	public static class PluginLog
	{
		private static readonly object Sync = new object();
		private static readonly LinkedList<string> Lines = new LinkedList<string>();
		/// <summary>
		/// Once the count passes 200, the oldest lines are dropped first.
		/// </summary>
		private const int MaxLines = 200;
		private static int _version;

		public static int Version
		{
			get { lock (Sync) return _version; }
		}

		public static void Info(string message)
		{
			Add("INFO", message);
			try { SimHub.Logging.Current.Info("[ApexWatch] " + message); } catch { }
		}

		public static void Warn(string message)
		{
			Add("WARN", message);
			try { SimHub.Logging.Current.Warn("[ApexWatch] " + message); } catch { }
		}

		public static void Error(string message, Exception ex = null)
		{
			// "ERR " is padded to four characters to line up with INFO and WARN.
			Add("ERR ", ex == null ? message : message + ": " + ex.Message);
			try { SimHub.Logging.Current.Error("[ApexWatch] " + message, ex); } catch { }
		}

		public static string GetText()
		{
			lock (Sync)
			{
				var sb = new StringBuilder();
				foreach (string line in Lines) sb.AppendLine(line);
				return sb.ToString();
			}
		}

		private static void Add(string level, string message)
		{
			lock (Sync)
			{
				Lines.AddLast(DateTime.Now.ToString("HH:mm:ss") + " " + level + " " + message);
				while (Lines.Count > MaxLines) Lines.RemoveFirst();
				_version++;
			}
		}
	}
}
