using System;
using System.IO;
using ELVAZO.NetworkClient.Resources;

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// TEMP, APPDATA and the machine registry point at a fresh folder before ResourceProvider reads them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "elvazo-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<bool> manager = new Lazy<bool>(() => { ResourceProvider.SetupManager(); return true; });

        static TestEnvironment()
        {
            Directory.CreateDirectory(Path.Combine(Root, "temp"));
            Directory.CreateDirectory(Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
            // Mono keeps the machine's registry there; the user's stays in ~/.mono, so the README's command sets HOME
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // the manager runs in this process beside the sessions: enough pool threads that its answers don't wait for theirs
            System.Threading.ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// The folder that holds stubs/, found upwards from the test assembly.
        /// </summary>
        public static string Repository
        {
            get
            {
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return folder;
            }
        }

        /// <summary>
        /// The session manager runs in the test process, so sessions register with it and do not start the runner with "/manager".
        /// </summary>
        public static void StartManager()
        {
            var started = manager.Value;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
