/*
 * Copies the updater executable, plus its .config file and MelleRix.Core.dll (which it loads) when
 * they sit beside it, into a new folder under the user's temp directory and returns the path of the
 * copy, so the caller can start the copy instead of the original. Before copying, it tries to
 * delete working folders left there for more than a day.
 */
using System;
using System.IO;

namespace MelleRix.Addin
{
    internal static class UpdaterLauncher
    {
        public static string PrepareTemporaryCopy(string updaterPath)
        {
            if (string.IsNullOrEmpty(updaterPath) || !File.Exists(updaterPath))
            {
                throw new FileNotFoundException("Không tìm thấy MelleRix.Updater.exe.", updaterPath);
            }

            string root = Path.Combine(Path.GetTempPath(), "MelleRixUpdater");
            Directory.CreateDirectory(root);
            try
            {
                foreach (string oldDirectory in Directory.GetDirectories(root))
                {
                    try
                    {
                        // Only folders created more than 24 hours before now (UTC) are removed,
                        // and any failure here is swallowed so that cleanup never stops the copy.
                        if (Directory.GetCreationTimeUtc(oldDirectory) < DateTime.UtcNow.AddDays(-1))
                        {
                            Directory.Delete(oldDirectory, true);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // A GUID in N format is 32 hex digits with no dashes, so every call gets its own
            // folder.
            string workingDirectory = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingDirectory);
            string childPath = Path.Combine(workingDirectory, "MelleRix.Updater.exe");
            File.Copy(updaterPath, childPath, true);
            string configPath = updaterPath + ".config";
            if (File.Exists(configPath))
            {
                File.Copy(configPath, childPath + ".config", true);
            }
            string corePath = Path.Combine(Path.GetDirectoryName(updaterPath), "MelleRix.Core.dll");
            if (File.Exists(corePath))
            {
                File.Copy(corePath, Path.Combine(workingDirectory, "MelleRix.Core.dll"), true);
            }
            return childPath;
        }
    }
}
