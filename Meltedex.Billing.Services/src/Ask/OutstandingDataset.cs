/*
 * Reports bills still carrying a balance by registering measures and dimensions over OpenBill rows
 * in the constructor. Rows then streams receivable bills followed by payable ones from
 * OpenBills.Read, both narrowed by the scan's party ids. CountRows sizes the scan from issued
 * credit sales and purchase invoices. EntityLabels turns grouped keys into display labels.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Bills that still carry a balance, as of today. This is a separate dataset rather than a measure of
/// the invoice datasets: "outstanding" is the invoice's status==issued && isCredit, not a date bucket.
///
/// <para>
/// It is a point-in-time snapshot.
/// </para>
///
/// <para>Dimensions: direction (receivable / payable), party, document, dueDate, overdue, ageBucket.</para>
/// </summary>
public sealed class OutstandingDataset : AskDataset<OpenBill>
{
    public override string Name => "outstanding";

    public OutstandingDataset()
    {
        Sum("balance", r => r.Balance);
        // Adds one per row, so the sum is the number of bills in the group.
        Sum("billCount", _ => 1m);
        CountDistinct("partyCount", r => Id(r.PartyId));
        // Whole days between the bill date and AsOf, truncated: a bill dated 10 March seen on 20
        // April gives 41.
        Maximum("oldestDays", r => (decimal)(r.AsOf - r.Date).Days);
        // Only bills due strictly before AsOf count; a bill due on AsOf itself adds nothing.
        Sum("overdueAmount", r => r.Due < r.AsOf ? r.Balance : 0m);

        Dimension("direction", r => r.Receivable ? "receivable" : "payable");
        Dimension("party", r => Id(r.PartyId), entity: AskEntityKind.Party);
        Dimension("document", r => r.Document);
        Dimension("dueDate", r => Day(r.Due), isDate: true);
        Dimension("overdue", r => r.Due < r.AsOf ? "true" : "false");
        Dimension("ageBucket", r =>
        {
            int age = (r.AsOf - r.Date).Days;
            // Bounds are inclusive at the top: age 30 gives "0-30", 31 gives "31-60", 90 gives
            // "61-90" and 91 gives "90+".
            return age <= 30 ? "0-30" : age <= 60 ? "31-60" : age <= 90 ? "61-90" : "90+";
        });
    }

    public override IReadOnlyList<string> DefaultMeasures => ["balance", "billCount", "overdueAmount"];
    public override string Headline => "balance";
    public override IReadOnlyList<string> TieBreak => ["billCount"];
    public override string Grain => "document";
    public override bool IsSnapshot => true;

    protected override DateTime DateOf(OpenBill row) => row.Date;
    protected override string GrainOf(OpenBill row) => row.Document;

    protected override async Task<long> CountRows(Data.BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // Midnight after the to day, so "< end" keeps invoices stamped at any time on that day: to
        // = 5 May 14:00 gives end 6 May 00:00.
        var end = to.Date.AddDays(1);
        long billed = await db.SalesInvoices.LongCountAsync(
            i => i.Status == InvoiceStatus.Active && i.IsCredit && i.InvoiceDate < end, ct);
        long received = await db.PurchaseInvoices.LongCountAsync(
            i => i.Status == InvoiceStatus.Active && i.IsCredit && i.InvoiceDate < end, ct);
        // The count ignores from, covering every issued credit invoice dated up to the end of the
        // to day.
        return billed + received;
    }

    /// <summary>
    /// Any direction key other than "receivable" is labelled "To pay"; the other dimensions pass
    /// through unchanged.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        Data.BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) => dimension switch
        {
            "party" => AskLabels.Parties(db, keys),
            "document" => AskLabels.Bills(db, keys),
            "direction" => keys.ToDictionary(k => k,
                k => (k == "receivable" ? "To receive" : "To pay", AskLabels.None)),
            _ => AskLabels.AsIs(keys),
        };

    protected override async IAsyncEnumerable<OpenBill> Rows(Data.BillingDbContext db, DateTime from,
        DateTime to, AskScan scan, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The party set is scan-wide: only its parties can pass a party filter, so it narrows both halves.
        List<int> partyIds = scan.IdsOf("party");

        // The receivable half is fully drained before the payable half starts, so rows arrive
        // grouped by direction.
        await foreach (OpenBill row in OpenBills.Read(db, scan, receivable: true, partyIds, ct))
            yield return row;
        await foreach (OpenBill row in OpenBills.Read(db, scan, receivable: false, partyIds, ct))
            yield return row;
    }
}
