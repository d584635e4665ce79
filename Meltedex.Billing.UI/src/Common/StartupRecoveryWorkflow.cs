/*
 * Loops the startup recovery dialog until the database is restored or the user exits. A choice can
 * restore from the cloud, from the latest local backup, or from a file picked by the user. A local
 * restore that reports a missing recovery key asks for a code and retries once. Every cancel or
 * failure returns to the dialog.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

internal static class StartupRecoveryWorkflow
{
    /// <summary>
    /// Returns true once a restore succeeds and false only when the user picks Exit.
    /// </summary>
    public static bool Run(IServiceProvider services, Exception failure)
    {
        var maintenance = services.GetRequiredService<MaintenanceService>();
        var cloud = services.GetRequiredService<CloudBackupService>();
        while (true)
        {
            // The latest backup is looked up again on each pass, so a backup that appears later is
            // offered.
            var latest = maintenance.LatestRecoveryBackup();
            var choice = StartupRecoveryDialog.ShowChoice("Technical detail: " + failure.Message,
                latest is null ? null : $"{Path.GetFileName(latest.Value.Item2)} · {latest.Value.Item1:dd-MM-yyyy HH:mm}");
            if (choice == StartupRecoveryChoice.Exit) return false;
            if (choice == StartupRecoveryChoice.GoogleDrive)
            {
                if (!CloudRecoveryWorkflow.RunAsync(null, cloud, maintenance, true).GetAwaiter().GetResult()) continue;
                return true;
            }

            // Any choice other than Browse, Exit or cloud restores the latest local backup.
            var path = latest?.Item2;
            if (choice == StartupRecoveryChoice.Browse)
            {
                var folder = MaintenanceService.GetDefaultBackupFolder();
                Directory.CreateDirectory(folder);
                using (var dialog = new OpenFileDialog
                {
                    Filter = "Meltedex Billing backup (*.bak)|*.bak",
                    InitialDirectory = folder,
                    CheckFileExists = true,
                    Title = "Choose a backup to recover the damaged database",
                })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) continue;
                    path = dialog.FileName;
                }
            }
            // With no backup found and no file picked, the dialog is shown again.
            if (path is null) continue;

            Result result = RecoveryProgressDialog.RunLocal(null,
                progress => maintenance.RestoreCorruptDatabaseFrom(path, (string?)null, progress));
            // The prefix marks a backup that needs a recovery code; the restore runs again with
            // the code the user enters.
            if (!result.Success && result.Error.StartsWith("RECOVERY_KEY_REQUIRED:", StringComparison.Ordinal))
            {
                var code = DatabaseRecoveryDialog.Prompt(null);
                if (code is null) continue;
                result = RecoveryProgressDialog.RunLocal(null,
                    progress => maintenance.RestoreCorruptDatabaseFrom(path, code, progress));
            }
            if (result.Success) return true;
            // After the error is shown, the loop offers the choices again.
            UiKit.Error(result.Error, "Recovery failed");
        }
    }
}
