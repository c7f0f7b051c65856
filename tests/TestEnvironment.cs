using System;
using System.IO;

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// TEMP and APPDATA point at a fresh folder before ResourceProvider reads them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "elvazo-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Path.Combine(Root, "temp"));
            Directory.CreateDirectory(Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
