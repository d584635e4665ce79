/*
 * Reduces staged cutover rows to one uppercase hex digest. Each row is rendered as a
 * pipe-separated canonical line, each line is hashed with SHA-256, and a shared Builder adds the
 * 32-byte digests modulo 2^256 before a final hash over that sum and the row count. Compute feeds
 * the Builder from in-memory lists. ComputeAsync feeds it from database queries paged by Id
 * through ForEachPageAsync. Both paths use the same D, Date and DocumentLine formatting, and
 * because the sum is commutative, only which lines are appended matters, not their order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// An ORDER- and PAGINATION-INDEPENDENT aggregate digest over the entire staged cutover state.
///
/// Paging is a PERFORMANCE mechanism only and must NEVER change the hash. The hash therefore
/// summarises the staged state with an ORDER-INDEPENDENT sum: each row's canonical line is hashed
/// with SHA-256, and the 32-byte digests are added together modulo 2^256. Addition is commutative
/// and associative, so any row order and any page size produce the same value. The row count is
/// folded into the final digest.
///
/// The canonical line for each row type covers the values the cutover reconciles: item quantity
/// and value, batch quantity, expiry, MRP and cost basis, the ledger debit/credit pair, the party
/// receivable/payable summary, and every document's identity, totals, settlement, GST and account
/// snapshots and lines.
/// </summary>
public static class CutoverAggregateHash
{
    /// <summary>Page size for the hash pass — a PERFORMANCE knob, deliberately unrelated to the hash.</summary>
    private const int ReadPage = 500;

    /// <summary>
    /// Writes up to 28 fractional digits with no trailing zeros and no grouping, so scale does not
    /// show: 1.50m and 1.5000m both become "1.5", and 2.00m becomes "2". Invariant culture keeps
    /// '.' as the decimal point on any server locale.
    /// </summary>
    private static string D(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the calendar day is kept, so two values that differ only in time of day give the same
    /// text; a missing date becomes "-".
    /// </summary>
    private static string Date(DateTime? value) =>
        value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Uses the same "yyyy-MM-dd" and "-" output as the DateTime overload, so either date type
    /// yields identical text.
    /// </summary>
    private static string Date(DateOnly? value) =>
        value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Both paths call this, so a document line has one format. GUIDs use "N" (32 hex digits, no
    /// hyphens), a missing batch renders as "-", and the four tax values follow in the order CGST,
    /// SGST, IGST, cess.
    /// </summary>
    private static string DocumentLine(Guid documentSyncId, int lineNumber, Guid itemSyncId, Guid? batchSyncId,
        decimal quantity, decimal rate, decimal taxable, decimal cgst, decimal sgst, decimal igst, decimal cess,
        decimal lineTotal) =>
        $"dl|{documentSyncId:N}|{lineNumber}|{itemSyncId:N}|{batchSyncId?.ToString("N") ?? "-"}|{D(quantity)}|{D(rate)}|{D(taxable)}|{D(cgst)}|{D(sgst)}|{D(igst)}|{D(cess)}|{D(lineTotal)}\n";

    /// <summary>Computes the aggregate digest over in-memory cutover rows.</summary>
    public static string Compute(
        IReadOnlyList<CutoverStockRow> stock,
        IReadOnlyList<CutoverBatchRow> batches,
        IReadOnlyList<CutoverLedgerRow> ledgers,
        IReadOnlyList<CutoverPartyRow> parties,
        IReadOnlyList<CutoverDocumentRow> documents)
    {
        // One Builder takes every row type, and its order-independent sum means this loop order
        // need not match the query order in ComputeAsync.
        using var builder = new Builder();
        foreach (var row in stock)
            builder.AppendStock(row);
        foreach (var row in batches)
            builder.AppendBatch(row);
        foreach (var row in ledgers)
            builder.AppendLedger(row);
        foreach (var row in parties)
            builder.AppendParty(row);
        // Besides its header line, each document appends its GST, account and line entries, so one
        // document adds several digests and several counted rows.
        foreach (var row in documents)
            builder.AppendDocument(row);
        return builder.Finish();
    }

    /// <summary>
    /// Computes the same digest over the staged rows of one snapshot, read from the database in
    /// pages keyed by row id. The page size does not affect the result.
    /// </summary>
    public static async Task<string> ComputeAsync(BillingDbContext db, Guid snapshotId, CancellationToken cancellationToken)
    {
        using var builder = new Builder();

        // Each pass reads one table in ascending Id order for this snapshot and projects only the
        // columns its canonical line needs; AsNoTracking keeps the rows out of the change tracker.
        await ForEachPageAsync(
            cursor => db.CloudCutoverStockRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.ItemSyncId, x.Quantity, x.Value }),
            row => row.Id,
            row => builder.Append($"s|{row.ItemSyncId:N}|{D(row.Quantity)}|{D(row.Value)}\n"),
            cancellationToken);

        await ForEachPageAsync(
            cursor => db.CloudCutoverBatchRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.BatchSyncId, x.ItemSyncId, x.Quantity, x.ExpiryDate, x.Mrp, x.CostBasis }),
            row => row.Id,
            row => builder.Append($"b|{row.BatchSyncId:N}|{row.ItemSyncId:N}|{D(row.Quantity)}|{Date(row.ExpiryDate)}|{D(row.Mrp)}|{D(row.CostBasis)}\n"),
            cancellationToken);

        // The key comes from the stored LedgerKey column, not from the LedgerKey method below.
        await ForEachPageAsync(
            cursor => db.CloudCutoverLedgerRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.LedgerKey, x.Debit, x.Credit }),
            row => row.Id,
            row => builder.Append($"l|{row.LedgerKey}|{D(row.Debit)}|{D(row.Credit)}\n"),
            cancellationToken);

        await ForEachPageAsync(
            cursor => db.CloudCutoverPartyRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.PartySyncId, x.Receivable, x.Payable }),
            row => row.Id,
            row => builder.Append($"p|{row.PartySyncId:N}|{D(row.Receivable)}|{D(row.Payable)}\n"),
            cancellationToken);

        await ForEachPageAsync(
            cursor => db.CloudCutoverDocumentRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new
                {
                    x.Id,
                    x.DocumentSyncId,
                    x.VoucherType,
                    x.DocumentNumber,
                    x.DocumentDate,
                    x.PartySyncId,
                    x.GrandTotal,
                    x.SettledAmount,
                    x.Outstanding,
                    x.ReturnEligible
                }),
            row => row.Id,
            row => builder.Append($"d|{row.DocumentSyncId:N}|{(int)row.VoucherType}|{row.DocumentNumber}|{Date(row.DocumentDate)}|{row.PartySyncId:N}|{D(row.GrandTotal)}|{D(row.SettledAmount)}|{D(row.Outstanding)}|{row.ReturnEligible}\n"),
            cancellationToken);

        // Document rows are read in three separate passes: header, GST snapshot, then account
        // snapshot. A document's "dg" line therefore need not follow its "d" line, which the sum
        // makes harmless.
        await ForEachPageAsync(
            cursor => db.CloudCutoverDocumentRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.DocumentSyncId, x.GstSchemeSnapshot, x.FirmGstinSnapshot }),
            row => row.Id,
            row => builder.AppendDocumentGst(row.DocumentSyncId, (int?)row.GstSchemeSnapshot, row.FirmGstinSnapshot),
            cancellationToken);

        await ForEachPageAsync(
            cursor => db.CloudCutoverDocumentRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new { x.Id, x.DocumentSyncId, x.PaymentAccountJson }),
            row => row.Id,
            row => builder.AppendDocumentAccount(row.DocumentSyncId, row.PaymentAccountJson),
            cancellationToken);

        // The line number comes from the stored LineNumber column.
        await ForEachPageAsync(
            cursor => db.CloudCutoverDocumentLineRows.AsNoTracking()
                .Where(x => x.SnapshotId == snapshotId && x.Id > cursor)
                .OrderBy(x => x.Id)
                .Select(x => new
                {
                    x.Id,
                    x.DocumentSyncId,
                    x.LineNumber,
                    x.ItemSyncId,
                    x.BatchSyncId,
                    x.Quantity,
                    x.Rate,
                    x.Taxable,
                    x.CgstRate,
                    x.SgstRate,
                    x.IgstRate,
                    x.CessRate,
                    x.LineTotal
                }),
            row => row.Id,
            row => builder.Append(DocumentLine(row.DocumentSyncId, row.LineNumber, row.ItemSyncId, row.BatchSyncId,
                row.Quantity, row.Rate, row.Taxable, row.CgstRate, row.SgstRate, row.IgstRate, row.CessRate, row.LineTotal)),
            cancellationToken);

        return builder.Finish();
    }

    /// <summary>
    /// Keyset paging: each query takes rows with Id above the cursor, ordered by Id and capped at
    /// ReadPage, and the cursor then moves to the last row's Id. With 1,200 rows the pages hold
    /// 500, 500 and 200, and the short page ends the loop. With exactly 1,000 rows a third query
    /// returns empty and returns early. pageFrom must order by the same key keyOf returns, or rows
    /// are skipped or repeated.
    /// </summary>
    private static async Task ForEachPageAsync<T>(
        Func<int, IQueryable<T>> pageFrom,
        Func<T, int> keyOf,
        Action<T> onRow,
        CancellationToken cancellationToken)
    {
        // Starting at 0 means the first page holds only rows whose Id is greater than 0.
        var cursor = 0;
        List<T> page;
        do
        {
            page = await pageFrom(cursor).Take(ReadPage).ToListAsync(cancellationToken);
            if (page.Count == 0)
                return;

            foreach (var row in page)
                onRow(row);

            // The last row carries the largest Id on the page, because the query is ordered by Id.
            cursor = keyOf(page[page.Count - 1]);
        } while (page.Count >= ReadPage);
    }

    /// <summary>Stable ledger identity: the party sync id, the system ledger name, or the user group/name pair.</summary>
    public static string LedgerKey(CutoverLedgerRow row)
    {
        // A party id takes precedence. A null, empty or whitespace system name falls through to
        // "user:Group/Name", and only a non-blank system name gives "system:Name".
        if (row.PartySyncId is Guid party)
            return $"party:{party:N}";
        if (string.IsNullOrWhiteSpace(row.SystemLedgerName))
            return "user:" + row.UserLedgerGroupName + "/" + row.UserLedgerName;
        return "system:" + row.SystemLedgerName;
    }

    /// <summary>Accumulates per-row SHA-256 digests as a sum modulo 2^256.</summary>
    public sealed class Builder : IDisposable
    {
        /// <summary>
        /// A 256-bit big-endian accumulator that starts at zero; byte 0 is the most significant.
        /// </summary>
        private readonly byte[] _sum = new byte[32];
        /// <summary>
        /// Counts every appended line, including the GST, account and document-line entries, not
        /// only top-level rows.
        /// </summary>
        private long _rows;

        public void Append(string line)
        {
            // The digest lives on the stack, so each row adds no heap allocation beyond its UTF-8
            // bytes.
            Span<byte> digest = stackalloc byte[32];
            SHA256.HashData(Encoding.UTF8.GetBytes(line), digest);
            Add(_sum, digest);
            _rows++;
        }

        /// <summary>
        /// Adds from the last byte toward the first and drops the carry out of byte 0, which makes
        /// the sum modulo 2^256. For example, 0xFF plus 0x01 in the last byte leaves 0x00 there and
        /// carries 1 into the byte before it.
        /// </summary>
        private static void Add(byte[] accumulator, ReadOnlySpan<byte> digest)
        {
            var carry = 0;
            for (var i = accumulator.Length - 1; i >= 0; i--)
            {
                var total = accumulator[i] + digest[i] + carry;
                accumulator[i] = (byte)total;
                // The carry is only ever 0 or 1, because the largest total is 255 + 255 + 1 = 511.
                carry = total >> 8;
            }
        }

        public void AppendStock(CutoverStockRow row)
        {
            Append($"s|{row.ItemSyncId:N}|{D(row.Quantity.Value)}|{D(row.Value.Value)}\n");
        }

        public void AppendBatch(CutoverBatchRow row)
        {
            Append($"b|{row.BatchSyncId:N}|{row.ItemSyncId:N}|{D(row.Quantity.Value)}|{Date(row.ExpiryDate)}|{D(row.Mrp.Value)}|{D(row.CostBasis.Value)}\n");
        }

        public void AppendLedger(CutoverLedgerRow row)
        {
            Append($"l|{LedgerKey(row)}|{D(row.Debit.Value)}|{D(row.Credit.Value)}\n");
        }

        public void AppendParty(CutoverPartyRow row)
        {
            Append($"p|{row.PartySyncId:N}|{D(row.Receivable.Value)}|{D(row.Payable.Value)}\n");
        }

        public void AppendDocument(CutoverDocumentRow row)
        {
            Append($"d|{row.DocumentSyncId:N}|{row.VoucherType}|{row.DocumentNumber}|{Date(row.DocumentDate)}|{row.PartySyncId:N}|{D(row.GrandTotal.Value)}|{D(row.SettledAmount.Value)}|{D(row.Outstanding.Value)}|{row.ReturnEligible}\n");
            AppendDocumentGst(row.DocumentSyncId, row.GstSchemeSnapshot, row.FirmGstinSnapshot);
            AppendDocumentAccount(row.DocumentSyncId, row.PaymentAccountJson);

            // In this path a line's number is its 1-based position in Lines, not a stored value.
            var lineNumber = 0;
            foreach (var line in row.Lines)
            {
                Append(DocumentLine(row.DocumentSyncId, ++lineNumber, line.ItemSyncId, line.BatchSyncId,
                    line.Quantity.Value, line.Rate.Value, line.Taxable.Value, line.CgstRate.Value, line.SgstRate.Value,
                    line.IgstRate.Value, line.CessRate.Value, line.LineTotal.Value));
            }
        }

        public void AppendDocumentAccount(Guid document, string account)
        {
            // A null account appends nothing and leaves the row count unchanged, while an empty
            // string still adds a line.
            if (account != null)
                Append("da|" + JsonSerializer.Serialize(new { document, account }) + "\n");
        }

        public void AppendDocumentGst(Guid document, int? scheme, string gstin)
        {
            // The line is added when either value is present; a missing one serializes as JSON
            // null.
            if (scheme.HasValue || gstin != null)
                Append("dg|" + JsonSerializer.Serialize(new { document, scheme, gstin }) + "\n");
        }

        public string Finish()
        {
            // The 40-byte buffer holds the 32-byte sum followed by the 8-byte row count.
            var buffer = new byte[_sum.Length + 8];
            _sum.CopyTo(buffer, 0);
            // The count is written in the platform's byte order. States whose digest sums coincide
            // but whose row counts differ therefore still hash differently.
            BitConverter.TryWriteBytes(buffer.AsSpan(_sum.Length), _rows);
            // The result is 64 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(buffer));
        }

        public void Dispose()
        {
        }
    }
}
