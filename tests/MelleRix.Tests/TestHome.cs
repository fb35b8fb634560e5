using System;
using System.IO;

namespace MelleRix.Tests
{
    /// <summary>
    /// The test host starts with HOME in a temporary folder (test.runsettings), which holds Mono's
    /// emulated registry and ApplicationData. Every test class calls Ensure first.
    /// </summary>
    internal static class TestHome
    {
        private static readonly object Gate = new object();
        private static bool _cleaned;

        /// <summary>
        /// The first call of a run empties the temporary folder, so each run starts from nothing.
        /// </summary>
        public static string Ensure()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home) || !home.StartsWith(Path.GetTempPath().TrimEnd('/'), StringComparison.Ordinal))
                throw new InvalidOperationException("Run the tests with test.runsettings: HOME must be a temporary folder.");
            lock (Gate)
            {
                if (!_cleaned)
                {
                    _cleaned = true;
                    try { Directory.Delete(Path.GetDirectoryName(home), true); } catch (IOException) { }
                }
                Directory.CreateDirectory(home);
            }
            return home;
        }

        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "mellerix-tests", Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
