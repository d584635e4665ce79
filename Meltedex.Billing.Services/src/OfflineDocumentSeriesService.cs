/*
 * Hands out document numbers from a series leased to an offline device, found by its assignment
 * id. Next checks write permission, the open transaction, the row's shape through
 * ValidateAssignment and the lease window. It then advances the counter and changes RowVersion in
 * one atomic statement and formats the value taken. RecordAccepted only ever moves the counters
 * forward, and ForceConcurrencyWrite stamps a fresh RowVersion; both change only the entity passed
 * in, so the caller must save it.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public class OfflineDocumentSeriesService
{
    /// <summary>
    /// Limit shared by the prefix, the suffix and the whole formatted number.
    /// </summary>
    public const int MaximumDocumentNumberLength = 16;
    private const string MySqlProvider = "Pomelo.EntityFrameworkCore.MySql";

    private readonly IBusinessClock _clock;
    private readonly IBillingWriteAuthorization _writeAuthorization;

    public OfflineDocumentSeriesService(IBusinessClock clock)
        : this(clock, null)
    {
    }

    public OfflineDocumentSeriesService(IBusinessClock clock, IBillingWriteAuthorization? writeAuthorization)
    {
        _clock = clock;
        _writeAuthorization = writeAuthorization;
    }

    private bool CanAllocate => _writeAuthorization?.CanWrite ?? LicenseRuntime.CanWrite;

    /// <summary>
    /// Math.Max keeps both counters from moving back. With LastAcceptedNumber 5 and NextNumber 6,
    /// accepting 9 gives 9 and 10, while accepting 3 leaves both as they are, though RowVersion
    /// still changes.
    /// </summary>
    public static void RecordAccepted(OfflineDocumentSeries series, int number)
    {
        series.LastAcceptedNumber = Math.Max(series.LastAcceptedNumber, number);
        series.NextNumber = Math.Max(series.NextNumber, number + 1);
        ForceConcurrencyWrite(series);
    }

    public static void ForceConcurrencyWrite(OfflineDocumentSeries series)
    {
        // A new random 16-byte GUID value, so every call stamps a different version even when no
        // other field changed.
        series.RowVersion = Guid.NewGuid().ToByteArray();
    }

    /// <summary>
    /// Checks run in order and the first failure is returned. The last check formats the number to
    /// be issued next, so a series whose next number would not fit in 16 characters is refused
    /// before any number is taken.
    /// </summary>
    public Result ValidateAssignment(OfflineDocumentSeries series)
    {
        if (series.AssignmentId == Guid.Empty)
        {
            return Result.Fail("The document-series assignment id is required.");
        }

        if (string.IsNullOrWhiteSpace(series.SeriesKey)
            || series.SeriesKey.Length > 40)
        {
            return Result.Fail("The document-series key is invalid.");
        }

        if (series.Prefix.Length > MaximumDocumentNumberLength
            || series.Suffix.Length > MaximumDocumentNumberLength)
        {
            return Result.Fail("The document-series prefix or suffix is too long.");
        }

        if (series.PadWidth < 1
            || series.PadWidth > 12)
        {
            return Result.Fail("The document-series padding must be between 1 and 12 digits.");
        }

        if (series.NextNumber < 1 || series.LastAcceptedNumber < 0)
        {
            return Result.Fail("The document-series counters are invalid.");
        }

        if (series.ValidUntilUtc <= series.ValidFromUtc)
        {
            return Result.Fail("The document-series lease end must follow its start.");
        }

        if (series.Format(series.NextNumber).Length > MaximumDocumentNumberLength)
        {
            return Result.Fail("The assigned document number would exceed 16 characters.");
        }
        return Result.Ok();
    }

    public Result<string> Next(BillingDbContext db, Guid assignmentId)
    {
        if (!CanAllocate)
        {
            return Result<string>.Fail(
                _writeAuthorization?.DenialMessage
                ?? "The licence does not currently allow a new document number.");
        }
        // Every failure up to the counter advance returns a result and leaves nothing in the
        // database to undo.
        if (db.Database.CurrentTransaction == null)
        {
            return Result<string>.Fail("An offline document number must be reserved inside its document transaction.");
        }

        var series = db.OfflineDocumentSeries.AsNoTracking()
            .SingleOrDefault(x => x.AssignmentId == assignmentId);
        if (series == null)
        {
            return Result<string>.Fail("The device document series was not found.");
        }
        var valid = ValidateAssignment(series);
        if (!valid.Success)
        {
            return Result<string>.Fail(valid.Error);
        }

        var now = _clock.UtcNow;
        // Both lease bounds are inclusive and compared in UTC; an inactive, not yet started or
        // expired lease refuses the number.
        if (!series.IsActive || now < series.ValidFromUtc || now > series.ValidUntilUtc)
        {
            return Result<string>.Fail(
                "This device's offline numbering lease is not active. Connect to renew it.");
        }

        // The sequence advance is one atomic statement, so another connection
        // using the same database cannot reserve the same number. SQLite
        // returns the reserved predecessor of the increment. MariaDB/MySQL
        // returns its connection-local value from LAST_INSERT_ID.
        var newVersion = Guid.NewGuid().ToByteArray();
        int value;
        if (db.Database.IsSqlite())
        {
            // RETURNING sees the advanced counter, so NextNumber - 1 is the number taken: 7
            // becomes 8 and 7 is returned.
            value = db.Database.SqlQuery<int>($"""
                UPDATE OfflineDocumentSeries
                SET NextNumber = NextNumber + 1, RowVersion = {newVersion}
                WHERE Id = {series.Id}
                RETURNING NextNumber - 1 AS Value
                """)
                .AsEnumerable().Single();
        }
        else if (string.Equals(db.Database.ProviderName, MySqlProvider, StringComparison.Ordinal))
        {
            // LAST_INSERT_ID(expr) keeps the new counter for this connection only. Any
            // affected-row count other than one means the series row is gone.
            if (db.Database.ExecuteSqlInterpolated($"""
                UPDATE `OfflineDocumentSeries`
                SET `NextNumber` = LAST_INSERT_ID(`NextNumber` + 1), `RowVersion` = {newVersion}
                WHERE `Id` = {series.Id};
                """) != 1)
            {
                return Result<string>.Fail("The device document series changed while reserving it.");
            }

            var previous = db.Database.SqlQuery<long>(
                    $"SELECT CAST(LAST_INSERT_ID() AS SIGNED) AS Value")
                .AsEnumerable().Single();
            // The stored value is the advanced counter, so it must be at least 2 for the reserved
            // number, one less, to be at least 1 and to fit an int.
            if (previous is <= 1 or > int.MaxValue)
            {
                return Result<string>.Fail("The device document series is outside its supported range.");
            }
            value = checked((int)previous - 1);
        }
        else
        {
            return Result<string>.Fail(
                $"Offline numbering is not implemented for provider '{db.Database.ProviderName ?? "unknown"}'.");
        }

        var number = series.Format(value);
        // The row read earlier can be older than the advanced counter, so the number actually
        // taken is length-checked again. It throws instead of returning a failure because the
        // counter has already moved in the open transaction, which has to be rolled back.
        if (number.Length > MaximumDocumentNumberLength)
        {
            throw new InvalidOperationException(
                "The reserved document number exceeds 16 characters; roll back and renew the series.");
        }
        return Result<string>.Ok(number);
    }
}
