/*
 * Writes a review-queue audit line when a late synced change lands inside a locked period, and
 * turns those lines back into acknowledgement codes. RecordIfLockedAsync reads the lock date, asks
 * CloudLockedPeriod which day the change touches, and adds an AuditLog whose Detail carries the
 * lock date as dd-MM-yyyy and a trailing operation token. The two lookup methods later find those
 * lines by Action, pull the operation id and lock date back out of the Detail text with the
 * regexes, and re-emit the date in yyyy-MM-dd code form. The Detail wording and the two patterns
 * must therefore change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Surfaces a late synced change that falls inside a locked period without ever
/// reopening or altering that period: one calm audit line for the review queue, and the
/// stable acknowledgement code the accountant carries past the locked-date stop.</summary>
public static class CloudLateLockedEntry
{
    /// <summary>The review-queue action. Reference is the firm document number; Detail is
    /// the accountant-facing line naming the day affected, the lock covering it, and the
    /// device and time.</summary>
    public const string AuditAction = "LateLockedEntry";
    /// <summary>
    /// A code is this prefix followed directly by the lock date in yyyy-MM-dd form, with no other
    /// separator.
    /// </summary>
    public const string AcknowledgementPrefix = "late_locked_entry.";

    /// <summary>
    /// The invariant culture keeps the digits and dashes fixed whatever the machine's culture, so
    /// TryReadAcknowledgement can always parse the result back.
    /// </summary>
    public static string AcknowledgementCode(DateOnly lockedThrough) =>
        AcknowledgementPrefix + lockedThrough.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static bool TryReadAcknowledgement(string? code, out DateOnly lockedThrough)
    {
        // It is reset first, so every false return leaves lockedThrough at default.
        lockedThrough = default;
        // Null input, a prefix differing even in case, or any text after the prefix that is not
        // exactly yyyy-MM-dd all give false.
        return code is not null && code.StartsWith(AcknowledgementPrefix, StringComparison.Ordinal)
               && DateOnly.TryParseExact(code[AcknowledgementPrefix.Length..], "yyyy-MM-dd",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out lockedThrough);
    }

    /// <summary>
    /// Matches the token OperationToken writes: "Operation ", the Guid's 32 lowercase hex digits in
    /// "N" form, then a period.
    /// </summary>
    private static readonly Regex OperationInDetail =
        new(@"Operation ([0-9a-f]{32})\.", RegexOptions.CultureInvariant);

    /// <summary>
    /// The lock date sits in the Detail text as dd-MM-yyyy, unlike the code's yyyy-MM-dd, so both
    /// readers parse it and reformat it.
    /// </summary>
    private static readonly Regex LockInDetail =
        new(@"books locked through (\d{2}-\d{2}-\d{4})", RegexOptions.CultureInvariant);

    /// <summary>The acknowledgement code linked to one origin operation's queue entry, or
    /// null when no entry names that operation or its lock date cannot be read.</summary>
    public static async Task<string?> AcknowledgementCodeAsync(BillingDbContext db,
        Guid operationId, CancellationToken ct)
    {
        // Including the trailing period in the token makes the database Contains test match the
        // whole token rather than a shorter prefix of another id.
        var token = OperationToken(operationId);
        var detail = await db.AuditLogs.AsNoTracking()
            .Where(x => x.Action == AuditAction && x.Detail != null && x.Detail.Contains(token))
            .Select(x => x.Detail)
            .FirstOrDefaultAsync(ct);
        // No entry, no lock phrase, or a date that fails dd-MM-yyyy parsing all end in null rather
        // than an exception.
        var match = detail is null ? null : LockInDetail.Match(detail);
        return match is { Success: true }
               && DateOnly.TryParseExact(match.Groups[1].Value, "dd-MM-yyyy",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var lockedThrough)
            ? AcknowledgementCode(lockedThrough)
            : null;
    }

    /// <summary>Every queue entry that belongs to one of the given operations, keyed by its
    /// origin operation id. Report builders load the queue once and look each bill up locally
    /// instead of issuing one query per bill.</summary>
    public static async Task<IReadOnlyDictionary<Guid, string>> AcknowledgementCodesAsync(
        BillingDbContext db, IReadOnlyCollection<Guid> operationIds,
        DateTime appliedFromUtc, DateTime appliedToUtc, CancellationToken ct)
    {
        var codes = new Dictionary<Guid, string>();
        // An empty id list returns an empty map without touching the database.
        if (operationIds.Count == 0) return codes;

        // One queued entry carries the origin operation and the day it affects, so both
        // terms are checked in one pass. The widened applied window keeps the scan off
        // old history.
        var from = appliedFromUtc.AddDays(-1);
        var to = appliedToUtc.AddDays(1);
        // Every matching Detail in the window is loaded into memory, because the regex parsing
        // below cannot run inside the query.
        var queued = await db.AuditLogs.AsNoTracking()
            .Where(x => x.Action == AuditAction && x.Detail != null
                        && x.At >= from && x.At <= to)
            .Select(x => x.Detail!)
            .ToListAsync(ct);
        // The set gives constant-time membership tests and collapses duplicate ids.
        var wanted = operationIds.ToHashSet();
        foreach (var detail in queued)
        {
            var operationMatch = OperationInDetail.Match(detail);
            var match = LockInDetail.Match(detail);
            // Lines missing either the operation token or the lock phrase are skipped.
            if (!operationMatch.Success || !match.Success) continue;
            // The window can hold entries for operations the caller did not ask about, so anything
            // outside the wanted set is dropped.
            if (!Guid.TryParseExact(operationMatch.Groups[1].Value, "N", out var operationId)
                || !wanted.Contains(operationId)) continue;
            // The indexer overwrites, so when two lines name the same operation the later one in
            // the loaded list wins.
            if (DateOnly.TryParseExact(match.Groups[1].Value, "dd-MM-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var lockedThrough))
                codes[operationId] = AcknowledgementCode(lockedThrough);
        }
        return codes;
    }

    private static string OperationToken(Guid operationId) => $"Operation {operationId:N}.";

    /// <summary>Queues the audit line when the entry falls inside a locked period and returns
    /// the lock date; returns null - no queued line - when the books are not locked or the
    /// entry is not dated inside the locked span. `lockedThrough` lets a bulk caller load the
    /// lock once and pass it through; left null, the period is read from the database.</summary>
    public static async Task<DateOnly?> RecordIfLockedAsync(BillingDbContext db,
        string commandType, string payloadJson, string aggregateId, Guid operationId,
        Guid originDeviceId, DateTimeOffset acceptedAtUtc, DateTime now, string? machine,
        CancellationToken ct, DateOnly? lockedThrough = null)
    {
        // A passed-in lock date skips the database read, and a null lock means the books are open,
        // so nothing is queued.
        var locked = lockedThrough ?? await CloudLockedPeriod.LockedThroughAsync(db, ct);
        if (locked is not { } lockDate) return null;
        var touch = CloudLockedPeriod.Read(commandType, payloadJson, DateOnly.FromDateTime(
            CloudFirmDay.Of(acceptedAtUtc)));
        // A null touch ends here with no audit line and a null result.
        if (touch is null) return null;

        // The original document's date takes priority over the posting date when it falls within
        // the lock. An edit to a document dated before the lock therefore flags even if the new
        // posting date is later. When both dates are after the lock, or both are absent, nothing
        // is queued.
        var original = await CloudLockedPeriod.OriginalDateAsync(db, touch, ct);
        var day = original is { } a && a <= lockDate ? a
            : touch.PostingDate is { } b && b <= lockDate ? b
            : (DateOnly?)null;
        if (day is null) return null;

        // The acceptance instant is converted with CloudFirmDay.ToIndia, which matches the IST
        // label in Detail.
        var accepted = CloudFirmDay.ToIndia(acceptedAtUtc);
        // The line is only added to the context, so it is written when the caller saves, and
        // queries made before that save cannot see it. The phrase "books locked through" with its
        // dd-MM-yyyy date and the final operation token are what LockInDetail and
        // OperationInDetail read back. The device is shown as the first eight hex digits of its
        // "N" form.
        db.AuditLogs.Add(new AuditLog
        {
            At = now,
            Action = AuditAction,
            Entity = EntityOf(commandType),
            Reference = await ReferenceAsync(db, touch, payloadJson, ct) ?? aggregateId,
            Detail = "Late-synced entry affects a locked period - review with your accountant. "
                     + (original is { } d && d <= lockDate ? "Changes a document dated" : "Dated")
                     + $" {day.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}; "
                     + $"books locked through {lockDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}; "
                     + $"from device {originDeviceId.ToString("N")[..8]}; "
                     + $"accepted by the cloud {accepted.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture)} IST. "
                     + OperationToken(operationId),
            Machine = machine,
            CreatedAt = now
        });
        // The lock date is returned, not the affected day, so callers can build the
        // acknowledgement code straight from it.
        return lockDate;
    }

    /// <summary>Names the affected document so the staff member can find it: the firm number
    /// as it sits in the payload, else its number in this firm's database, else null for the
    /// caller to fall back on the stable document id.</summary>
    private static async Task<string?> ReferenceAsync(BillingDbContext db,
        CloudLockedPeriodTouch touch, string payloadJson, CancellationToken ct)
    {
        // A payload that is not valid JSON is ignored, and the lookup falls through to the
        // database.
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            // Only top-level string properties are checked, with names matched case-insensitively
            // by lowercasing. The first matching name in document order wins, even if its value is
            // empty.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String) continue;
                var name = property.Name.ToLowerInvariant();
                if (name is "invoicenumber" or "notenumber" or "vouchernumber"
                    or "expensenumber" or "paymentnumber")
                    return property.Value.GetString();
            }
        }
        catch (JsonException)
        {
        }

        // Without both the original document kind and its sync id there is nothing to look up, so
        // the caller falls back on aggregateId.
        if (touch.Original is not { } kind || touch.OriginalSyncId is not { } id) return null;
        // Each kind queries its own table by CloudDocumentSyncId, and any kind not listed falls to
        // ExpensePayments. A row that is not found gives null.
        return kind switch
        {
            CloudLockedDocument.SalesInvoice => await db.SalesInvoices
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.PurchaseInvoice => await db.PurchaseInvoices
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.CreditNote => await db.CreditNotes
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.DebitNote => await db.DebitNotes
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.Receipt => await db.ReceiptVouchers
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.Payment => await db.PaymentVouchers
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.Journal => await db.JournalVouchers
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber)
                .FirstOrDefaultAsync(ct),
            CloudLockedDocument.Expense => await db.ExpenseEntries
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.ExpenseNumber)
                .FirstOrDefaultAsync(ct),
            _ => await db.ExpensePayments
                .Where(x => x.CloudDocumentSyncId == id).Select(x => x.PaymentNumber)
                .FirstOrDefaultAsync(ct)
        };
    }

    /// <summary>
    /// Only the segment before the first dot decides the entity. Under "expense", any type
    /// containing "payment" anywhere, such as "expense.payment-added", maps to ExpensePayment,
    /// while "expense.created" maps to Expense. Unknown prefixes give "Entry".
    /// </summary>
    private static string EntityOf(string commandType) =>
        commandType.Split('.')[0] switch
        {
            "sales-invoice" => "SalesInvoice",
            "purchase-invoice" => "PurchaseInvoice",
            "sales-return" => "CreditNote",
            "purchase-return" => "DebitNote",
            "receipt-voucher" => "ReceiptVoucher",
            "payment-voucher" => "PaymentVoucher",
            "journal-voucher" => "JournalVoucher",
            "expense" => commandType.Contains("payment", StringComparison.Ordinal)
                ? "ExpensePayment" : "Expense",
            _ => "Entry"
        };
}
