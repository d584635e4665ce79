/*
 * Turns a sync command's type and JSON payload into a CloudLockedPeriodTouch holding the posting
 * date it would stamp, which original document it changes, and the wording to show if that date is
 * locked. Read is pure and needs no database. The two async methods then query BillingDbContext:
 * OriginalDateAsync looks up the stamped date of the original named by the touch, and
 * LockedThroughAsync reads the company lock date. Comparing these dates is left to the caller, who
 * should call Read first because the other two take its result or depend on it.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using System.Text.Json;
namespace Meltedex.Billing.Services;

public static class CloudLockedPeriod
{
    /// <summary>Which business date this sync command is about to stamp, if it is one of the
    /// accounting-write kinds. <b>Null means "not the kind of change this guards"</b>: the
    /// payload is not a JSON object, or the kind isn't one the books can be locked against.
    /// <paramref name="undatedDay"/> stands in for an expense or expense-payment cancel that
    /// names no date of its own.</summary>
    public static CloudLockedPeriodTouch? Read(string commandType, string payloadJson, DateOnly undatedDay)
    {
        JsonDocument? document;
        // Malformed JSON is caught and reported as null, the same as "not guarded", rather than
        // thrown.
        try { document = JsonDocument.Parse(payloadJson); }
        catch (JsonException) { return null; }

        // Every JsonElement, root included, is only valid while the document is undisposed. The
        // returned touch holds only DateOnly, Guid and string values, so nothing in it outlives
        // the document.
        using (document)
        {
            var root = document.RootElement;
            // Arrays and scalars stop here, before the command type is even looked at.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The text keeps a literal {date} token; Read never fills it in.
            const string Remedy = "Ask your accountant to record a correcting entry dated on or after {date}.";
            // Create kinds name no original, so OriginalDateAsync returns null for them. Any date
            // field that is missing, not a string or not exactly yyyy-MM-dd gives a null posting
            // date, for example "2024-03-05T00:00". Only the two expense cancels fall back to
            // undatedDay.
            return commandType switch
            {
                "sales-invoice.create.v1" => New("invoiceDate"),
                "purchase-invoice.create.v1" => New("invoiceDate"),
                // A note create carries `noteDate`, not the `invoiceDate` shared by invoice creates.
                "sales-return.create.v1" => New("noteDate"),
                "purchase-return.create.v1" => New("noteDate"),
                "receipt-voucher.create.v1" => New("voucherDate"),
                "payment-voucher.create.v1" => New("voucherDate"),
                "journal-voucher.create.v1" => New("voucherDate"),
                "expense.create.v1" => New("expenseDate"),
                "expense.payment.v1" => New("paymentDate"),

                // A cancel's own date is its cancelledOn.
                "sales-invoice.cancel.v1" => Change(CloudLockedDocument.SalesInvoice, "invoiceSyncId", Date(root, "cancelledOn"), "bill", "Record a sales return dated on or after {date} instead."),
                // A replacement's own invoice date is read from its nested replacement object.
                "sales-invoice.replace.v1" or "sales-invoice.replace.v2" =>
                Change(CloudLockedDocument.SalesInvoice, "originalInvoiceSyncId", Date(Child(root, "replacement"), "invoiceDate"), "bill", "Record a sales return dated on or after {date} instead."),
                "purchase-invoice.cancel.v1" => Change(CloudLockedDocument.PurchaseInvoice, "invoiceSyncId", Date(root, "cancelledOn"), "purchase", "Record a purchase return dated on or after {date} instead."),
                "purchase-invoice.replace.v1" =>
                Change(CloudLockedDocument.PurchaseInvoice, "originalInvoiceSyncId", Date(Child(root, "replacement"), "invoiceDate"), "purchase", "Record a purchase return dated on or after {date} instead."),
                "sales-return.cancel.v1" => Change(CloudLockedDocument.CreditNote, "noteSyncId", Date(root, "cancelledOn"), "sales return", Remedy),
                "purchase-return.cancel.v1" => Change(CloudLockedDocument.DebitNote, "noteSyncId", Date(root, "cancelledOn"), "purchase return", Remedy),
                "receipt-voucher.cancel.v1" => Change(CloudLockedDocument.Receipt, "voucherSyncId", Date(root, "cancelledOn"), "receipt", Remedy),
                "payment-voucher.cancel.v1" => Change(CloudLockedDocument.Payment, "voucherSyncId", Date(root, "cancelledOn"), "payment", Remedy),
                "journal-voucher.cancel.v1" => Change(CloudLockedDocument.Journal, "voucherSyncId", Date(root, "cancelledOn"), "journal", Remedy),
                "expense.cancel.v1" => Change(CloudLockedDocument.Expense, "expenseSyncId", Date(root, "cancelledOn") ?? undatedDay, "expense", Remedy),

                // An expense payment cancel without its own cancelledOn falls back to the undated day.
                "expense.payment-cancel.v1" => Change(CloudLockedDocument.ExpensePayment, "paymentSyncId", Date(root, "cancelledOn") ?? undatedDay, "expense payment", Remedy),

                _ => null,
            };

            // Builds a touch with no original, the noun "entry" and the shared Remedy; it captures
            // root, so it is only usable inside the using block.
            CloudLockedPeriodTouch New(string field) => new(Date(root, field), null, null, "entry", Remedy);
            // If the id field is absent or is not a Guid string, OriginalSyncId is null and
            // OriginalDateAsync will not query.
            CloudLockedPeriodTouch Change(CloudLockedDocument kind, string idField, DateOnly? posting, string noun, string remedy) =>
                new(posting, kind, Id(root, idField), noun, remedy);
        }
    }

    /// <summary>The posting date the original to be changed was stamped on, read server-side
    /// rather than taken from the payload's own dates. Null when the touch names no original or
    /// the original can't be found.</summary>
    public static async Task<DateOnly?> OriginalDateAsync(BillingDbContext db, CloudLockedPeriodTouch touch, CancellationToken ct)
    {
        // Both the document kind and its sync id must be present; a touch missing either skips the
        // database.
        if (touch.Original is not { } kind || touch.OriginalSyncId is not { } id) return null;
        // The last arm catches ExpensePayment and any other enum value, so an unlisted kind is
        // looked up among expense payments.
        DateTime? stamped = kind switch
        {
            CloudLockedDocument.SalesInvoice => await db.SalesInvoices.Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.PurchaseInvoice => await db.PurchaseInvoices.Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.CreditNote => await db.CreditNotes.Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.DebitNote => await db.DebitNotes.Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.Receipt => await db.ReceiptVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.Payment => await db.PaymentVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.Journal => await db.JournalVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherDate).FirstOrDefaultAsync(ct),
            CloudLockedDocument.Expense => await db.ExpenseEntries.Where(x => x.CloudDocumentSyncId == id).Select(x => x.ExpenseDate).FirstOrDefaultAsync(ct),
            _ => await db.ExpensePayments.Where(x => x.CloudDocumentSyncId == id).Select(x => x.PaymentDate).FirstOrDefaultAsync(ct),
        };
        // Only the calendar day is kept: a stamped 2024-03-31 18:00 becomes 2024-03-31.
        return stamped is null ? null : DateOnly.FromDateTime(stamped.Value);
    }

    /// <summary>The company's current locked-through date, null when the books are open. Read as
    /// no-tracking.</summary>
    public static async Task<DateOnly?> LockedThroughAsync(BillingDbContext db, CancellationToken ct)
    {
        // There is no filter or ordering, so this takes the lock date of whichever company row the
        // query returns first. With no company rows it returns null, which means open books.
        var value = await db.Companies.AsNoTracking().Select(x => x.BooksLockedUpto).FirstOrDefaultAsync(ct);
        return value is null ? null : DateOnly.FromDateTime(value.Value);
    }

    /// <summary>
    /// Returns a default element (ValueKind Undefined) when the child is missing or not an object.
    /// Property then yields null for it, so a replace without a replacement object gets a null
    /// posting date.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Object } child ? child : default;

    /// <summary>
    /// Guid.TryParse accepts its usual formats, with or without hyphens or braces. A number or any
    /// other non-string value gives null.
    /// </summary>
    private static Guid? Id(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value
        && Guid.TryParse(value.GetString(), out var id) ? id : null;

    /// <summary>Strict <c>yyyy-MM-dd</c>, content validated; null when the field is missing or
    /// unreadable.</summary>
    private static DateOnly? Date(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value
        && DateOnly.TryParseExact(value.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day) ? day : null;

    /// <summary>
    /// Property names match case-insensitively. If a payload holds both "invoiceDate" and
    /// "InvoiceDate", the one that comes first in document order wins.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name)
    {
        // EnumerateObject throws on non-objects, so this guard is what lets Child's default
        // element and nested non-objects fall through to null.
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        // A missing property is null, not an Undefined element, so callers pattern-match on
        // ValueKind only for properties that exist.
        return null;
    }
}
