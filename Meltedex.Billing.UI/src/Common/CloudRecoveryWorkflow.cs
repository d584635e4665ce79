/*
 * Runs the whole Google Drive restore as one guided sequence: check setup, sign in if needed, list
 * the backups for the current database, let the user pick and confirm one, then download and
 * restore it behind a progress dialog. Every refusal or failure shows its message and returns
 * false, and true means the restore reported success. When the restore asks for a recovery code,
 * the already downloaded file is restored again with the code the user enters. The temporary
 * download folder is removed on every exit.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>One Google Drive recovery flow shared by corrupt startup and the
/// ordinary database restore screen.</summary>
internal static class CloudRecoveryWorkflow
{
    /// <summary>Appended to restore confirmations on cloud-linked shops.</summary>
    public static string CloudRestoreCaution() =>
        LicenseRuntime.Current.IsCloudSubscription
            ? "\n\n☁ This shop is linked to Meltedex Cloud. Bills already sent to the cloud are safe and come back. Any bill made after this backup that had NOT reached the cloud will be lost. Billing on this PC pauses until it connects once, so its numbering can catch up.\n☁ क्लाउड तक पहुँच चुके बिल सुरक्षित हैं; जो नहीं पहुँचे वे चले जाएँगे।"
            : string.Empty;

    public static async Task<bool> RunAsync(
        IWin32Window owner,
        CloudBackupService cloud,
        MaintenanceService maintenance,
        bool corruptCurrentDatabase = false)
    {
        if (!cloud.IsConfigured)
        {
            UiKit.Info(CloudBackupService.SetupInstructions, "Google Drive — Setup Needed");
            return false;
        }

        if (!cloud.IsSignedIn)
        {
            if (!UiKit.Confirm("Sign in with the Google account that holds your backups?\nA browser will open.", "Google Drive Recovery"))
            {
                return false;
            }

            var signIn = await cloud.SignInAsync();
            if (!signIn.Success)
            {
                UiKit.Error(signIn.Error, "Problem");
                return false;
            }
        }

        string dbName = maintenance.DatabaseName();
        // Backups are looked up by the current database name, which is also passed to the
        // download.
        var listing = await cloud.ListBackupsAsync(dbName);
        if (!listing.Success)
        {
            UiKit.Error(listing.Error, "Problem");
            return false;
        }

        if (listing.Value.Count == 0)
        {
            UiKit.Info("No Google Drive backups were found for this firm.", "No backups found");
            return false;
        }

        var selected = CloudBackupPickerDialog.Choose(owner, listing.Value);
        if (selected == null)
        {
            return false;
        }

        if (!UiKit.Confirm("Restore " + selected.Name + "?\n\nCurrent data will be replaced, but a safety backup is created first." + CloudRestoreCaution(), "Confirm Google Drive Restore"))
        {
            return false;
        }

        // A fresh 32-hex-digit GUID folder under local app data keeps each recovery's files apart
        // from those of earlier or concurrent runs.
        string downloadFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalrovioBilling",
            "RecoveryDownloads",
            Guid.NewGuid().ToString("N"));
        try
        {
            // Set inside the download callback and read again by the recovery-code retry, so the
            // retry reuses the downloaded file instead of fetching it again.
            string? downloadedPath = null;
            var downloaded = RecoveryProgressDialog.Run(owner, async progress =>
            {
                var download = await cloud.DownloadBackupSetAsync(selected, dbName, downloadFolder, progress);
                if (!download.Success)
                {
                    return Result.Fail(download.Error);
                }

                downloadedPath = download.Value;
                // The restore runs on a thread-pool thread. corruptCurrentDatabase picks the
                // corrupt-startup restore over the ordinary one, and this first attempt passes no
                // recovery code.
                return await Task.Run(() => corruptCurrentDatabase
                    ? maintenance.RestoreCorruptDatabaseFrom(downloadedPath!, null, progress)
                    : maintenance.RestoreFrom(downloadedPath!, null, null, progress));
            });
            // An encrypted backup can only be unlocked with its saved recovery code.
            if (!downloaded.Success && downloaded.Error.StartsWith("RECOVERY_KEY_REQUIRED:", StringComparison.Ordinal))
            {
                // Cancelling the prompt returns false without an error message. A wrong code fails
                // the retry below and is reported once, with no second prompt.
                var recoveryCode = DatabaseRecoveryDialog.Prompt(owner);
                if (recoveryCode == null)
                {
                    return false;
                }

                downloaded = RecoveryProgressDialog.RunLocal(owner, progress => corruptCurrentDatabase
                    ? maintenance.RestoreCorruptDatabaseFrom(downloadedPath!, recoveryCode, progress)
                    : maintenance.RestoreFrom(downloadedPath!, recoveryCode, null, progress));
            }

            if (!downloaded.Success)
            {
                UiKit.Error(downloaded.Error, "Problem");
                return false;
            }

            return true;
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the restore's result or
            // exception.
            try
            {
                if (Directory.Exists(downloadFolder))
                {
                    Directory.Delete(downloadFolder, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}
