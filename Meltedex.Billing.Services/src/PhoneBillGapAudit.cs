/*
 * Reports, for each offline sales-invoice series that belongs to a phone device the caller names,
 * the numbers below the highest held count that are neither held as invoices nor recorded as
 * exceptions. Find loads the series rows and keeps only the given device ids. For each distinct
 * device, year, prefix and suffix, it queries the held invoice numbers and the recorded exception
 * numbers separately. TryCount turns each held number back into its integer count, and each gap
 * between 1 and the top count is rebuilt as a string in the series' own format. Every query is
 * no-tracking and nothing is written.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Finds the phone-billed invoices Cloud never received — read-only, no repair logic.
/// </summary>
/// <remarks>
/// <para>
/// Cloud reconciles its invoice counter by walking the series from 1 and stopping
/// at the first number it wanted to issue but found no valid bill for — it will
/// never look above that gap. The phone can already have moved past that point.
/// </para>
/// <para>
/// This audit names, for every phone series Cloud has received bills from,
/// the numbers in that series below the highest one received that Cloud
/// neither holds nor has already recorded.
/// </para>
/// <para>
/// What it cannot name is a number above the highest one received: no bill,
/// no record, and Cloud has no way to know it exists. A lost number below
/// that point is reported as what it is — a gap in the series.
/// </para>
/// </remarks>
public static class PhoneBillGapAudit
{
    /// <summary>
    /// Received is the number of distinct parsed counts, not of invoice rows. HighestReceived is
    /// the largest of them, and Missing is in ascending order.
    /// </summary>
    public sealed record SeriesGaps(
        Guid DeviceId,
        string DeviceCode,
        string FinancialYear,
        string Prefix,
        int Received,
        int HighestReceived,
        IReadOnlyList<string> Missing);

    /// <param name="phoneDeviceIds">
    /// The devices that actually issue offline bills. A tablet or POS shares
    /// the registration row but not the series, and would otherwise show as
    /// "missing" — its series is empty on purpose, not broken.
    /// </param>
    public static IReadOnlyList<SeriesGaps> Find(
        BillingDbContext db,
        IReadOnlySet<Guid> phoneDeviceIds)
    {
        // The device filter runs after the first ToList, so every sales-invoice series row is
        // loaded and the set lookup happens in memory, not in SQL.
        var allSeries = db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.SeriesType == VoucherType.SalesInvoice)
            .Select(x => new
            {
                x.AssignmentId,
                x.FinancialYearId,
                FinancialYear = x.FinancialYear.Label,
                x.Prefix,
                x.Suffix,
                x.PadWidth,
                DeviceId = x.CloudDeviceRegistration.DeviceId,
                DeviceCode = x.CloudDeviceRegistration.DeviceCode,
            })
            .ToList();
        var series = allSeries
            .Where(x => phoneDeviceIds.Contains(x.DeviceId))
            .ToList();

        var report = new List<SeriesGaps>();

        // One report per (device, year, series-shape). A device is expected to
        // have exactly one series per year in practice, but this does not
        // assume it.
        foreach (var group in series.GroupBy(x => (x.DeviceId, x.FinancialYearId, x.Prefix, x.Suffix)))
        {
            // Rows in a group share device, year, prefix and suffix, so PadWidth and the labels
            // come from whichever row comes first.
            var first = group.First();

            // This matches on year and prefix only. TryCount later drops numbers whose suffix or
            // middle part does not fit this series.
            var received = db.SalesInvoices.AsNoTracking()
                .Where(x => x.FinancialYearId == first.FinancialYearId
                            && x.InvoiceNumber.StartsWith(first.Prefix))
                .Select(x => x.InvoiceNumber)
                .ToList();

            // Series in the same year whose prefix extends this one; a number written in one of
            // their own formats is theirs, not ours.
            var longer = allSeries
                .Where(x => x.FinancialYearId == first.FinancialYearId
                            && x.Prefix.Length > first.Prefix.Length
                            && x.Prefix.StartsWith(first.Prefix, StringComparison.Ordinal))
                .ToList();

            // The comparison is ordinal, so a rebuilt number must match a recorded string exactly,
            // including its zero padding.
            var recorded = db.MobileDocumentNumberExceptions.AsNoTracking()
                .Where(x => x.DeviceId == first.DeviceId
                            && x.DocumentType == VoucherType.SalesInvoice
                            && x.FinancialYearId == first.FinancialYearId)
                .Select(x => x.DocumentNumber)
                .ToList()
                .ToHashSet(StringComparer.Ordinal);

            // The received numbers in this series — their counts, and their top.
            var counts = new SortedSet<int>();
            foreach (var number in received)
            {
                // The counts are a set, so a number held twice is counted once.
                if (TryCount(number, first.Prefix, first.Suffix, out var count)
                    && !longer.Any(x => TryCount(number, x.Prefix, x.Suffix, out var other)
                                        && number == x.Prefix + other.ToString().PadLeft(x.PadWidth, '0') + x.Suffix))
                {
                    counts.Add(count);
                }
            }

            // A series with no parseable held number produces no report row at all.
            if (counts.Count == 0)
            {
                continue;
            }

            // Every integer from 1 to the highest received that Cloud does not
            // hold and has not already recorded. This is deliberately the whole
            // range, not just counts beyond Cloud's first gap — a stranded
            // middle number is as much a real bill as a trailing one, and the
            // fix is the same either way. That still cannot name a number
            // above the highest received: no bill, no record, and Cloud has
            // no way to say it was missing.
            var missing = new List<string>();
            // The comparison is strict because the top count is held by definition. For example,
            // counts {1, 2, 5} yield candidates 3 and 4.
            for (var count = 1; count < counts.Max; count++)
            {
                if (counts.Contains(count))
                {
                    continue;
                }

                // For example, prefix "P", PadWidth 4, suffix "" and count 3 give "P0003". PadLeft
                // never shortens, so 12345 stays five digits.
                var number = first.Prefix + count.ToString().PadLeft(first.PadWidth, '0') + first.Suffix;
                if (!recorded.Contains(number))
                {
                    missing.Add(number);
                }
            }

            report.Add(new SeriesGaps(
                first.DeviceId,
                first.DeviceCode,
                first.FinancialYear,
                first.Prefix,
                counts.Count,
                counts.Max,
                missing));
        }

        // Groups appear in the order their first row was loaded.
        return report;
    }

    /// <summary>Prefix + zero-padded count + suffix → count, when it is one.</summary>
    private static bool TryCount(string number, string prefix, string suffix, out int count)
    {
        count = 0;
        // The length check keeps the middle non-empty, even when the prefix and suffix would
        // overlap.
        if (!number.StartsWith(prefix, StringComparison.Ordinal)
            || !number.EndsWith(suffix, StringComparison.Ordinal)
            || number.Length <= prefix.Length + suffix.Length)
        {
            return false;
        }

        var middle = number.Substring(prefix.Length, number.Length - prefix.Length - suffix.Length);
        // IsAsciiDigit rejects signs, spaces and other characters before parsing. Overflow makes
        // TryParse return false, and an all-zero middle is rejected by count > 0. For example,
        // "P0042" with prefix "P" gives 42.
        return middle.All(char.IsAsciiDigit) && int.TryParse(middle, out count) && count > 0;
    }
}
