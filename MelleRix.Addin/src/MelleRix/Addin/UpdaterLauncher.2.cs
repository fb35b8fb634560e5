/*
 * Copies the updater executable into a new folder under the temp directory and returns the path of
 * the copy, pruning old copies on the way.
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
                throw new FileNotFoundException("Không tìm thấy MelleRix.Updater.exe.", updaterPath);

            string root = Path.Combine(Path.GetTempPath(), "MelleRixUpdater");
            Directory.CreateDirectory(root);
            try
            {
                // Deletes subfolders created more than a day ago; every error here, such as a
                // folder still in use, is swallowed, so cleanup never stops a new copy.
                foreach (string old in Directory.GetDirectories(root))
                {
                    try
                    {
                        if (Directory.GetCreationTimeUtc(old) < DateTime.UtcNow.AddDays(-1))
                            Directory.Delete(old, true);
                    }
                    catch { }
                }
            }
            catch { }

            // A new GUID-named folder for each call keeps copies apart, and the exe is renamed to
            // a fixed name whatever the source is called.
            string temp = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string exe = Path.Combine(temp, "MelleRix.Updater.exe");
            File.Copy(updaterPath, exe, true);
            // Copies the matching .config file next to the renamed exe when one exists, so the
            // copy reads the same application configuration.
            string cfg = updaterPath + ".config";
            if (File.Exists(cfg)) File.Copy(cfg, exe + ".config", true);
            return exe;
        }

    }
}
