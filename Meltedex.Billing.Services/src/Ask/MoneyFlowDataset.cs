/*
 * Streams money-flow rows for a report from four query sources that subclasses supply: voucher
 * headers, voucher parts, bill payment parts and bills without parts. The constructor registers
 * the measures and dimensions the base dataset computes over those rows. Counting and streaming
 * both turn the requested end date into the same exclusive-style bound with DocumentRules.End, so
 * both see the same sources. While streaming, bill rows that lack an account get the collection
 * ledger for their payment mode, looked up once by fixed ledger name.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>The money flow the two datasets share; the parties are configured.</summary>
public abstract class MoneyFlowDataset : AskDataset<MoneyRow>
{
    /// <summary>
    /// The dimension name for the party kind, used again in EntityLabels to route that dimension's
    /// keys to party labels.
    /// </summary>
    private readonly string _party;

    protected static readonly IReadOnlyList<string> OnBill = new[] { "on-bill" };

    /// <summary>
    /// Each source is queried with the same from and end, where end is already adjusted by
    /// DocumentRules.End.
    /// </summary>
    protected abstract IQueryable<MoneyRow> VoucherHeaders(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IQueryable<MoneyRow> VoucherParts(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IQueryable<MoneyRow> BillParts(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IQueryable<MoneyRow> BillsWithoutParts(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IReadOnlyDictionary<string, (string Name, IReadOnlyList<string> Units)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys);

    protected MoneyFlowDataset(string party, AskEntityKind partyKind)
    {
        _party = party;
        Sum("amount", r => r.Amount);
        Sum("voucherAmount", r => r.IsVoucher ? r.Amount : 0m);
        Sum("atBillAmount", r => r.IsVoucher ? 0m : r.Amount);
        // Bill rows give a null key, so only vouchers are counted; a voucher 12 with two parts
        // yields "v:12" twice and counts once.
        CountDistinct("count", r => r.IsVoucher ? "v:" + r.DocumentId : null);
        Dimension(party, r => Id(r.PartyId), partyKind);
        Dimension("mode", r => DocumentRules.Mode(r.Mode));
        Dimension("account", r => Id(r.AccountId), AskEntityKind.Account);
        // The prefix keeps vouchers and bills with the same id apart, so voucher 7 and bill 7
        // become "v:7" and "b:7"; GrainOf must build the same key.
        Dimension("document", r => (r.IsVoucher ? "v:" : "b:") + r.DocumentId);
    }

    public override IReadOnlyList<string> DefaultMeasures
        => new[] { "amount", "voucherAmount", "atBillAmount", "count" };

    public override string Headline => "amount";

    public override IReadOnlyList<string> TieBreak => new[] { "count" };

    public override (string Count, string Value)? CancelledSummary => ("count", "voucherAmount");

    public override string Grain => "document";

    protected override DateTime DateOf(MoneyRow row) => row.Date;

    protected override bool IsCancelled(MoneyRow row) => row.Cancelled;

    protected override string GrainOf(MoneyRow row) => (row.IsVoucher ? "v:" : "b:") + row.DocumentId;

    protected override async Task<long> CountRows(
        BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        // Sums all four sources, including zero-amount bills that Rows later skips.
        return await VoucherHeaders(db, from, end).LongCountAsync(ct)
            + await VoucherParts(db, from, end).LongCountAsync(ct) + await BillParts(db, from, end).LongCountAsync(ct)
            + await BillsWithoutParts(db, from, end).LongCountAsync(ct);
    }

    /// <summary>
    /// The mode dimension and any other falls through to plain choice labels.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => dimension == _party ? AskLabels.Parties(db, keys)
            : dimension == "account" ? AskLabels.Ledgers(db, keys)
            : dimension == "document" ? Documents(db, keys)
            : AskLabels.Choices(keys);

    /// <summary>
    /// Rows come in a fixed order: voucher headers, voucher parts, bill parts, then bills without
    /// parts; none are tracked, so setting AccountId changes only the streamed row.
    /// </summary>
    protected override async IAsyncEnumerable<MoneyRow> Rows(BillingDbContext db, DateTime from, DateTime to,
        AskScan scan, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        await foreach (var row in VoucherHeaders(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
            yield return row;

        await foreach (var part in VoucherParts(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
            yield return part;

        // Loaded only after the voucher streams finish, since only bill rows need it.
        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => l.Name == "Cash" || l.Name == "UPI Collection · यूपीआई" || l.Name == "Card Collection · कार्ड")
            .Select(l => new { l.Name, l.Id })
            .ToDictionaryAsync(l => l.Name, l => l.Id, ct);

        // UPI and card go to their collection ledgers and every other mode to the cash ledger; a
        // ledger missing by name gives 0.
        static int ledgerFor(PaymentMode mode, ref Dictionary<string, int> ledgers) => mode switch
        {
            PaymentMode.Upi => ledgers.GetValueOrDefault("UPI Collection · यूपीआई"),
            PaymentMode.Card => ledgers.GetValueOrDefault("Card Collection · कार्ड"),
            _ => ledgers.GetValueOrDefault("Cash"),
        };

        await foreach (var part in BillParts(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            if (part.AccountId == 0) // the ledger's settlement credit: its delivery mode's ledger
                part.AccountId = ledgerFor(part.Mode, ref ledgers);
            yield return part;
        }

        await foreach (var bill in BillsWithoutParts(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            if (bill.Amount == 0)
                continue; // excluded by the body predicate; those were counted
            // Bills without parts always take the mode ledger, replacing whatever account they
            // carried.
            bill.AccountId = ledgerFor(bill.Mode, ref ledgers);
            yield return bill;
        }
    }
}
