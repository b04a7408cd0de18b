/*
 * Does the file, process, registry and firewall work behind the setup window: it reads embedded
 * resources, finds a SimHub folder, closes and restarts SimHub, copies or deletes the plugin
 * files, and adds or removes netsh firewall rules. A folder counts as SimHub's only when it holds
 * Program.SimHubExe, and FindSimHub applies that test to each candidate. The methods keep no state
 * between calls. SetupForm closes SimHub before any file here is touched and starts it again last.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace FenvaRia.ApexWatch.Setup
{
    internal static class Installer
    {
        /// <summary>
        /// Returns the whole resource as bytes, or an empty array when no resource has that name.
        /// Callers therefore test Length rather than null, and a length of 0 means missing.
        /// </summary>
        public static byte[] ReadResource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return new byte[0];
                using (MemoryStream m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        // Like ReadResource, but null on any failure and with every handle released (a
        // PNG shared with its memory stream would keep that stream open).
        public static System.Drawing.Image ReadImage(string name)
        {
            try
            {
                byte[] data = ReadResource(name);
                if (data.Length == 0) return null;
                // The Bitmap copy owns its own pixels, so the decoded image and its stream can
                // both be disposed when the using blocks end.
                using (MemoryStream m = new MemoryStream(data))
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(m))
                    return new System.Drawing.Bitmap(img);
            }
            catch { return null; }
        }

        // ---- SimHub detection: running process, SIMHUB_INSTALL_PATH, uninstall keys, default folders.

        public static bool IsSimHubFolder(string folder)
        {
            // Surrounding spaces and double quotes are trimmed first, so a pasted path in quotes
            // still matches.
            return !string.IsNullOrWhiteSpace(folder)
                && File.Exists(Path.Combine(folder.Trim().Trim('"'), Program.SimHubExe));
        }

        /// <summary>
        /// Returns the first candidate that passes IsSimHubFolder, or null if none does. Results
        /// from the environment variable and the registry come back without quotes or a trailing
        /// backslash. Process and default paths are returned as found.
        /// </summary>
        public static string FindSimHub()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("SimHubWPF"))
                {
                    // Reading MainModule can throw for a process it may not inspect; that process
                    // is skipped and the search goes on.
                    try
                    {
                        string dir = Path.GetDirectoryName(p.MainModule.FileName);
                        if (IsSimHubFolder(dir)) return dir;
                    }
                    catch { }
                }
            }
            catch { }

            string envPath = Environment.GetEnvironmentVariable("SIMHUB_INSTALL_PATH");
            if (IsSimHubFolder(envPath)) return envPath.Trim().Trim('"').TrimEnd('\\');

            // Both hives are scanned in both registry views, so per-machine and per-user entries
            // of either bitness are seen.
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey uninstall = baseKey.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            // A missing Uninstall key skips only this hive and view pair.
                            if (uninstall == null) continue;
                            foreach (string sub in uninstall.GetSubKeyNames())
                            {
                                using (RegistryKey key = uninstall.OpenSubKey(sub))
                                {
                                    string name = key?.GetValue("DisplayName") as string;
                                    string path = key?.GetValue("InstallLocation") as string;
                                    // The display name must start with SimHub in any case, and
                                    // InstallLocation must hold the executable. An entry without
                                    // InstallLocation gives null and fails the check.
                                    if (name != null
                                        && name.StartsWith("SimHub", StringComparison.OrdinalIgnoreCase)
                                        && IsSimHubFolder(path))
                                        return path.Trim().Trim('"').TrimEnd('\\');
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Last resort: a SimHub folder under both Program Files folders, then at the root of
            // drives C, D and E, in that order.
            string[] defaults = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SimHub"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SimHub"),
                @"C:\SimHub", @"D:\SimHub", @"E:\SimHub",
            };
            foreach (string d in defaults) if (IsSimHubFolder(d)) return d;
            return null;
        }

        /// <summary>
        /// Matches by process name only, so any SimHubWPF process counts, whatever folder it runs
        /// from.
        /// </summary>
        public static bool IsSimHubRunning()
        {
            return Process.GetProcessesByName("SimHubWPF").Length > 0;
        }

        // Graceful close first; force only if needed.
        public static void CloseSimHub(Action<string> log)
        {
            // Each process gets up to 15 s to exit after its main window is asked to close. It is
            // then killed and given 5 s more. A failure on one process is logged as a warning, and
            // the remaining processes are still handled.
            foreach (Process p in Process.GetProcessesByName("SimHubWPF"))
            {
                try
                {
                    log(Localizer.Translate("inst_closing"));
                    p.CloseMainWindow();
                    if (!p.WaitForExit(15000))
                    {
                        log(Localizer.Translate("inst_killing"));
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                catch (Exception ex) { log(Localizer.FormatText("inst_warning_fmt", ex.Message)); }
            }
            // After every process has been handled, a fixed 1.5 s more passes before returning.
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Returns null when the DLL is absent, the formatted version when it can be read, and "?"
        /// when the file exists but its assembly name cannot be read. SetupForm treats both a
        /// version and "?" as installed.
        /// </summary>
        public static string InstalledVersion(string simHubDir)
        {
            try
            {
                string path = Path.Combine(simHubDir, Program.DllName);
                if (!File.Exists(path)) return null;
                return Program.FormatVersion(AssemblyName.GetAssemblyName(path).Version);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Looks only for the DLL under its legacy name.
        /// </summary>
        public static bool OldPluginPresent(string simHubDir)
        {
            return File.Exists(Path.Combine(simHubDir, Program.OldDllName));
        }

        // Written next to the destination first, then swapped in; retried while the old
        // file is still held.
        public static void CopyPlugin(string simHubDir, byte[] dll)
        {
            string dest = Path.Combine(simHubDir, Program.DllName);
            string staged = dest + ".new";
            // Staging in the same folder makes the later File.Move a rename within one volume, not
            // a second copy.
            File.WriteAllBytes(staged, dll);
            // Attempts 1 to 9 swallow IOException and UnauthorizedAccessException and wait 1 s
            // each. A failure on attempt 10 propagates to the caller, so it gives up after about 9
            // s of waiting.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(staged, dest);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 10)
                {
                    Thread.Sleep(1000);          // file still in use or loaded — try again
                }
            }
        }

        /// <summary>
        /// Deletes the legacy DLL and its .pdb where present and reports whether either one
        /// existed. A failed delete throws to the caller.
        /// </summary>
        public static bool RemoveOldPlugin(string simHubDir)
        {
            bool removed = false;
            foreach (string name in new[] { Program.OldDllName, "FenvaRia.WatchVitals.pdb" })
            {
                string old = Path.Combine(simHubDir, name);
                if (!File.Exists(old)) continue;
                File.Delete(old);
                removed = true;
            }
            return removed;
        }

        /// <summary>
        /// Writes only the language code, replacing any earlier file.
        /// </summary>
        public static void SaveLanguage(string simHubDir, string code)
        {
            File.WriteAllText(Path.Combine(simHubDir, Program.LanguageFileName), code);
        }

        /// <summary>
        /// The language file is deleted whether or not the DLL exists. The result is true only if
        /// there was a DLL to delete.
        /// </summary>
        public static bool RemovePlugin(string simHubDir)
        {
            string dll = Path.Combine(simHubDir, Program.DllName);
            string lang = Path.Combine(simHubDir, Program.LanguageFileName);
            if (File.Exists(lang)) File.Delete(lang);
            if (!File.Exists(dll)) return false;
            File.Delete(dll);
            return true;
        }

        /// <summary>
        /// Runs netsh without a window and counts exit code 0 as success. A failure to start gives
        /// false. So does a process still running after 15 s, because reading ExitCode then throws.
        /// Both redirected streams are read and discarded.
        /// </summary>
        public static bool RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh.exe", arguments);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Existing rules are deleted first, so repeated installs do not pile up rules with the
        /// same name. The result is true only if both add commands succeed. Both rules allow
        /// inbound traffic on the private and domain profiles, not public.
        /// </summary>
        public static bool AddFirewallRules()
        {
            RemoveFirewallRules();
            bool tcp = RunNetsh("advfirewall firewall add rule name=\"ApexWatch TCP\" dir=in action=allow protocol=TCP localport=47811 profile=private,domain");
            bool udp = RunNetsh("advfirewall firewall add rule name=\"ApexWatch UDP\" dir=in action=allow protocol=UDP localport=47810 profile=private,domain");
            return tcp && udp;
        }

        /// <summary>
        /// Removes the current and the legacy-named rules. A failed delete, such as one for a rule
        /// that does not exist, is ignored.
        /// </summary>
        public static void RemoveFirewallRules()
        {
            string[] names = { "ApexWatch TCP", "ApexWatch UDP", "Watch Vitals TCP", "Watch Vitals UDP" };
            foreach (string n in names)
                RunNetsh("advfirewall firewall delete rule name=\"" + n + "\"");
        }

        public static void StartSimHub(string simHubDir)
        {
            // Through explorer.exe, so SimHub is not started with the installer's rights.
            Process.Start("explorer.exe", "\"" + Path.Combine(simHubDir, Program.SimHubExe) + "\"");
        }
    }
}
