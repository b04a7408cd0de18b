/*
 * Gives each test fixture its own empty directory under the system temp path, named with a fresh
 * GUID, and deletes it recursively afterwards. An IOException during deletion is ignored.
 */
using System;
using System.IO;

namespace FenvaRia.ApexWatch.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "apexwatch-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Delete(string path)
        {
            try { Directory.Delete(path, true); } catch (IOException) { }
        }
    }
}
