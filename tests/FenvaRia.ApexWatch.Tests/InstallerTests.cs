/*
 * Checks the setup program's installer helpers against a temporary folder made to look like a host
 * install. The folder counts as one because it holds an empty file named Program.SimHubExe. Each
 * test gets its own folder, which Dispose deletes. The tests cover copying the embedded plugin,
 * writing the language file, removing the old and current plugins, finding the install folder
 * through an environment variable, and the Localizer's English fallback.
 */
using System;
using System.IO;
using FenvaRia.ApexWatch.Setup;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class InstallerTests : IDisposable
    {
        private readonly string _simHub = TestFolder.Create();

        public InstallerTests()
        {
            // An empty file with the executable's name is enough for the folder checks below to
            // accept this folder.
            File.WriteAllBytes(Path.Combine(_simHub, Program.SimHubExe), new byte[0]);
        }

        public void Dispose() { TestFolder.Delete(_simHub); }

        [Fact]
        public void InstallCopiesTheEmbeddedPluginAndRemovesTheOldOne()
        {
            File.WriteAllText(Path.Combine(_simHub, Program.OldDllName), "old");
            byte[] dll = Installer.ReadResource(Program.ResourceName);
            Assert.NotEmpty(dll);

            Installer.CopyPlugin(_simHub, dll);
            Installer.SaveLanguage(_simHub, "it");
            // It returns true because the old DLL written above was present.
            Assert.True(Installer.RemoveOldPlugin(_simHub));

            Assert.Equal(dll, File.ReadAllBytes(Path.Combine(_simHub, Program.DllName)));
            Assert.Equal("it", File.ReadAllText(Path.Combine(_simHub, Program.LanguageFileName)));
            Assert.False(Installer.OldPluginPresent(_simHub));
            // The version read back from the copied DLL must match Program.PluginVersion, and that
            // value must not be "?".
            Assert.Equal(Program.PluginVersion, Installer.InstalledVersion(_simHub));
            Assert.NotEqual("?", Program.PluginVersion);
        }

        [Fact]
        public void UninstallRemovesPluginAndLanguageFile()
        {
            Installer.CopyPlugin(_simHub, new byte[] { 1, 2, 3 });
            Installer.SaveLanguage(_simHub, "en");

            Assert.True(Installer.RemovePlugin(_simHub));
            Assert.False(File.Exists(Path.Combine(_simHub, Program.DllName)));
            Assert.False(File.Exists(Path.Combine(_simHub, Program.LanguageFileName)));
            Assert.Null(Installer.InstalledVersion(_simHub));
            // A second removal returns false once nothing is left to remove.
            Assert.False(Installer.RemovePlugin(_simHub));
        }

        [Fact]
        public void FindSimHubReadsTheEnvironmentVariable()
        {
            string before = Environment.GetEnvironmentVariable("SIMHUB_INSTALL_PATH");
            try
            {
                // The path is wrapped in double quotes, which FindSimHub strips. The finally block
                // restores the process-wide variable so it does not leak into other tests.
                Environment.SetEnvironmentVariable("SIMHUB_INSTALL_PATH", "\"" + _simHub + "\"");
                Assert.Equal(_simHub, Installer.FindSimHub());
            }
            finally { Environment.SetEnvironmentVariable("SIMHUB_INSTALL_PATH", before); }
        }

        [Fact]
        public void OnlyAFolderHoldingSimHubCounts()
        {
            // Surrounding spaces and quotes are trimmed before the check. Blank or null input
            // gives false, as does a folder without the executable.
            Assert.True(Installer.IsSimHubFolder(" \"" + _simHub + "\" "));
            Assert.False(Installer.IsSimHubFolder("   "));
            Assert.False(Installer.IsSimHubFolder(null));
            Assert.False(Installer.IsSimHubFolder(Path.GetTempPath()));
        }

        [Fact]
        public void LocalizerFallsBackToEnglish()
        {
            // The current language is process-wide state, so the outer finally resets it to
            // English.
            Localizer.Apply("it");
            try
            {
                Assert.Equal("Chiudi", Localizer.Translate("inst_close"));
                // Each row holds one string per language, with English at index 0 and Italian at
                // 1. Blanking the Italian entry shows that an empty translation falls back to
                // English. The entry is restored because the table is shared.
                string[] row = SetupStrings.Table["inst_close"];
                string italian = row[1];
                row[1] = "";
                try { Assert.Equal(row[0], Localizer.Translate("inst_close")); }
                finally { row[1] = italian; }
                // An unknown key is returned unchanged, and an unknown language code makes Current
                // the system language.
                Assert.Equal("no_such_key", Localizer.Translate("no_such_key"));
                Localizer.Apply("xx");
                Assert.Equal(Localizer.SystemLanguage(), Localizer.Current);
            }
            finally { Localizer.Apply("en"); }
        }
    }
}
