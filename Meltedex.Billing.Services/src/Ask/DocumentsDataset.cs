/*
 * Turns every billing document and voucher dated within a window into one flat row that the
 * generic ask machinery can count, rank and group. Rows streams each document table in a fixed
 * order through Sources or Journal and skips any table whose kind the scan's kind filters reject.
 * When an item filter is present, Rows first fills a shared map from matching item lines, and that
 * map decides which rows survive. EntityLabels and Numbers turn the prefixed keys Rows produced
 * (sb:, pb:, cn: and the rest) back into readable labels, so those prefixes must stay the same in
 * both places.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// One row per business document or voucher (sales and purchase bills; credit and debit notes; receipt and
/// payment vouchers; expenses; journals; orders and quotations). A bill's amount is its grand total, a voucher's
/// its amount, an expense its total and a journal the sum of its debits; orders and quotations carry no amount.
public sealed class DocumentsDataset : AskDataset<DocumentListRow>
{
    /// <summary>
    /// Every kind a row can carry. Wanted picks from this list, so a kind left out here is never
    /// streamed. salesOrder and quotation both come from the sales order table and share the so:
    /// key prefix.
    /// </summary>
    private static readonly string[] Kinds =
        ["sales", "purchase", "salesReturn", "purchaseReturn", "receipt", "payment", "expense", "journal", "salesOrder", "quotation", "purchaseOrder"];

    public DocumentsDataset()
    {
        CountDistinct("documentCount", r => r.Key);
        Maximum("amount", r => r.Amount);
        Attribute("documentType", r => TypeName(r.Kind));
        Attribute("documentDate", r => Day(r.Date));
        Attribute("partyName", r => r.PartyName);
        Dimension("document", r => r.Key);
        Dimension("kind", r => r.Kind);
        // The number key is the kind name, a colon and the id, so sales bill 42 gives sales:42,
        // while its document key is sb:42.
        Dimension("number", r => r.Kind + ":" + r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), AskEntityKind.Document);
        // party and supplier both read PartyId and differ only in entity kind; EntityLabels labels
        // both through AskLabels.Parties.
        Dimension("party", r => Id(r.PartyId), AskEntityKind.Party);
        Dimension("supplier", r => Id(r.PartyId), AskEntityKind.Supplier);
        Dimension("item", r => Id(r.ItemId), AskEntityKind.Item);
        Dimension("paymentMode", r => r.Mode);
        Dimension("expenseHead", r => Id(r.HeadId), AskEntityKind.ExpenseHead);
        Dimension("challan", r => r.Challan);
        Dimension("supplierBill", r => r.SupplierBill);
    }

    public override string Name => "documents";

    public override IReadOnlyList<string> DefaultMeasures => ["documentCount", "amount", "documentType", "documentDate", "partyName"];

    public override string Headline => "documentCount";

    public override string Grain => "document";

    public override IReadOnlyList<string> DefaultGroupBy => ["document"];

    public override bool NewestFirst => true;

    public override bool FindsCancelled => true;

    public override IReadOnlyList<string> RowOnly => ["amount", "documentType", "documentDate", "partyName"];

    protected override DateTime DateOf(DocumentListRow row) => row.Date;

    protected override bool IsCancelled(DocumentListRow row) => row.Cancelled;

    protected override string GrainOf(DocumentListRow row) => row.Key;

    /// <summary>
    /// Maps a kind to its display name; an unknown kind is returned unchanged, so a new kind shows
    /// its raw name until a case is added here.
    /// </summary>
    public static string TypeName(string kind) => kind switch
    {
        "sales" => "Sales bill",
        "purchase" => "Purchase bill",
        "salesReturn" => "Credit note",
        "purchaseReturn" => "Debit note",
        "receipt" => "Receipt",
        "payment" => "Payment",
        "expense" => "Expense",
        "journal" => "Journal",
        "salesOrder" => "Sales order",
        "quotation" => "Quotation",
        "purchaseOrder" => "Purchase order",
        _ => kind,
    };

    /// <summary>
    /// Keeps the kinds that every kind filter accepts. With no kind filter, All over an empty
    /// sequence is true, so all eleven kinds are kept. With one filter accepting only receipt, the
    /// set is {receipt}.
    /// </summary>
    private static HashSet<string> Wanted(AskScan scan) => Kinds
        .Where(k => scan.Filters.Where(f => f.Field == "kind").All(f => f.Accepts(k))).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Sums ten per-table counts over the window from inclusive to end exclusive. Status, kind
    /// filters and the sales order split into orders and quotations play no part here, so this can
    /// exceed the number of rows Rows yields. The counts are awaited one at a time because an EF
    /// Core context does not allow concurrent operations.
    /// </summary>
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        return await db.SalesInvoices.LongCountAsync(x => x.InvoiceDate >= from && x.InvoiceDate < end, ct)
            + await db.PurchaseInvoices.LongCountAsync(x => x.InvoiceDate >= from && x.InvoiceDate < end, ct)
            + await db.CreditNotes.LongCountAsync(x => x.NoteDate >= from && x.NoteDate < end, ct)
            + await db.DebitNotes.LongCountAsync(x => x.NoteDate >= from && x.NoteDate < end, ct)
            + await db.ReceiptVouchers.LongCountAsync(x => x.VoucherDate >= from && x.VoucherDate < end, ct)
            + await db.PaymentVouchers.LongCountAsync(x => x.VoucherDate >= from && x.VoucherDate < end, ct)
            + await db.ExpenseEntries.LongCountAsync(x => x.ExpenseDate >= from && x.ExpenseDate < end, ct)
            + await db.JournalVouchers.LongCountAsync(x => x.VoucherDate >= from && x.VoucherDate < end, ct)
            + await db.SalesOrders.LongCountAsync(x => x.OrderDate >= from && x.OrderDate < end, ct)
            + await db.PurchaseOrders.LongCountAsync(x => x.OrderDate >= from && x.OrderDate < end, ct);
    }

    private static string ModeName(PaymentMode mode) => DocumentRules.Mode(mode);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
    {
        // Document keys are labelled with the document's own number. Party, supplier, item and
        // expense head ids go to the AskLabels lookups. Every other dimension, such as
        // paymentMode, challan or supplierBill, is labelled by AskLabels.Choices.
        if (dimension == "document") return Numbers(db, keys);
        if (dimension is "party" or "supplier") return AskLabels.Parties(db, keys);
        if (dimension == "item") return AskLabels.Items(db, keys);
        if (dimension == "expenseHead") return AskLabels.Ledgers(db, keys);
        // Kind labels need no database read; each key is shown through TypeName with no tags.
        if (dimension == "kind") return keys.ToDictionary(k => k, k => (TypeName(k), AskLabels.None));
        return AskLabels.Choices(keys);
    }

    /// Labels a document key with the document's own number, tagged "cancelled" where it was cancelled.
    /// Ten bounded reads, one per document table.
    private static Dictionary<string, (string Text, IReadOnlyList<string> Tags)> Numbers(BillingDbContext db, IReadOnlyCollection<string> keys)
    {
        // Keys are matched with ordinal comparison, the same as the prefixes Rows writes. A key
        // with no matching document never gets an entry here.
        var result = new Dictionary<string, (string Text, IReadOnlyList<string> Tags)>(StringComparer.Ordinal);
        // One shared list instance serves as the tag list for every cancelled document.
        IReadOnlyList<string> cancelledTag = ["cancelled"];
        // Picks the keys with this prefix and parses the rest of the key as an invariant integer.
        // A key such as sb:x makes int.Parse throw, so every document key is expected to be a
        // prefix followed by a whole number.
        List<int> idsWith(string prefix) => keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => int.Parse(k[prefix.Length..], System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // Writes each fetched row back under prefix plus id, which rebuilds the original key. A
        // later write for the same key replaces the earlier one.
        void put(string prefix, IEnumerable<(int Id, string Number, bool Cancelled)> rows)
        {
            foreach (var (id, number, cancelled) in rows)
                result[prefix + id.ToString(System.Globalization.CultureInfo.InvariantCulture)] = (number, cancelled ? cancelledTag : AskLabels.None);
        }

        var ids = idsWith("sb:");
        // Only id, number and status are selected. The cancelled flag is then worked out in memory
        // after ToList, one query per table.
        put("sb:", db.SalesInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber, x.Status }).ToList().Select(x => (x.Id, x.InvoiceNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("pb:");
        put("pb:", db.PurchaseInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber, x.Status }).ToList().Select(x => (x.Id, x.InvoiceNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("cn:");
        put("cn:", db.CreditNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.NoteNumber, x.Status }).ToList().Select(x => (x.Id, x.NoteNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("dn:");
        put("dn:", db.DebitNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.NoteNumber, x.Status }).ToList().Select(x => (x.Id, x.NoteNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("rv:");
        put("rv:", db.ReceiptVouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.VoucherNumber, x.Status }).ToList().Select(x => (x.Id, x.VoucherNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("pv:");
        put("pv:", db.PaymentVouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.VoucherNumber, x.Status }).ToList().Select(x => (x.Id, x.VoucherNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("e:");
        put("e:", db.ExpenseEntries.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.ExpenseNumber, x.Status }).ToList().Select(x => (x.Id, x.ExpenseNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("jv:");
        put("jv:", db.JournalVouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.VoucherNumber, x.Status }).ToList().Select(x => (x.Id, x.VoucherNumber, x.Status == InvoiceStatus.Cancelled)));
        ids = idsWith("so:");
        // The so: prefix covers both sales orders and quotations, so one read of SalesOrders
        // labels both kinds. Orders compare against OrderStatus rather than InvoiceStatus.
        put("so:", db.SalesOrders.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.OrderNumber, x.Status }).ToList().Select(x => (x.Id, x.OrderNumber, x.Status == OrderStatus.Cancelled)));
        ids = idsWith("po:");
        put("po:", db.PurchaseOrders.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.OrderNumber, x.Status }).ToList().Select(x => (x.Id, x.OrderNumber, x.Status == OrderStatus.Cancelled)));
        return result;
    }

    protected override async IAsyncEnumerable<DocumentListRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        var wanted = Wanted(scan);
        // A null result means there is no item filter. In that case carrying stays null and every
        // streamed row passes through With unchanged.
        var items = scan.IdsOf("item");
        Dictionary<string, int>? carrying = null;
        // Streams the matching item lines and records, for each document key, the item of the
        // first line seen. TryAdd keeps that first item, so a bill with lines for items 7 and 9
        // keeps whichever line arrives first.
        async Task Carry<T>(string prefix, IQueryable<T> lines, Func<T, (int DocumentId, int ItemId)> pick)
        {
            await foreach (var line in AskDataset<DocumentListRow>.Supporting(lines, scan, ct))
            {
                var (documentId, itemId) = pick(line);
                carrying!.TryAdd(prefix + documentId.ToString(System.Globalization.CultureInfo.InvariantCulture), itemId);
            }
        }
        // Only kinds that have item lines are scanned here. Receipts, payments, expenses and
        // journals never get a key in carrying, so under an item filter With drops all of their
        // rows.
        if (items is not null)
        {
            carrying = new Dictionary<string, int>(StringComparer.Ordinal);
            if (wanted.Contains("sales"))
            {
                var lines = db.SalesInvoiceItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.SalesInvoiceId, l.ItemId });
                await Carry("sb:", lines, l => (l.SalesInvoiceId, l.ItemId));
            }
            if (wanted.Contains("purchase"))
            {
                var lines = db.PurchaseInvoiceItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.PurchaseInvoiceId, l.ItemId });
                await Carry("pb:", lines, l => (l.PurchaseInvoiceId, l.ItemId));
            }
            if (wanted.Contains("salesReturn"))
            {
                var lines = db.CreditNoteItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.CreditNoteId, l.ItemId });
                await Carry("cn:", lines, l => (l.CreditNoteId, l.ItemId));
            }
            if (wanted.Contains("purchaseReturn"))
            {
                var lines = db.DebitNoteItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.DebitNoteId, l.ItemId });
                await Carry("dn:", lines, l => (l.DebitNoteId, l.ItemId));
            }
            // Sales orders and quotations share one line table and the so: prefix, so either kind
            // being wanted triggers a single scan.
            if (wanted.Contains("salesOrder") || wanted.Contains("quotation"))
            {
                var lines = db.SalesOrderItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.SalesOrderId, l.ItemId });
                await Carry("so:", lines, l => (l.SalesOrderId, l.ItemId));
            }
            if (wanted.Contains("purchaseOrder"))
            {
                var lines = db.PurchaseOrderItems.AsNoTracking().Where(l => items.Contains(l.ItemId))
                    .Select(l => new { l.PurchaseOrderId, l.ItemId });
                await Carry("po:", lines, l => (l.PurchaseOrderId, l.ItemId));
            }
        }
        // With no item filter the row is returned as is. Otherwise a row whose key has no matching
        // line is dropped, and a kept row has its ItemId set to the item found, which the item
        // dimension then groups on.
        DocumentListRow? With(DocumentListRow row)
        {
            if (carrying is null) return row;
            if (!carrying.TryGetValue(row.Key, out var item)) return null;
            row.ItemId = item;
            return row;
        }

        // Every stream below uses the same window, from inclusive to end exclusive, as CountRows.
        var end = DocumentRules.End(to);
        // One slot per kind in a fixed order. A stream for an unwanted kind still sits in its slot
        // but yields nothing.
        var streams = new IAsyncEnumerable<DocumentListRow>[11];
        // Deleted bills are left out, but cancelled ones are kept and flagged. Mode comes from
        // DocumentRules.Tender, given the credit flag, the number of distinct modes among the
        // payment parts, the first part's mode (null when there are no parts) and the header mode.
        streams[0] = Sources(wanted, "sales", db.SalesInvoices.Where(x => x.InvoiceDate >= from && x.InvoiceDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "sales", Key = "sb:" + x.Id, Id = x.Id, Date = x.InvoiceDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.GrandTotal, Cancelled = x.Status == InvoiceStatus.Cancelled,
                Mode = DocumentRules.Tender(x.IsCredit, x.PaymentParts.Select(p => p.PaymentMode).Distinct().Count(),
                    x.PaymentParts.Select(p => (PaymentMode?)p.PaymentMode).FirstOrDefault(), x.PaymentMode) }));
        // Purchase bills also carry the challan and supplier bill numbers. These feed the challan
        // and supplierBill dimensions, which a filter matches by the number as typed.
        streams[1] = Sources(wanted, "purchase", db.PurchaseInvoices.Where(x => x.InvoiceDate >= from && x.InvoiceDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "purchase", Key = "pb:" + x.Id, Id = x.Id, Date = x.InvoiceDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.GrandTotal, Cancelled = x.Status == InvoiceStatus.Cancelled,
                Mode = DocumentRules.Tender(x.IsCredit, x.PaymentParts.Select(p => p.PaymentMode).Distinct().Count(),
                    x.PaymentParts.Select(p => (PaymentMode?)p.PaymentMode).FirstOrDefault(), x.PaymentMode),
                Challan = x.DeliveryChallanNumber, SupplierBill = x.SupplierInvoiceNumber }));
        streams[2] = Sources(wanted, "salesReturn", db.CreditNotes.Where(x => x.NoteDate >= from && x.NoteDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "salesReturn", Key = "cn:" + x.Id, Id = x.Id, Date = x.NoteDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.GrandTotal, Cancelled = x.Status == InvoiceStatus.Cancelled }));
        streams[3] = Sources(wanted, "purchaseReturn", db.DebitNotes.Where(x => x.NoteDate >= from && x.NoteDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "purchaseReturn", Key = "dn:" + x.Id, Id = x.Id, Date = x.NoteDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.GrandTotal, Cancelled = x.Status == InvoiceStatus.Cancelled }));
        streams[4] = Sources(wanted, "receipt", db.ReceiptVouchers.Where(x => x.VoucherDate >= from && x.VoucherDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "receipt", Key = "rv:" + x.Id, Id = x.Id, Date = x.VoucherDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.Amount, Cancelled = x.Status == InvoiceStatus.Cancelled, Mode = ModeName(x.PaymentMode) }));
        streams[5] = Sources(wanted, "payment", db.PaymentVouchers.Where(x => x.VoucherDate >= from && x.VoucherDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "payment", Key = "pv:" + x.Id, Id = x.Id, Date = x.VoucherDate, PartyId = x.PartyId,
                PartyName = x.Party.Name, Amount = x.Amount, Cancelled = x.Status == InvoiceStatus.Cancelled, Mode = ModeName(x.PaymentMode) }));
        // An expense paid only in part is given the mode credit. A total of 1000 with 400 paid now
        // gives credit, while 1000 paid gives the name of its payment mode.
        streams[6] = Sources(wanted, "expense", db.ExpenseEntries.Where(x => x.ExpenseDate >= from && x.ExpenseDate < end && x.Status != InvoiceStatus.Draft)
            .Select(x => new DocumentListRow { Kind = "expense", Key = "e:" + x.Id, Id = x.Id, Date = x.ExpenseDate,
                PartyId = x.PartyId, PartyName = x.Party.Name, Amount = x.TotalAmount,
                Cancelled = x.Status == InvoiceStatus.Cancelled, HeadId = x.ExpenseLedgerId,
                Mode = x.PaidNowAmount < x.TotalAmount ? "credit" : ModeName(x.PaymentMode), SupplierBill = x.SupplierBillNumber }));
        // Journals use their own stream because their amount is summed from the lines rather than
        // read from a column.
        streams[7] = Journal();
        // Delivery challans are left out of both sales order kinds. IsQuotation splits the
        // remaining rows into salesOrder here and quotation below.
        streams[8] = Sources(wanted, "salesOrder", db.SalesOrders.Where(x => x.OrderDate >= from && x.OrderDate < end && !x.IsQuotation && !x.IsDeliveryChallan)
            .Select(x => new DocumentListRow { Kind = "salesOrder", Key = "so:" + x.Id, Id = x.Id, Date = x.OrderDate,
                PartyId = x.PartyId, PartyName = x.Party.Name, Cancelled = x.Status == OrderStatus.Cancelled }));
        streams[9] = Sources(wanted, "quotation", db.SalesOrders.Where(x => x.OrderDate >= from && x.OrderDate < end && x.IsQuotation && !x.IsDeliveryChallan)
            .Select(x => new DocumentListRow { Kind = "quotation", Key = "so:" + x.Id, Id = x.Id, Date = x.OrderDate,
                PartyId = x.PartyId, PartyName = x.Party.Name, Cancelled = x.Status == OrderStatus.Cancelled }));
        // Purchase orders are filtered by date only, with no status excluded. Orders and
        // quotations set no Amount.
        streams[10] = Sources(wanted, "purchaseOrder", db.PurchaseOrders.Where(x => x.OrderDate >= from && x.OrderDate < end)
            .Select(x => new DocumentListRow { Kind = "purchaseOrder", Key = "po:" + x.Id, Id = x.Id, Date = x.OrderDate,
                PartyId = x.PartyId, PartyName = x.Party.Name, Cancelled = x.Status == OrderStatus.Cancelled }));
        // Streams are drained one after another in slot order, so rows arrive grouped by table and
        // are not interleaved by date.
        foreach (var stream in streams)
            await foreach (var row in stream.WithCancellation(ct))
            {
                var kept = With(row);
                if (kept is not null) yield return kept;
            }

        // Returns at once, before any query runs, when the kind is not wanted. Otherwise the rows
        // stream untracked under the token given to Rows.
        async IAsyncEnumerable<DocumentListRow> Sources(HashSet<string> kinds, string kind, IQueryable<DocumentListRow> rows)
        {
            if (!kinds.Contains(kind)) yield break;
            await foreach (var row in rows.AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
                yield return row;
        }

        async IAsyncEnumerable<DocumentListRow> Journal()
        {
            if (!wanted.Contains("journal")) yield break;
            // Each voucher's debit amounts are fetched as a list and summed in memory. Debits of
            // 500 and 250 give an amount of 750. Journal rows carry no party, mode or item.
            var vouchers = db.JournalVouchers.AsNoTracking().Where(x => x.VoucherDate >= from && x.VoucherDate < end && x.Status != InvoiceStatus.Draft)
                .Select(x => new { x.Id, x.VoucherDate, x.Status, Debits = x.Lines.Select(l => l.DebitAmount).ToList() })
                .AsAsyncEnumerable().WithCancellation(ct);
            await foreach (var x in vouchers)
                yield return new DocumentListRow { Kind = "journal", Key = "jv:" + x.Id, Id = x.Id, Date = x.VoucherDate,
                    Amount = x.Debits.Sum(), Cancelled = x.Status == InvoiceStatus.Cancelled };
        }
    }
}
