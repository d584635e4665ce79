/*
 * Collects the cloud sync problems shown to the user into one read-only snapshot, and never writes
 * to the database. LoadAsync caps the row limit, opens its own short-lived context, counts every
 * conflicting or rejected outbox command and fetches the newest of them. ResolveReferences then
 * swaps their aggregate ids for document numbers or names, using one query per aggregate type.
 * Kind, Reference and Advice turn each row into display text. Unresolved inbound failures are read
 * only when an active firm link exists and this device has a non-empty identity.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class CloudSyncProblemService
{
    /// <summary>
    /// Used when the caller passes no limit; LoadAsync clamps every limit to at most MaximumLimit.
    /// </summary>
    public const int DefaultLimit = 25;
    public const int MaximumLimit = 50;

    /// <summary>
    /// Each LoadAsync call creates its own context and disposes it on return, so no tracked state
    /// carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IDeviceIdentityProvider _identity;

    public CloudSyncProblemService(
        IDbContextFactory<BillingDbContext> factory, IDeviceIdentityProvider identity)
    {
        _factory = factory;
        _identity = identity;
    }

    /// <summary>
    /// The limit caps the outbound and inbound lists separately, so a call can return up to twice
    /// that many rows in all.
    /// </summary>
    public async Task<CloudSyncProblems> LoadAsync(
        int limit = DefaultLimit, CancellationToken cancellationToken = default)
    {
        // For example, 0 becomes 1 and 200 becomes 50, so Take always gets a positive bound.
        limit = Math.Clamp(limit, 1, MaximumLimit);
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // This query is only composed here; the count and the row fetch below each run it
        // separately against the database.
        var conditions = db.CloudSyncOutboxMessages.AsNoTracking()
            .Where(x =>
                x.Status == CloudSyncOutboxStatus.Conflict ||
                x.Status == CloudSyncOutboxStatus.Failed);
        // This counts all matching commands, not just the fetched ones, so the total can be larger
        // than the outbound list.
        var pending = await conditions.CountAsync(cancellationToken);
        // Newest attempt first, with creation time breaking ties, so the most recently failed
        // commands fill the limit.
        var outbound = await conditions
            .OrderByDescending(x => x.LastAttemptAtUtc)
            .ThenByDescending(x => x.CreatedAt)
            .Take(limit)
            .Select(x => new OutboundRow(
                x.OperationId, x.CommandType, x.AggregateType, x.AggregateId,
                x.Status, x.LastErrorCode, x.LastAttemptAtUtc))
            .ToListAsync(cancellationToken);
        // References are resolved only for the rows fetched here, not for every command in the
        // count.
        var references = await ResolveReferences(db, outbound, cancellationToken);
        var outboundProblems = outbound
            .Select(x =>
            {
                var code = CloudSyncErrorCodes.Sanitize(x.LastErrorCode);
                // Any status other than Conflict is shown as "Rejected"; the filter above admits
                // only these two statuses.
                return new CloudOutboundProblem(
                    x.OperationId,
                    Kind(x.CommandType),
                    Reference(x, references),
                    x.Status == CloudSyncOutboxStatus.Conflict ? "Conflict" : "Rejected",
                    code,
                    x.LastAttemptAtUtc,
                    Advice(x.Status));
            })
            .ToList();
        // Stays empty when there is no active link or no usable device id.
        var inbound = new List<CloudInboundProblem>();
        // SingleOrDefaultAsync returns Guid.Empty when no link is active, and throws
        // InvalidOperationException when more than one is.
        var link = await db.CloudFirmLinks.AsNoTracking()
            .Where(x => x.LinkState == CloudFirmLinkState.Linked)
            .Select(x => x.CloudFirmId)
            .SingleOrDefaultAsync(cancellationToken);
        // Because && short-circuits, the device identity is consulted only after an active link
        // has been found.
        if (link != Guid.Empty && TryDevice(out var deviceId))
        {
            // Unlike the outbound list, these are sorted oldest sequence first, and only
            // unresolved failures of this firm and this device are kept.
            var rows = await db.CloudInboundFailures.AsNoTracking()
                .Where(x =>
                    x.CloudFirmId == link && x.DeviceId == deviceId &&
                    x.ResolvedAtUtc == null)
                .OrderBy(x => x.Sequence)
                .Take(limit)
                .Select(x => new InboundRow(
                    x.Sequence, x.OperationId, x.Code, x.FailedAtUtc))
                .ToListAsync(cancellationToken);
            inbound = rows.Select(x =>
            {
                // The detail is chosen from the sanitized code, so the text is matched against the
                // same code the user sees.
                var code = CloudSyncErrorCodes.Sanitize(x.Code);
                return new CloudInboundProblem(
                    x.Sequence, x.OperationId, code, InboundDetail(code), x.FailedAtUtc);
            }).ToList();
        }
        return new CloudSyncProblems(pending, outboundProblems, inbound);
    }

    /// <summary>
    /// Returns false both for an empty device id and for the three listed exception types; any
    /// other exception propagates out of LoadAsync.
    /// </summary>
    private bool TryDevice(out Guid deviceId)
    {
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
            return deviceId != Guid.Empty;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or
                PlatformNotSupportedException)
        {
            deviceId = Guid.Empty;
            return false;
        }
    }

    /// <summary>
    /// Chooses the advice by status alone; every status except Conflict gets the refusal text.
    /// </summary>
    private static string Advice(CloudSyncOutboxStatus status) => status
        == CloudSyncOutboxStatus.Conflict
        ? "Cloud and this PC disagree. Do not recreate the document; give the operation ID to support."
        : "The cloud refused this command. Do not recreate it; give the operation ID to support.";

    /// <summary>
    /// Exact codes are matched first; otherwise any code containing "conflict" (ordinal, so
    /// case-sensitive) gets the disagreement text. For example "push.conflict" matches, but
    /// "PUSH.CONFLICT" falls through to the generic message.
    /// </summary>
    private static string InboundDetail(string code)
    {
        return code switch
        {
            "cursor_ahead" =>
                "This PC is further along the cloud's list of changes than the cloud itself. Nothing on this PC is lost.",
            "pull.sequence-gap" =>
                "The cloud change feed is not contiguous. No local data was skipped.",
            "pull.payload-hash-mismatch" =>
                "A cloud change failed its integrity check.",
            _ when code.Contains("conflict", StringComparison.Ordinal) =>
                "Cloud and local books disagree at this change. Automatic replication stopped.",
            _ => "This cloud change could not be applied yet. Local billing remains available.",
        };
    }

    /// <summary>
    /// Only these exact versioned names get a specific label, so a ".v2" form of any listed command
    /// shows as "Cloud command". Unlisted names starting with "master." or "cutover." get a group
    /// label; for example "master.party.upsert.v1" becomes "Master-data change".
    /// </summary>
    private static string Kind(string commandType) => commandType switch
    {
        "sales-invoice.create.v1" => "Sales invoice",
        "sales-invoice.cancel.v1" => "Sales cancellation",
        "sales-invoice.replace.v1" => "Sales correction",
        "purchase-invoice.create.v1" => "Purchase invoice",
        "purchase-invoice.cancel.v1" => "Purchase cancellation",
        "purchase-invoice.replace.v1" => "Purchase correction",
        "sales-return.create.v1" => "Sales return",
        "sales-return.cancel.v1" => "Sales-return cancellation",
        "purchase-return.create.v1" => "Purchase return",
        "purchase-return.cancel.v1" => "Purchase-return cancellation",
        "receipt-voucher.create.v1" => "Receipt",
        "receipt-voucher.cancel.v1" => "Receipt cancellation",
        "payment-voucher.create.v1" => "Payment",
        "payment-voucher.cancel.v1" => "Payment cancellation",
        "journal-voucher.create.v1" => "Journal",
        "journal-voucher.cancel.v1" => "Journal cancellation",
        "stock-adjustment.create.v1" => "Stock adjustment",
        "stock-count.create.v1" => "Stock count",
        "opening-stock.create.v1" => "Opening stock",
        "opening-balance.set.v1" => "Opening balance",
        "opening-document.create.v1" => "Opening bill",
        _ when commandType.StartsWith("master.", StringComparison.Ordinal) =>
            "Master-data change",
        _ when commandType.StartsWith("cutover.", StringComparison.Ordinal) =>
            "Opening cloud setup",
        _ => "Cloud command",
    };

    /// <summary>
    /// Falls through three forms: a resolved number or name, then a shortened GUID, then the raw
    /// id.
    /// </summary>
    private static string Reference(
        OutboundRow row,
        IReadOnlyDictionary<(string Aggregate, Guid Id), string> references)
    {
        // The lookup key uses the stored AggregateType string, compared ordinally by the default
        // tuple equality, so the casing must match the names in ResolveReferences.
        if (Guid.TryParse(row.AggregateId, out var id) &&
            references.TryGetValue((row.AggregateType, id), out var value)) return value;
        // A parsable GUID with no resolved match is shown by its last 8 characters; the "N" format
        // is 32 hex digits without dashes.
        if (Guid.TryParse(row.AggregateId, out id))
        {
            var hex = id.ToString("N");
            return "ID ..." + hex[^8..];
        }
        // For example, a 50-character non-GUID id is shown as its first 40 characters followed by
        // "...".
        return row.AggregateId.Length > 40
            ? row.AggregateId[..40] + "..."
            : row.AggregateId;
    }

    /// <summary>
    /// Runs one query per aggregate type that appears in the rows, and skips types with no parsable
    /// ids. Documents are matched on CloudDocumentSyncId and master data on SyncId.
    /// </summary>
    private static async Task<Dictionary<(string Aggregate, Guid Id), string>>
        ResolveReferences(
            BillingDbContext db,
            IReadOnlyList<OutboundRow> rows,
            CancellationToken cancellationToken)
    {
        var result = new Dictionary<(string Aggregate, Guid Id), string>();
        // Ids that fail to parse are dropped, as is Guid.Empty, and duplicates are removed, so
        // each query's Contains list holds distinct, non-empty GUIDs.
        List<Guid> ids(string aggregate) => rows
            .Where(x => x.AggregateType == aggregate)
            .Select(x => Guid.TryParse(x.AggregateId, out var value)
                ? value : Guid.Empty)
            .Where(x => x != Guid.Empty)
            .Distinct()
            .ToList();
        if (ids("SalesInvoice") is { Count: > 0 } sales)
        {
            // Documents without a cloud sync id are excluded, which lets the projection read
            // .Value safely.
            var values = await db.SalesInvoices.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    sales.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.InvoiceNumber))
                .ToListAsync(cancellationToken);
            Add("SalesInvoice", values);
        }
        if (ids("PurchaseInvoice") is { Count: > 0 } purchases)
        {
            var values = await db.PurchaseInvoices.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    purchases.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.InvoiceNumber))
                .ToListAsync(cancellationToken);
            Add("PurchaseInvoice", values);
        }
        if (ids("CreditNote") is { Count: > 0 } credits)
        {
            var values = await db.CreditNotes.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    credits.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.NoteNumber))
                .ToListAsync(cancellationToken);
            Add("CreditNote", values);
        }
        if (ids("DebitNote") is { Count: > 0 } debits)
        {
            var values = await db.DebitNotes.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    debits.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.NoteNumber))
                .ToListAsync(cancellationToken);
            Add("DebitNote", values);
        }
        if (ids("ReceiptVoucher") is { Count: > 0 } receipts)
        {
            var values = await db.ReceiptVouchers.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    receipts.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.VoucherNumber))
                .ToListAsync(cancellationToken);
            Add("ReceiptVoucher", values);
        }
        if (ids("PaymentVoucher") is { Count: > 0 } payments)
        {
            var values = await db.PaymentVouchers.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    payments.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.VoucherNumber))
                .ToListAsync(cancellationToken);
            Add("PaymentVoucher", values);
        }
        if (ids("JournalVoucher") is { Count: > 0 } journals)
        {
            var values = await db.JournalVouchers.AsNoTracking()
                .Where(x => x.CloudDocumentSyncId != null &&
                    journals.Contains(x.CloudDocumentSyncId.Value))
                .Select(x => new ReferenceRow(
                    x.CloudDocumentSyncId!.Value, x.VoucherNumber))
                .ToListAsync(cancellationToken);
            Add("JournalVoucher", values);
        }
        if (ids("Item") is { Count: > 0 } items)
        {
            // Items are labelled as code and name joined by " - ", for example "A100 - Widget".
            var values = await db.Items.AsNoTracking()
                .Where(x => items.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.ItemCode + " - " + x.ItemName))
                .ToListAsync(cancellationToken);
            Add("Item", values);
        }
        if (ids("ItemBatch") is { Count: > 0 } batches)
        {
            var values = await db.ItemBatches.AsNoTracking()
                .Where(x => batches.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.BatchNumber))
                .ToListAsync(cancellationToken);
            Add("ItemBatch", values);
        }
        if (ids("Party") is { Count: > 0 } parties)
        {
            var values = await db.Parties.AsNoTracking()
                .Where(x => parties.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.Name))
                .ToListAsync(cancellationToken);
            Add("Party", values);
        }
        if (ids("Ledger") is { Count: > 0 } ledgers)
        {
            var values = await db.Ledgers.AsNoTracking()
                .Where(x => ledgers.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.Name))
                .ToListAsync(cancellationToken);
            Add("Ledger", values);
        }
        if (ids("UnitOfMeasure") is { Count: > 0 } units)
        {
            var values = await db.Units.AsNoTracking()
                .Where(x => units.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.Symbol))
                .ToListAsync(cancellationToken);
            Add("UnitOfMeasure", values);
        }
        if (ids("FinancialYear") is { Count: > 0 } years)
        {
            var values = await db.FinancialYears.AsNoTracking()
                .Where(x => years.Contains(x.SyncId))
                .Select(x => new ReferenceRow(x.SyncId, x.Label))
                .ToListAsync(cancellationToken);
            Add("FinancialYear", values);
        }
        return result;

        // Writing through the indexer means a repeated id overwrites the earlier value instead of
        // throwing.
        void Add(string aggregate, IEnumerable<ReferenceRow> values)
        {
            foreach (var value in values)
                result[(aggregate, value.Id)] = value.Value;
        }
    }

    /// <summary>
    /// A projection that carries only the columns the display needs out of each outbox row.
    /// </summary>
    private sealed record OutboundRow(
        Guid OperationId, string CommandType, string AggregateType, string AggregateId,
        CloudSyncOutboxStatus Status, string? LastErrorCode, DateTime? LastAttemptAtUtc);

    /// <summary>
    /// A projection of each unresolved inbound failure; Sequence orders the list.
    /// </summary>
    private sealed record InboundRow(
        long Sequence, Guid OperationId, string Code, DateTime FailedAtUtc);

    /// <summary>
    /// Pairs a sync id with the text shown in its place.
    /// </summary>
    private sealed record ReferenceRow(Guid Id, string Value);
}
