/*
 * Answers the billing screens' sales-invoice lookups, with each method opening its own context
 * from _factory and disposing it before it returns. DayBills builds one day's list in stages: it
 * fetches invoices through SalesQuery, may filter them by a typed amount in memory, then loads
 * payment parts, settlements and replacement numbers for the remaining ids and merges all of it
 * into DayBillRow values. DaySalesTotal uses the same day window but keeps only saved bills that
 * were not replaced. The other methods return recent, full or suggested invoices with Party
 * already loaded, so callers can read it after the context is gone.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Sales invoice lookups for the day-to-day screens. Each call uses its own context.
/// </summary>
public partial class InvoiceService
{
    public List<DayBillRow> DayBills(DateTime day, string text, int take = 200)
    {
        using var db = _factory.CreateDbContext();
        var start = day.Date;
        // For any time on a given day, start is that day's midnight and end is its last tick, so
        // the window never reaches into the next day.
        var end = start.AddDays(1).AddTicks(-1);

        // A positive amount is not sent to SalesQuery as search text. Instead the newest 2000
        // bills of the day are fetched and matched further down.
        var amount = ParseAmount(text);
        var invoices = (amount.HasValue
                ? SalesQuery(db, start, end, null, SalesListScope.All)
                : SalesQuery(db, start, end, text, SalesListScope.All))
            .OrderByDescending(i => i.Id)
            .Take(amount.HasValue ? 2000 : take)   // widen when filtering locally by amount
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.CreatedAt, Party = i.Party.Name,
                i.GrandTotal, i.PaidNowAmount, i.IsCredit, i.Status, i.ReplacedByInvoiceId,
                i.PaymentMode
            })
            .ToList();

        // Amount filter runs in memory over the widened list.
        if (amount.HasValue)
        {
            var wanted = amount.Value;
            // A bill matches on its total, its paid-now amount or its balance. For a bill of 500
            // with 200 paid now, typing 500, 200 or 300 all match, since 200 + 300 = 500.
            invoices = invoices.Where(i =>
                    i.GrandTotal == wanted || i.PaidNowAmount == wanted || i.PaidNowAmount + wanted == i.GrandTotal)
                .Take(take)   // restore the display cap after the wide local filter
                .ToList();
        }

        var ids = invoices.Select(i => i.Id).ToList();
        // Parts with an amount of zero or less are dropped in memory after loading. Each invoice
        // keeps its distinct modes, and these decide "Split" below.
        var modes = db.InvoicePaymentParts.AsNoTracking()
            .Where(p => p.SalesInvoiceId != null && ids.Contains(p.SalesInvoiceId.Value))
            .Select(p => new { Id = p.SalesInvoiceId!.Value, p.PaymentMode, p.Amount })
            .ToList()
            .Where(p => p.Amount > 0)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.Select(p => p.PaymentMode).Distinct().ToList());

        // "Paid later" = settlements recorded against the invoice, summed per invoice.
        var later = db.InvoiceSettlements
            .AsNoTracking()
            .Where(s => s.InvoiceType == VoucherType.SalesInvoice && ids.Contains(s.InvoiceId))
            .Select(s => new { s.InvoiceId, s.Amount })
            .ToList()
            .GroupBy(s => s.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Amount));

        // Numbers of the bills that replaced a cancelled one.
        var replacements = SalesNumbersOf(invoices
            .Where(i => i.Status == InvoiceStatus.Cancelled && i.ReplacedByInvoiceId.HasValue)
            .Select(i => i.ReplacedByInvoiceId!.Value));

        // PaidBy is chosen in this order: the invoice's own mode, then a single part mode, then
        // "Split" for several, then "Credit" or "Cash" from IsCredit. Paid adds later settlements
        // to the paid-now amount, so 200 + 150 gives 350, and Due is what is left of the total. ReplacedBy is filled only for cancelled
        // bills.
        return invoices.Select(i => new DayBillRow(
            Id: i.Id,
            Number: i.InvoiceNumber,
            CreatedAt: i.CreatedAt,
            Party: i.Party,
            PaidBy: i.PaymentMode != PaymentMode.Other
                ? PaidByName(i.PaymentMode)
                : modes.TryGetValue(i.Id, out var m) && m.Count > 0
                    ? (m.Count == 1 ? PaidByName(m[0]) : "Split")
                    : i.IsCredit ? "Credit" : "Cash",
            Total: i.GrandTotal,
            Due: Math.Max(0m, i.GrandTotal - i.PaidNowAmount - (later.TryGetValue(i.Id, out var lt) ? lt : 0)),
            Status: i.Status,
            ReplacedBy: i.ReplacedByInvoiceId.HasValue && replacements.TryGetValue(i.ReplacedByInvoiceId.Value, out var rn) ? rn : null
        )).ToList();
    }

    /// <summary>(bill count, grand total) for one day, counting only saved bills
    /// that were not replaced by another bill.</summary>
    public (int Count, decimal Total) DaySalesTotal(DateTime day)
    {
        using var db = _factory.CreateDbContext();
        var start = day.Date;
        var end = start.AddDays(1).AddTicks(-1);
        var rows = SalesQuery(db, start, end, null, SalesListScope.All)
            .Where(i => i.Status == InvoiceStatus.Active && i.ReplacedByInvoiceId == null)
            .Select(i => i.GrandTotal)
            .ToList();
        // Summing an empty list gives zero, so a day with no saved bills returns (0, 0).
        return (rows.Count, rows.Sum());
    }

    /// <summary>Reads a typed amount such as '₹1,234.50'; null unless it is a positive number.</summary>
    private static decimal? ParseAmount(string? text) =>
        decimal.TryParse(text?.Trim().Replace("₹", "").Replace(",", ""),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var amount) && amount > 0
            ? amount : null;

    /// <summary>
    /// Every mode not listed here, PaymentMode.None included, is shown as "Bank".
    /// </summary>
    private static string PaidByName(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "Cash",
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card",
        PaymentMode.Cheque => "Cheque",
        _ => "Bank"
    };

    /// <summary>Most recent sales invoices.</summary>
    public List<SalesInvoice> RecentSales(int take = 100)
    {
        using var db = _factory.CreateDbContext();
        // Party is included so the returned invoices still have a customer after the context is
        // disposed.
        return db.SalesInvoices.Include(i => i.Party)
            .OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>Full sales invoice with its lines, payment parts and printed serials.</summary>
    public SalesInvoice? GetSalesInvoice(int id)
    {
        using var db = _factory.CreateDbContext();
        var header = db.SalesInvoices.Include(i => i.Party)
            .Include(i => i.Items).ThenInclude(l => l.Item).ThenInclude(i => i!.PrimaryUnit)
            .Include(i => i.PaymentParts)
            .FirstOrDefault(i => i.Id == id);
        // The printed serials must be attached while db is still open, and only when the invoice
        // exists. The setter stores the pieces for each line in PendingSerials.
        if (header is not null)
            SerialService.AttachPrinted(db, header.Items, SerialMovementKind.Sold,
                l => l.Id, l => l.Item, (l, pieces) => l.PendingSerials = pieces);
        return header;
    }

    /// <summary>Saved sales invoices whose number or customer name contains the text,
    /// newest first.</summary>
    public List<SalesInvoice> SuggestSales(string text, int take = 10)
    {
        // A null text becomes empty, and empty text skips the filter below, so the newest saved
        // bills come back unfiltered.
        text = (text ?? "").Trim();
        using var db = _factory.CreateDbContext();
        var query = db.SalesInvoices.Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active);
        // Both sides are lowercased, so the match ignores case for the invoice number and the
        // customer name.
        if (text.Length > 0)
            query = query.Where(i => i.InvoiceNumber.ToLower().Contains(text.ToLower())
                                     || i.Party.Name.ToLower().Contains(text.ToLower()));
        return query.OrderByDescending(i => i.Id).Take(take).ToList();
    }
}
