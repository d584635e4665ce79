/*
 * Resolves batches of string keys taken from report rows into a label and a list of caution tags
 * per key, for parties, items, categories, batches, ledgers, invoices, notes, postings and stock
 * references. Every ID lookup goes through ById, which keeps only plain digit keys, removes
 * duplicates and queries in slices of Chunk IDs with untracked projections. It returns a
 * dictionary keyed by the canonical ID text. Document lookups strip a kind prefix with Prefixed,
 * resolve the bare IDs and put the prefix back, so each kind reads its own table. Keys that match
 * nothing are absent from the result, while Choices and AsIs need no database and label every key
 * they are given.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// The ASK package (rulebook — AO) wants readable labels for the record a
/// citation points at, so an answer reads sales ▸ Invoice INV-0042, reported
/// → Customer Name instead of sales ▸ 7b21…/partyId: the ID stays beneath the
/// label for anyone auditing, but the provider's masking pass understands
/// party/item/voucher names only when it can SEE them. So this is the single
/// place that gives every reporting dimension, and the voucher known as a
/// source, a label. Batch UIs — a few thousand IDs at a time, fetched with
/// projections, untracked, never the entities.
/// </summary>
public static class AskLabels
{
    /// <summary>
    /// Upper bound on IDs per query, so each Contains becomes an IN list of at most 500 values;
    /// 1,234 IDs run as three queries of 500, 500 and 234.
    /// </summary>
    private const int Chunk = 500;

    /// <summary>
    /// Masters: the item and party lists, with every tag that makes a master
    /// suspect: inactive parties still sold to, items no longer held, the
    /// walk-in sentinel.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Parties(BillingDbContext db,
        IReadOnlyCollection<string> keys) => ById(keys, ids => db.Parties.AsNoTracking()
        .Where(p => ids.Contains(p.Id))
        .Select(p => new { p.Id, p.Name, p.IsActive })
        .ToList()
        .Select(p => (p.Id, p.Name, Tags(!p.IsActive,
            p.Name == "Cash Sale · नकद ग्राहक" ? "walk-in" : null))));

    /// <summary>
    /// ToList ends the server-side query, so Tags runs in memory on the projected rows; items carry
    /// only the inactive tag.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Items(BillingDbContext db,
        IReadOnlyCollection<string> keys) => ById(keys, ids => db.Items.AsNoTracking()
        .Where(i => ids.Contains(i.Id))
        .Select(i => new { i.Id, i.ItemName, i.IsActive })
        .ToList()
        .Select(i => (i.Id, i.ItemName, Tags(!i.IsActive))));

    /// <summary>
    /// The empty key never survives ById's digit-only parse, so it is labelled here instead, and
    /// only when the caller's keys contain it.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Categories(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        var byId = ById(keys, ids => db.ItemCategories.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToList()
            .Select(c => (c.Id, c.Name, None)));

        // An uncategorised item groups under the empty key — present as such.
        return keys.Contains("") ? new Dictionary<string, (string, IReadOnlyList<string>)>(byId)
        {
            [""] = ("No category", None),
        } : byId;
    }

    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Batches(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        // The label joins the batch number with its item's name through the Item navigation, so
        // batch B12 of item Soap reads "B12 (Soap)".
        var byId = ById(keys, ids => db.ItemBatches.AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .Select(b => new { b.Id, b.BatchNumber, b.Item!.ItemName })
            .ToList()
            .Select(b => (b.Id, b.BatchNumber + " (" + b.ItemName + ")", None)));

        // A batchless stock movement groups under the empty key — present as such.
        return keys.Contains("") ? new Dictionary<string, (string, IReadOnlyList<string>)>(byId)
        {
            [""] = ("No batch", None),
        } : byId;
    }

    // Document references, prefixed by kind: b: an invoice, n: a note. Each
    // resolves to its number; unmatched stays unmatched, and the ID itself
    // remains beneath any label.
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> SalesDocuments(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        // Keys without a b: or n: prefix are never looked up and never appear in the result;
        // "b:42" is stripped to "42", resolved, and stored back under "b:42", so invoice 42 and
        // note 42 stay apart.
        var document = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);

        // Invoices and notes come from separate tables, so the same numeric ID under both prefixes
        // is queried once per table.
        foreach (var (id, number) in ById(Prefixed(keys, "b:"), ids => db.SalesInvoices.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber }).ToList()
            .Select(x => (x.Id, x.InvoiceNumber, None))))
            document["b:" + id] = number;

        foreach (var (id, number) in ById(Prefixed(keys, "n:"), ids => db.CreditNotes.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.NoteNumber }).ToList()
            .Select(x => (x.Id, x.NoteNumber, None))))
            document["n:" + id] = number;

        return document;
    }

    /// <summary>
    /// Same shape as SalesDocuments, with purchase invoices behind b: and debit notes behind n:.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> PurchaseDocuments(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        var document = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);

        foreach (var (id, number) in ById(Prefixed(keys, "b:"), ids => db.PurchaseInvoices.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber }).ToList()
            .Select(x => (x.Id, x.InvoiceNumber, None))))
            document["b:" + id] = number;

        foreach (var (id, number) in ById(Prefixed(keys, "n:"), ids => db.DebitNotes.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.NoteNumber }).ToList()
            .Select(x => (x.Id, x.NoteNumber, None))))
            document["n:" + id] = number;

        return document;
    }

    /// <summary>
    /// Bills paid/received (settlement_view field sourceDocument): sb: a sales
    /// invoice, pb: a purchase invoice, each resolved to its invoice number
    /// through the shared Vouchers shape.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Bills(BillingDbContext db,
        IReadOnlyCollection<string> keys) => Merge(
        Vouchers(keys, ids => db.SalesInvoices.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber })
            .ToList().Select(x => (x.Id, x.InvoiceNumber)), "sb:"),
        Vouchers(keys, ids => db.PurchaseInvoices.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber })
            .ToList().Select(x => (x.Id, x.InvoiceNumber)), "pb:"));

    /// <summary>
    /// Postings (transaction_lines field transactionId): a voucher's number
    /// replaces its type:ID key. The ID stays beneath the label, so
    /// stock/vouchers reports join in it.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Postings(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        // Keys must be two integers joined by a colon; anything else, such as "x:5" or "1:2:3", is
        // dropped, and only the ID part is used in the query.
        var parsed = keys
            .Select(k => k.Split(':'))
            .Where(p => p.Length == 2 && int.TryParse(p[0], out _) && int.TryParse(p[1], out _))
            .Select(p => (Type: int.Parse(p[0], CultureInfo.InvariantCulture),
                Id: int.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToList();

        var voucher = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);

        // The query filters on VoucherId alone across all voucher types, so it can return vouchers
        // of types nobody asked for; the key check below discards them, e.g. asking for "2:9"
        // ignores a type-5 voucher 9.
        foreach (var chunk in parsed.Select(p => p.Id).Distinct().Chunk(Chunk))
        {
            var ids = chunk.ToList();
            // Distinct collapses a voucher's many ledger lines into one row per type, ID and
            // number.
            var rows = db.LedgerTransactions.AsNoTracking()
                .Where(t => ids.Contains(t.VoucherId))
                .Select(t => new { t.VoucherType, t.VoucherId, t.VoucherNumber })
                .Distinct().ToList();
            foreach (var row in rows)
            {
                // The key is rebuilt from the enum's integer value so it matches the caller's
                // type:id text exactly.
                var key = $"{(int)row.VoucherType}:{row.VoucherId}";
                // If one voucher carries several distinct numbers, the row read last wins.
                if (keys.Contains(key))
                    voucher[key] = (row.VoucherNumber, None);
            }
        }

        return voucher;
    }

    /// <summary>
    /// Stock ledger's reference (ledger field referenceId): a voucher's number,
    /// keyed type:referenceId, falling back to the key when no number is
    /// recorded; opening stock reads as such. The ID stays beneath, so
    /// stock/vouchers reports join in it.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> StockReferences(BillingDbContext db,
        IReadOnlyCollection<string> keys)
    {
        var reference = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);

        // Opening-stock keys are labelled before any query; their second part is not an integer,
        // so they never enter the lookup below.
        foreach (var opening in keys.Where(k => k.StartsWith("0:item", StringComparison.Ordinal)))
            reference[opening] = ("Opening stock", None);

        // IDs come from the second part of any two-part key not tagged m:; as in Postings, the
        // type is only checked afterwards against the rebuilt key.
        var referenceIds = keys.Select(k => k.Split(':'))
            .Where(p => p.Length == 2 && p[0] != "m" && int.TryParse(p[1], out _))
            .Select(p => int.Parse(p[1], CultureInfo.InvariantCulture))
            .Distinct().ToList();

        foreach (var chunk in referenceIds.Chunk(Chunk))
        {
            var ids = chunk.ToList();
            // A null reference cannot form a type:id key, so such rows are excluded in the query
            // itself.
            var rows = db.StockTransactions.AsNoTracking()
                .Where(t => t.ReferenceId != null && ids.Contains(t.ReferenceId.Value))
                .Select(t => new { t.TransactionType, t.ReferenceId, t.ReferenceNumber })
                .Distinct().ToList();
            foreach (var row in rows)
            {
                var key = $"{(int)row.TransactionType}:{row.ReferenceId}";
                // A missing ReferenceNumber falls back to the key itself, so "3:17" with no
                // recorded number reads "3:17".
                if (keys.Contains(key))
                    reference[key] = (row.ReferenceNumber ?? key, None);
            }
        }

        // A movement's recorded reference is a free tag in the ledger's own
        // grammar (m:<recordId>) — here every tag's the movement it named.
        foreach (var key in keys.Where(k => k.StartsWith("m:", StringComparison.Ordinal)))
            reference.TryAdd(key, ("Stock movement", None));

        return reference;
    }

    /// <summary>
    /// Vouchers by prefix:id key → its number, optionally tagged — the shared
    /// core of the bill lookups.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Vouchers(
        IReadOnlyCollection<string> keys, Func<List<int>, IEnumerable<(int Id, string Number)>> read, string prefix = "v:",
        IReadOnlyList<string>? tags = null)
    {
        // Only keys starting with prefix are read; the read delegate returns bare (Id, Number)
        // pairs, and every hit gets the same tags, or None when tags is null. With the default
        // prefix, "v:8" resolves through read([8]) and is stored again as "v:8".
        var result = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);
        foreach (var (id, number) in ById(Prefixed(keys, prefix),
            ids => read(ids).Select(x => new ValueTuple<int, string, IReadOnlyList<string>>(x.Id, x.Number, tags ?? None))))
            result[prefix + id] = number;
        return result;
    }

    /// <summary>
    /// ToDictionary throws on a key present in two parts, so merged parts must use distinct
    /// prefixes, as Bills' sb: and pb: do.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Merge(
        params IReadOnlyDictionary<string, (string, IReadOnlyList<string>)>[] parts) =>
        parts.SelectMany(p => p).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>Ledger masters: active/inactive, as parties.</summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Ledgers(BillingDbContext db,
        IReadOnlyCollection<string> keys) => ById(keys, ids => db.Ledgers.AsNoTracking()
        .Where(l => ids.Contains(l.Id))
        .Select(l => new { l.Id, l.Name, l.IsActive })
        .ToList()
        .Select(l => new ValueTuple<int, string, IReadOnlyList<string>>(l.Id, l.Name, Tags(!l.IsActive))));

    /// <summary>
    /// Closed vocabularies (payment method, tax mode, supply nature) that never
    /// change: a map from the stored code to the human label. An unrecognised
    /// code passes through unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> Choices(IReadOnlyCollection<string> keys)
        => keys.ToDictionary(k => k, k => (k switch
        {
            "upi" => "UPI",
            "neft" => "NEFT/RTGS",
            "cash" => "Cash",
            "card" => "Card",
            "cheque" => "Cheque",
            "credit" => "Credit",
            "mixed" => "Mixed tender",
            "other" => "Other",
            "intraState" => "Within state",
            "interState" => "Other state",
            "bank" => "Bank",
            "true" => "Yes",
            "false" => "No",
            "" => "Not recorded",
            _ => k,
        }, None));

    /// <summary>
    /// Free-text values that already read as names (employee names): kept as-is,
    /// labelled "Not recorded" when empty.
    /// </summary>
    public static IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> AsIs(IReadOnlyCollection<string> keys)
        => keys.ToDictionary(k => k, k => (k.Length == 0 ? "Not recorded" : k, None));

    /// <summary>
    /// Shared empty tag list, reused for every untagged label so no list is allocated per row.
    /// </summary>
    public static readonly IReadOnlyList<string> None = [];

    /// <summary>
    /// Builds the tag list by dropping nulls: inactive with extra "walk-in" gives ["inactive",
    /// "walk-in"], and active with no extra gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Tags(bool inactive, string? extra = null) =>
        new[] { inactive ? "inactive" : null, extra }.Where(t => t is not null).Select(t => t!).ToList();

    /// <summary>
    /// Returns the remainder after the prefix without parsing it; ById later decides whether it is
    /// a usable ID.
    /// </summary>
    private static List<string> Prefixed(IEnumerable<string> keys, string prefix) => keys
        .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
        .Select(k => k[prefix.Length..])
        .ToList();

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so " 5", "-5" and "5.0" are skipped, and values
    /// beyond int range fail TryParse. Results are keyed by the ID's invariant text, so an input of
    /// "007" yields an entry under "7", not "007".
    /// </summary>
    private static Dictionary<string, (string, IReadOnlyList<string>)> ById(
        IEnumerable<string> keys, Func<List<int>, IEnumerable<(int Id, string Label, IReadOnlyList<string> Tags)>> read)
    {
        var ids = keys.Select(k => int.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : (int?)null)
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();

        var byId = new Dictionary<string, (string, IReadOnlyList<string>)>(StringComparer.Ordinal);
        // Each chunk is a separate call to read and so a separate query; a later row for the same
        // ID overwrites an earlier one.
        foreach (var chunk in ids.Chunk(Chunk))
            foreach (var (id, label, tags) in read(chunk.ToList()))
                byId[id.ToString(CultureInfo.InvariantCulture)] = (label, tags);
        return byId;
    }
}
