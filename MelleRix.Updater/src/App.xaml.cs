/*
 * Decides at startup between a headless run and the normal window. The headless run repairs the
 * user-scope registration, logs a timestamped outcome, and exits with 0 on success or 1 on
 * failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using MelleRix.Updater.Services;

namespace MelleRix.Updater;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Needs exactly one argument; any extra argument falls through to the window.
        if (e.Args.Length == 1
            && string.Equals(e.Args[0], "--complete-user-install", StringComparison.OrdinalIgnoreCase))
        {
            string? error;
            try
            {
                var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
                error = RepairService.RunUserScopeRepair(baseDir);
            }
            catch (Exception ex)
            {
                // A thrown exception counts as failure and its text is logged.
                error = ex.ToString();
            }

            // A failed log write is swallowed, so the exit code still reflects the repair result.
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelleRix",
                    "Logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(
                    Path.Combine(logDir, "installer-user-registration.log"),
                    DateTimeOffset.Now.ToString("o") + Environment.NewLine + (error ?? "OK"));
            }
            catch
            {
            }

            // A null error means success.
            Shutdown(error is null ? 0 : 1);
            return;
        }

        // Only this path opens the main window.
        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        base.OnStartup(e);
    }
}
