/*
 * Maps database size in bytes to a checkpoint interval and retention counts, and estimates the
 * free disk space needed: a 100 MiB database with 50 MiB of documents needs 556 MiB, and checked
 * arithmetic throws on overflow.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Protection cadence and retention adapt to database size: larger databases are
/// checkpointed less often and keep fewer generations.
/// </summary>
public sealed record BackupProtectionPolicy(
    TimeSpan LocalCheckpointInterval,
    int LocalCheckpointRetention,
    int LocalDailyRetention,
    int CloudDailyRetention)
{
    /// <summary>
    /// A size exactly on a boundary falls into the larger bracket.
    /// </summary>
    public const long MediumDatabaseBytes = 256L * 1024 * 1024;
    public const long LargeDatabaseBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Example: 2 GiB gives hourly checkpoints keeping 3, 2 local and 3 cloud dailies; 500 MiB
    /// gives 30 minutes keeping 4.
    /// </summary>
    public static BackupProtectionPolicy ForDatabaseSize(long bytes)
        => bytes switch
        {
            >= LargeDatabaseBytes => new(TimeSpan.FromHours(1), 3, 2, 3),
            >= MediumDatabaseBytes => new(TimeSpan.FromMinutes(30), 4, 3, 7),
            _ => new(TimeSpan.FromMinutes(30), 6, 3, 7)
        };

    /// <summary>Two daily digest generations, two committed checkpoint generations and headroom.</summary>
    public static long RequiredFreeBytes(long databaseBytes, long documentBytes)
        => Math.Max(MediumDatabaseBytes, checked(databaseBytes * 2 + documentBytes * 2 + MediumDatabaseBytes));
}
