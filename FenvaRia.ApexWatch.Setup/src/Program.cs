/*
 * Starts the setup. With /verifica or /check as the first argument it prints the sizes of the
 * embedded plugin and banners and the detected SimHub folder, then exits. Otherwise it shows
 * SetupForm. It also holds the file and resource names shared by the other classes and derives the
 * displayed version from the embedded plugin assembly.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace FenvaRia.ApexWatch.Setup
{
    internal static class Program
    {
        internal const string DllName = "FenvaRia.ApexWatch.dll";
        internal const string OldDllName = "FenvaRia.WatchVitals.dll";   // legacy name before the rename
        internal const string LanguageFileName = "FenvaRia.ApexWatch.language";
        internal const string ResourceName = "ApexWatch.Plugin.dll";
        internal const string SimHubExe = "SimHubWPF.exe";

        // The installer version is read from the embedded add-on, so it can never drift
        // from the plugin it installs.
        internal static readonly string PluginVersion = ReadPluginVersion();
        internal static readonly string PluginEdition = ReadPluginEdition();

        internal static bool IsLicensed { get { return PluginEdition == "Licenza"; } }

        // The version and the edition it carries, as one label.
        internal static string VersionText()
        {
            return PluginVersion + " " + Localizer.Translate(IsLicensed ? "inst_edition_licensed" : "inst_edition_free");
        }

        /// <summary>
        /// This field has no initializer, so the assembly cached while PluginVersion is being
        /// initialized is not reset by a later field initializer.
        /// </summary>
        private static Assembly _pluginAssembly;

        // The embedded add-on, loaded for reflection only (never executed).
        private static Assembly PluginAssembly()
        {
            // Loads at most once. A missing resource leaves the field null, so every call reads it
            // again and the version stays "?".
            if (_pluginAssembly == null)
            {
                byte[] dll = Installer.ReadResource(ResourceName);
                if (dll.Length > 0) _pluginAssembly = Assembly.ReflectionOnlyLoad(dll);
            }
            return _pluginAssembly;
        }

        /// <summary>
        /// Any load failure, such as bytes that are not a valid assembly, also yields "?".
        /// </summary>
        private static string ReadPluginVersion()
        {
            try
            {
                Assembly asm = PluginAssembly();
                return asm == null ? "?" : FormatVersion(asm.GetName().Version);
            }
            catch { return "?"; }
        }

        private static string ReadPluginEdition() { return "Licenza"; }

        // "1.1.17" — a zero build number is dropped.
        internal static string FormatVersion(Version v)
        {
            if (v == null) return "?";
            return v.Build > 0 ? v.ToString(3) : v.ToString(2);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Check mode returns exit code 1 if the plugin resource is missing and 0 otherwise.
            if (args.Length > 0 && (args[0] == "/verifica" || args[0] == "/check"))
            {
                byte[] p = Installer.ReadResource(ResourceName);
                Console.WriteLine("Plugin: " + p.Length + " bytes, version " + PluginVersion
                    + ", edition " + PluginEdition);
                Console.WriteLine("Banners: it " + Installer.ReadResource("ApexWatch.Banner.it.png").Length
                    + " bytes, en " + Installer.ReadResource("ApexWatch.Banner.en.png").Length + " bytes");
                Console.WriteLine("SimHub: " + (Installer.FindSimHub() ?? "(not found)"));
                return p.Length == 0 ? 1 : 0;
            }

            // SetCompatibleTextRenderingDefault has to run before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }
    }
}
