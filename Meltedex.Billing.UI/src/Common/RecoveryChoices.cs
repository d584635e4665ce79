/*
 * The answers of the two start-up recovery dialogs. MissingDatabaseKeyDialog reports whether the
 * old books were unlocked with their recovery code, moved aside for a fresh start, or left alone
 * to exit. StartupRecoveryDialog reports where a damaged database is restored from: the newest
 * local backup, Google Drive or a file the user picks; Exit, the default, restores nothing.
 */
namespace Meltedex.Billing.UI.Common;

public enum MissingKeyChoice
{
    Exit,
    Unlocked,
    StartedFresh,
}

public enum StartupRecoveryChoice
{
    Exit,
    LatestBackup,
    GoogleDrive,
    Browse,
}
