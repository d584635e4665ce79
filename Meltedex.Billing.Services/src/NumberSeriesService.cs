/*
 * Reserves the next number of a document series inside the caller's open transaction, for SQLite
 * and for MySQL through the Pomelo provider. Next first checks write permission and the
 * transaction. It then makes sure the series row for the financial year and type exists, reads it,
 * advances its counter in one atomic statement and formats the number it took. Both SQL paths
 * yield the value the counter held before the advance, so numbers start at 1 and follow on without
 * gaps while the saving transactions commit.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Allocates document numbers. Must be called inside the transaction that
/// saves the document, so the number and the document are one atomic unit.
/// </summary>
public class NumberSeriesService
{
    private const string MySqlProvider = "Pomelo.EntityFrameworkCore.MySql";

    private readonly IBusinessClock _clock;
    private readonly IBillingWriteAuthorization _writeAuthorization;

    public NumberSeriesService() : this(new SystemBusinessClock())
    {
    }

    public NumberSeriesService(IBusinessClock clock)
        : this(clock, null)
    {
    }

    public NumberSeriesService(IBusinessClock clock, IBillingWriteAuthorization? writeAuthorization)
    {
        _clock = clock;
        _writeAuthorization = writeAuthorization;
    }

    /// <summary>
    /// Uses the injected authorization when one was given, and otherwise falls back to the global
    /// licence state.
    /// </summary>
    private bool CanAllocate => _writeAuthorization?.CanWrite ?? LicenseRuntime.CanWrite;

    public string Next(BillingDbContext db, int financialYearId,
        VoucherType seriesType, string defaultPrefix)
    {
        if (!CanAllocate)
        {
            throw new InvalidOperationException(
                _writeAuthorization?.DenialMessage
                ?? "The licence does not currently allow reserving a new document number.");
        }

        // The counter advance runs in the caller's transaction, so a document save that rolls back
        // also rolls back its number, and no number is skipped.
        if (db.Database.CurrentTransaction == null)
        {
            throw new InvalidOperationException(
                "A document number must be reserved inside the transaction that saves its document.");
        }

        var type = (int)seriesType;
        var now = _clock.Now;

        var provider = db.Database.ProviderName;
        // Creates the series row only when none exists for this year and type, with NextNumber 1,
        // width 4, an empty suffix and the default prefix. An existing row keeps its prefix and
        // counter.
        if (db.Database.IsSqlite())
        {
            db.Database.ExecuteSqlInterpolated($"""
                INSERT INTO "NumberSeries"
                    ("FinancialYearId", "SeriesType", "Prefix", "Suffix", "NextNumber", "PadWidth", "CreatedAt")
                VALUES ({financialYearId}, {type}, {defaultPrefix}, '', 1, 4, {now})
                ON CONFLICT("FinancialYearId", "SeriesType") DO NOTHING;
                """);
        }
        else if (string.Equals(provider, MySqlProvider, StringComparison.Ordinal))
        {
            db.Database.ExecuteSqlInterpolated($"""
                INSERT INTO `NumberSeries`
                    (`FinancialYearId`, `SeriesType`, `Prefix`, `Suffix`, `NextNumber`, `PadWidth`, `CreatedAt`)
                VALUES ({financialYearId}, {type}, {defaultPrefix}, '', 1, 4, {now})
                ON DUPLICATE KEY UPDATE `Id` = `Id`;
                """);
        }
        else
        {
            throw new NotSupportedException(
                $"Document numbering is not implemented for database provider '{provider ?? "unknown"}'.");
        }

        // Read untracked only for its Id and format settings. The number itself comes from the
        // update below, not from this row's NextNumber.
        var series = db.NumberSeries.AsNoTracking().Single(
            s => s.FinancialYearId == financialYearId && s.SeriesType == seriesType);

        int value;
        if (db.Database.IsSqlite())
        {
            // RETURNING sees the advanced NextNumber, so subtracting 1 gives the reserved value: 7
            // becomes 8 and 7 is returned.
            value = db.Database.SqlQuery<int>(
                    $"UPDATE NumberSeries SET NextNumber = NextNumber + 1 WHERE Id = {series.Id} RETURNING NextNumber - 1 AS Value")
                .AsEnumerable().Single();
        }
        else
        {
            // Only the MySQL provider reaches here. LAST_INSERT_ID(expr) stores the new counter
            // for this connection, so the read below cannot pick up another connection's advance.
            if (db.Database.ExecuteSqlInterpolated($"""
                UPDATE `NumberSeries`
                SET `NextNumber` = LAST_INSERT_ID(`NextNumber` + 1)
                WHERE `Id` = {series.Id};
                """) != 1)
            {
                throw new InvalidOperationException("The document number series disappeared while reserving it.");
            }

            var previous = db.Database.SqlQuery<long>(
                    $"SELECT CAST(LAST_INSERT_ID() AS SIGNED) AS Value")
                .AsEnumerable().Single();
            // The stored value is the advanced counter, so 1 or less would mean a reserved number
            // below 1. Example: a counter of 7 is stored as 8, and 8 - 1 = 7 is reserved.
            if (previous is <= 1 or > int.MaxValue)
            {
                throw new InvalidOperationException("The document number series is outside its supported range.");
            }
            value = checked((int)previous - 1);
        }

        return series.Format(value);
    }
}
