/*
 * Builds read-only reports from the billing database: date-filtered ledger listings and
 * running-balance statements, a trial balance, stock positions, GSTR-1 JSON, a GSTR-2A model,
 * GSTR-3B totals, a composition-scheme turnover and levy summary, and a day book. Each method
 * opens its own short-lived context from the service's context factory and queries without
 * change tracking, so the service holds no state between calls and the methods can be called in
 * any order.
 * Filtering and simple grouping run in the query, while most GST bucketing, netting and rounding
 * happen in memory on the loaded rows. Credit and debit notes are netted against invoices by
 * negating their amounts before summing.
 */
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Ledgers, balances, stock movement, GST summary, day book, vehicle trip summary.</summary>
public partial class ReportService
{
    /// <summary>
    /// Lists one ledger's transactions, optionally bounded by date. Both bounds use the date part
    /// only and are inclusive, so from and to set to the same day return just that day. The query
    /// projects straight into LedgerEntryResult, with VoucherLabel shown as the voucher number. The
    /// date sort runs in memory on the loaded list and is stable, so entries on the same date keep
    /// the order the database returned them in.
    /// </summary>
    public async Task<List<LedgerEntryResult>> GetLedgerAsync(int ledgerId, DateTime? from, DateTime? to)
    {
        using var db = _factory.CreateDbContext();
        var q = db.LedgerTransactions.AsNoTracking().Where(t => t.LedgerId == ledgerId);
        if (from.HasValue) q = q.Where(t => t.TransactionDate >= from.Value.Date);
        if (to.HasValue) q = q.Where(t => t.TransactionDate <= to.Value.Date);
        return (await q.Select(t => new LedgerEntryResult
        {
            TransactionDate = t.TransactionDate, VoucherType = t.VoucherType, VoucherNumber = t.VoucherLabel,
            Particulars = t.Particulars, DebitAmount = t.DebitAmount, CreditAmount = t.CreditAmount
        }).ToListAsync()).OrderBy(t => t.TransactionDate).ToList();
    }

    /// <summary>Running balance (DR+/CR-) for a ledger, ordered by date.</summary>
    public async Task<List<(DateTime Date, string Particular, decimal Dr, decimal Cr, decimal RunningBalance)>> GetLedgerStatementAsync(int ledgerId, DateTime? from, DateTime? to)
    {
        // Filters the same way as GetLedgerAsync but loads only the four fields the statement
        // needs.
        using var db = _factory.CreateDbContext();
        var q = db.LedgerTransactions.AsNoTracking().Where(t => t.LedgerId == ledgerId);
        if (from.HasValue) q = q.Where(t => t.TransactionDate >= from.Value.Date);
        if (to.HasValue) q = q.Where(t => t.TransactionDate <= to.Value.Date);
        var rows = await q.Select(t => new { t.TransactionDate, t.Particulars, t.DebitAmount, t.CreditAmount }).ToListAsync();
        // Sorting before the running total is required, because each balance depends on every
        // earlier row.
        var ordered = rows.OrderBy(r => r.TransactionDate).ToList();
        // The captured total is advanced inside the Select lambda, and ToList enumerates it
        // exactly once. For example, DR 100 gives 100, then CR 40 gives 60, then CR 80 gives -20,
        // which is a credit balance of 20. The balance starts at zero, so the opening balance and
        // transactions before from are not included.
        decimal run = 0;
        return ordered.Select(r => { run += r.DebitAmount - r.CreditAmount; return (r.TransactionDate, r.Particulars, r.DebitAmount, r.CreditAmount, run); }).ToList();
    }

    /// <summary>
    /// Closing balance of every active ledger up to asOf, or over all dates when asOf is null.
    /// </summary>
    public async Task<List<TrialBalanceRow>> GetTrialBalanceAsync(DateTime? asOf)
    {
        using var db = _factory.CreateDbContext();
        // Group is eager-loaded because its name is copied into each row.
        var ledgers = await db.Ledgers.AsNoTracking().Where(l => l.IsActive).Include(l => l.Group).ToListAsync();
        // The null check inside the predicate lets one query serve both the dated and the undated
        // case. Transactions of every ledger are loaded, and those of inactive ledgers are simply
        // never looked up.
        var txns = await db.LedgerTransactions.AsNoTracking()
            .Where(t => !asOf.HasValue || t.TransactionDate <= asOf.Value.Date)
            .Select(t => new { t.LedgerId, t.DebitAmount, t.CreditAmount }).ToListAsync();
        // Debit and credit totals per ledger id, keyed for lookup while walking the ledgers.
        var bals = txns.GroupBy(t => t.LedgerId).Select(g => new { g.Key, Dr = g.Sum(x => x.DebitAmount), Cr = g.Sum(x => x.CreditAmount) }).ToDictionary(x => x.Key);
        var rows = new List<TrialBalanceRow>();
        foreach (var l in ledgers)
        {
            // A ledger with no transactions leaves b null, and the null-coalescing below turns
            // that into zero balances.
            bals.TryGetValue(l.Id, out var b);
            // A positive net goes to DebitBalance and a negative one to CreditBalance as its
            // absolute value. For example, DR 500 and CR 800 give -300, so CreditBalance is 300
            // and DebitBalance is 0. The opening balance and its type are copied into their own
            // fields and are not part of this net.
            var signed = (b?.Dr ?? 0) - (b?.Cr ?? 0);
            rows.Add(new TrialBalanceRow { LedgerId = l.Id, LedgerName = l.Name, GroupName = l.Group.Name, OpeningBalance = l.OpeningBalance, Type = l.OpeningBalanceType,
                DebitBalance = signed >= 0 ? signed : 0, CreditBalance = signed < 0 ? -signed : 0 });
        }
        return rows;
    }

    /// <summary>
    /// Quantity on hand for each active item as of a date, or across all movements when asOf is
    /// null.
    /// </summary>
    public async Task<List<StockSummaryRow>> GetStockSummaryAsync(DateTime? asOf)
    {
        using var db = _factory.CreateDbContext();
        var items = await db.Items.AsNoTracking().Where(i => i.IsActive).Include(i => i.Unit).ToListAsync();
        // Net movement per item is summed in the query as in minus out.
        var movements = await db.StockMovements.AsNoTracking().Where(m => !asOf.HasValue || m.MovementDate <= asOf.Value.Date).GroupBy(m => m.ItemId).ToDictionaryAsync(g => g.Key, g => g.Sum(m => m.QuantityIn - m.QuantityOut));
        // Balance is the opening quantity plus the net movement, for example 10 opening, 5 in and
        // 8 out gives 7. Items with no movements show only their opening quantity.
        return items.Select(i => new StockSummaryRow { ItemId = i.Id, ItemName = i.Name, UnitSymbol = i.Unit.Symbol, IsBatchManaged = i.IsBatchManaged,
            OpeningQuantity = i.OpeningBalance, Balance = i.OpeningBalance + (movements.TryGetValue(i.Id, out var m) ? m : 0), ReorderLevel = i.ReorderLevel }).ToList();
    }

    /// <summary>GSTR-1 (outward supplies) for a month in the portal's JSON layout: B2B, B2CL, B2CS, CDNR and HSN summary.</summary>
    public async Task<string> GetGstr1Async(int year, int month, string financialYear)
    {
        // The month runs from the 1st to its last day. For February 2024, AddMonths and
        // AddDays(-1) give the 29th. Both ends are inclusive.
        using var db = _factory.CreateDbContext();
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        // Party is loaded for the GSTIN test and Item for its HSN. Invoices and notes are loaded
        // once and then reused by every section below.
        var invoices = await db.SalesInvoices.AsNoTracking().Where(i => i.InvoiceDate >= start && i.InvoiceDate <= end)
            .Include(i => i.Party).Include(i => i.Items).ThenInclude(l => l.Item).ToListAsync();
        var notes = await db.CreditNotes.AsNoTracking().Where(n => n.NoteDate >= start && n.NoteDate <= end)
            .Include(n => n.Party).Include(n => n.Items).ThenInclude(l => l.Item).ToListAsync();

        // B2B — invoices to GST-registered parties, grouped by recipient GSTIN.
        var b2b = invoices.Where(i => !string.IsNullOrWhiteSpace(i.Party?.Gstin)).GroupBy(i => i.Party!.Gstin!).Select(g => new
        {
            ctin = g.Key,
            inv = g.Select(i => new
            {
                inum = i.InvoiceNumber, idt = i.InvoiceDate.ToString("dd-MM-yyyy"), val = i.GrandTotal, pos = i.PlaceOfSupplyStateCode, rchrg = "N", inv_typ = "R",
                itms = i.Items.GroupBy(SalesRate).Select((rg, ix) => new
                {
                    num = ix + 1,
                    itm_det = new
                    {
                        rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)),
                        camt = Rounding.Money(rg.Sum(l => l.CgstAmount)), samt = Rounding.Money(rg.Sum(l => l.SgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount))
                    }
                }).ToList()
            }).ToList()
        }).ToList();

        // B2CL — unregistered parties, grouped by place of supply.
        var b2cl = invoices.Where(i => string.IsNullOrWhiteSpace(i.Party?.Gstin)).GroupBy(i => i.PlaceOfSupplyStateCode).Select(g => new
        {
            pos = g.Key,
            inv = g.Select(i => new
            {
                inum = i.InvoiceNumber, idt = i.InvoiceDate.ToString("dd-MM-yyyy"), val = i.GrandTotal,
                itms = i.Items.GroupBy(SalesRate).Select((rg, ix) => new
                {
                    num = ix + 1,
                    itm_det = new
                    {
                        rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)),
                        csamt = Rounding.Money(rg.Sum(l => l.CessAmount))
                    }
                }).ToList()
            }).ToList()
        }).ToList();

        // B2CS — unregistered supplies net of their credit notes, per place of supply and rate.
        var b2cs = invoices.Where(i => string.IsNullOrWhiteSpace(i.Party?.Gstin))
            .SelectMany(i => i.Items.Select(l => new { Pos = i.PlaceOfSupplyStateCode, Rt = SalesRate(l), Tx = l.Taxable, Ia = l.IgstAmount, Ca = l.CgstAmount, Sa = l.SgstAmount, Cs = l.CessAmount }))
            .Concat(notes.Where(n => IsUnregistered(n.Party?.Gstin))
                .SelectMany(n => n.Items.Select(l => new { Pos = n.PlaceOfSupplyStateCode, Rt = NoteRate(l), Tx = -l.Taxable, Ia = -l.IgstAmount, Ca = -l.CgstAmount, Sa = -l.SgstAmount, Cs = -l.CessAmount })))
            .GroupBy(x => new { x.Pos, x.Rt }).Select(g => new
            {
                pos = g.Key.Pos, rt = g.Key.Rt, txval = Rounding.Money(g.Sum(x => x.Tx)), iamt = Rounding.Money(g.Sum(x => x.Ia)),
                camt = Rounding.Money(g.Sum(x => x.Ca)), samt = Rounding.Money(g.Sum(x => x.Sa)), csamt = Rounding.Money(g.Sum(x => x.Cs))
            }).ToList();

        // CDNR — credit notes against registered parties.
        var cdnr = notes.Where(n => !IsUnregistered(n.Party?.Gstin)).GroupBy(n => n.Party!.Gstin!).Select(g => new
        {
            ctin = g.Key,
            nt = g.Select(n => new
            {
                ntty = "C", nt_num = n.NoteNumber, nt_dt = n.NoteDate.ToString("dd-MM-yyyy"), pos = n.PlaceOfSupplyStateCode, rchrg = "N", val = n.GrandTotal,
                itms = n.Items.GroupBy(NoteRate).Select((rg, ix) => new
                {
                    num = ix + 1,
                    itm_det = new
                    {
                        rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)),
                        camt = Rounding.Money(rg.Sum(l => l.CgstAmount)), samt = Rounding.Money(rg.Sum(l => l.SgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount))
                    }
                }).ToList()
            }).ToList()
        }).ToList();

        // HSN-wise summary across all outward supplies.
        var lines = invoices.SelectMany(i => i.Items.Select(l => new { l.Item.Hsn, l.Taxable, l.IgstAmount, l.CgstAmount, l.SgstAmount, l.CessAmount }))
            .Concat(notes.SelectMany(n => n.Items.Select(l => new { l.Item.Hsn, Taxable = -l.Taxable, IgstAmount = -l.IgstAmount, CgstAmount = -l.CgstAmount, SgstAmount = -l.SgstAmount, CessAmount = -l.CessAmount })));
        // Each HSN's taxable value and tax heads are summed first and rounded once, then rows are
        // ordered by HSN. Credit-note lines were negated above, so they reduce their HSN's totals.
        var hsn = lines.GroupBy(l => l.Hsn).Select(g => new GstSummaryRow(g.Key, Rounding.Money(g.Sum(x => x.Taxable)), Rounding.Money(g.Sum(x => x.CgstAmount)),
            Rounding.Money(g.Sum(x => x.SgstAmount)), Rounding.Money(g.Sum(x => x.IgstAmount)), Rounding.Money(g.Sum(x => x.CessAmount)))).OrderBy(r => r.Hsn).ToList();
        // The anonymous object's property names, such as b2b, ctin and txval, become the JSON keys
        // as written, because no naming policy is set. Line slabs are numbered from 1 in the order
        // their rates first appear. Dates are formatted dd-MM-yyyy, and rounding is applied to
        // summed groups rather than to single lines. A credit note of 200 taxable at one rate
        // against 1000 of B2CS supply in the same state and rate yields a txval of 800.
        return JsonSerializer.Serialize(new { b2b, b2cl, b2cs, cdnr, hsn });
    }

    /// <summary>Composition dealer scheme summary — turnover split by composition category with the flat levy.</summary>
    public async Task<List<CompositionSummaryRow>> GetCompositionSummaryAsync(DateTime from, DateTime to)
    {
        // Composition turnover and levy per category for an inclusive date range. Each credit note
        // is attributed to the category of the invoice it was raised against.
        using var db = _factory.CreateDbContext();
        // Items are needed for the collected CGST and SGST totals.
        var invoices = await db.SalesInvoices.AsNoTracking().Where(x => x.InvoiceDate >= from && x.InvoiceDate <= to).Include(x => x.Items).ToListAsync();
        // Notes are filtered in memory to those linked to a sales invoice. Notes without a link
        // never affect the summary.
        var notes = (await db.CreditNotes.AsNoTracking().Where(x => x.NoteDate >= from && x.NoteDate <= to).ToListAsync())
            .Where(n => n.AgainstSalesInvoiceId.HasValue).ToList();
        // Indexes the period's invoices by id. A note whose invoice falls outside the range is
        // dropped by the ContainsKey check below.
        var invoiceById = invoices.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        // Every invoice and every linked note becomes one entry of the same anonymous shape, so
        // both can be concatenated and grouped together. For the PetroleumCrude category only,
        // Sales also includes LevyOf applied to taxable plus cess. Note entries carry ItcToAddBack
        // as their returns and zero tax.
        var entries = invoices.Select(x => new
        {
            x.CompositionCategorySnapshot,
            Sales = x.TaxableAmount + x.CessTotal + (x.CompositionCategorySnapshot == CompositionCategory.PetroleumCrude
                ? CompositionTaxPolicy.LevyOf(x.TaxableAmount + x.CessTotal, x.CompositionCategorySnapshot) : 0),
            Returns = 0m,
            Cgst = x.Items.Sum(l => l.CgstAmount),
            Sgst = x.Items.Sum(l => l.SgstAmount)
        }).Concat(notes.Where(n => invoiceById.ContainsKey(n.AgainstSalesInvoiceId!.Value)).Select(n => new
        {
            CompositionCategorySnapshot = invoiceById[n.AgainstSalesInvoiceId!.Value].CompositionCategorySnapshot,
            Sales = 0m,
            Returns = n.ItcToAddBack,
            Cgst = 0m,
            Sgst = 0m
        }));
        // One row per category present in the entries. Categories with no invoices or notes in the
        // range produce no row.
        var rows = entries.GroupBy(x => x.CompositionCategorySnapshot).Select(g =>
        {
            var sales = Rounding.Money(g.Sum(x => x.Sales));
            var returns = Rounding.Money(g.Sum(x => x.Returns));
            // Turnover is rounded sales minus rounded returns, for example 10000 minus 1500 gives
            // 8500. The levy is then computed from that turnover by CompositionTaxPolicy, and the
            // row also reports the tax actually collected on invoice lines for comparison.
            var turnover = Rounding.Money(sales - returns);
            var levy = CompositionTaxPolicy.Levy(turnover, g.Key);
            return new CompositionSummaryRow(g.Key, CompositionTaxPolicy.CombinedRate(g.Key), sales, returns, turnover,
                levy.Cgst, levy.Sgst,
                Rounding.Money(g.Sum(x => x.Cgst)), Rounding.Money(g.Sum(x => x.Sgst)));
        }).OrderBy(x => x.Category).ToList();
        return rows;
    }

    /// <summary>HSN-wise GST summary for the given outward supplies.</summary>
    public async Task<List<GstSummaryRow>> GetHsnSummaryAsync()
    {
        // Has no date filter: every sales invoice and credit note in the database is included.
        using var db = _factory.CreateDbContext();
        var invoices = await db.SalesInvoices.AsNoTracking().Include(i => i.Items).ThenInclude(l => l.Item).ToListAsync();
        var notes = await db.CreditNotes.AsNoTracking().Include(n => n.Items).ThenInclude(l => l.Item).ToListAsync();
        // Credit-note amounts are negated so that they net against invoice lines of the same HSN.
        var lines = invoices.SelectMany(i => i.Items.Select(l => new { l.Item.Hsn, l.Taxable, l.IgstAmount, l.CgstAmount, l.SgstAmount, l.CessAmount }))
            .Concat(notes.SelectMany(n => n.Items.Select(l => new { l.Item.Hsn, Taxable = -l.Taxable, IgstAmount = -l.IgstAmount, CgstAmount = -l.CgstAmount, SgstAmount = -l.SgstAmount, CessAmount = -l.CessAmount })));
        // Groups by HSN, rounds each sum once, and orders by HSN, the same way as the HSN section
        // of GetGstr1Async.
        return lines.GroupBy(l => l.Hsn).Select(g => new GstSummaryRow(g.Key, Rounding.Money(g.Sum(x => x.Taxable)), Rounding.Money(g.Sum(x => x.CgstAmount)),
            Rounding.Money(g.Sum(x => x.SgstAmount)), Rounding.Money(g.Sum(x => x.IgstAmount)), Rounding.Money(g.Sum(x => x.CessAmount)))).OrderBy(r => r.Hsn).ToList();
    }

    /// <summary>GSTR-2A — the purchase (inward-supply) side of the month: every accepted purchase invoice / debit note,
    /// grouped the same way GSTR-1 groups supplies. Normally populated by uploading the portal's GSTR-2A JSON.</summary>
    public async Task<Gstr2aMonth> GetGstr2aAsync(int year, int month, string financialYear)
    {
        // Built from the purchase register and debit notes of the month rather than from sales.
        using var db = _factory.CreateDbContext();
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        var invoices = await db.PurchaseInvoices.AsNoTracking().Where(i => i.InvoiceDate >= start && i.InvoiceDate <= end)
            .Include(i => i.Party).Include(i => i.Items).ThenInclude(l => l.Item).ToListAsync();
        var notes = await db.DebitNotes.AsNoTracking().Where(n => n.NoteDate >= start && n.NoteDate <= end)
            .Include(n => n.Party).Include(n => n.Items).ThenInclude(l => l.Item).ToListAsync();
        // Only the header is filled here. The sections are assigned below.
        var filing = new Gstr2aMonth { Year = year, Month = month, FinancialYear = financialYear, ReturnType = "GSTR2A" };
        // Maps a state-code id to its Symbol for the B2C state label.
        var pos = await db.StateCodes.AsNoTracking().Select(s => new { s.Id, s.Symbol }).ToDictionaryAsync(s => s.Id, s => s.Symbol);

        // One entry per supplier GSTIN. InvoiceNumber, InvoiceDate and InvoiceValue come from the
        // group's first invoice, while the rate slabs sum lines from every invoice in the group,
        // grouped by GstRatePercent and numbered from 1.
        filing.B2b = invoices.Where(i => !string.IsNullOrWhiteSpace(i.Party?.Gstin)).GroupBy(i => i.Party!.Gstin!).Select(g => new Gstr2aB2bParty
        {
            Gstin = g.Key, InvoiceNumber = g.First().InvoiceNumber, InvoiceDate = g.First().InvoiceDate.ToString("dd-MM-yyyy"),
            InvoiceValue = g.First().GrandTotal,
            Rates = g.SelectMany(i => i.Items).GroupBy(l => l.GstRatePercent).Select((rg, ix) => new Gstr1RateSlab
            {
                Slab = ix + 1, RatePercent = rg.Key, Taxable = Rounding.Money(rg.Sum(l => l.Taxable)),
                Igst = Rounding.Money(rg.Sum(l => l.IgstAmount)), Cgst = Rounding.Money(rg.Sum(l => l.CgstAmount)),
                Sgst = Rounding.Money(rg.Sum(l => l.SgstAmount)), Cess = Rounding.Money(rg.Sum(l => l.CessAmount))
            }).ToList()
        }).ToList();

        // Suppliers without a GSTIN, grouped by place of supply. StateName falls back to the
        // numeric code as text when the code is not in the lookup. Each slab re-scans all lines of
        // the state group for its rate, so slab totals equal the per-rate sums across those
        // invoices.
        filing.B2c = invoices.Where(i => string.IsNullOrWhiteSpace(i.Party?.Gstin)).GroupBy(i => i.PlaceOfSupplyStateCode).Select(g => new Gstr2aB2cPos
        {
            PlaceOfSupplyStateCode = g.Key, StateName = pos.TryGetValue(g.Key, out var n) ? n : g.Key.ToString(),
            InvoiceCount = g.Count(), InvoiceValue = g.Sum(i => i.GrandTotal),
            Rates = g.SelectMany(i => i.Items.Select(l => new { Pos = i.PlaceOfSupplyStateCode, Rt = l.GstRatePercent }))
                .GroupBy(x => x.Rt).Select((rg, ix) => new Gstr1RateSlab
                {
                    Slab = ix + 1, RatePercent = rg.Key, Taxable = Rounding.Money(g.SelectMany(i => i.Items).Where(l => l.GstRatePercent == rg.Key).Sum(l => l.Taxable)),
                    Igst = Rounding.Money(g.SelectMany(i => i.Items).Where(l => l.GstRatePercent == rg.Key).Sum(l => l.IgstAmount)),
                    Cgst = Rounding.Money(g.SelectMany(i => i.Items).Where(l => l.GstRatePercent == rg.Key).Sum(l => l.CgstAmount)),
                    Sgst = Rounding.Money(g.SelectMany(i => i.Items).Where(l => l.GstRatePercent == rg.Key).Sum(l => l.SgstAmount)),
                    Cess = Rounding.Money(g.SelectMany(i => i.Items).Where(l => l.GstRatePercent == rg.Key).Sum(l => l.CessAmount))
                }).ToList()
        }).ToList();

        // Debit notes from suppliers with a GSTIN, one entry per GSTIN. The note header fields
        // come from the first note, and the slabs sum every note's lines. NoteType is always "C".
        filing.Cdnr = notes.Where(n => !string.IsNullOrWhiteSpace(n.Party?.Gstin)).GroupBy(n => n.Party!.Gstin!).Select(g => new Gstr2aCdnrParty
        {
            Gstin = g.Key, NoteType = "C", NoteNumber = g.First().NoteNumber, NoteDate = g.First().NoteDate.ToString("dd-MM-yyyy"),
            PlaceOfSupplyStateCode = g.First().PlaceOfSupplyStateCode, NoteValue = g.First().GrandTotal,
            Rates = g.SelectMany(n => n.Items).GroupBy(l => l.GstRatePercent).Select((rg, ix) => new Gstr1RateSlab
            {
                Slab = ix + 1, RatePercent = rg.Key, Taxable = Rounding.Money(rg.Sum(l => l.Taxable)),
                Igst = Rounding.Money(rg.Sum(l => l.IgstAmount)), Cgst = Rounding.Money(rg.Sum(l => l.CgstAmount)),
                Sgst = Rounding.Money(rg.Sum(l => l.SgstAmount)), Cess = Rounding.Money(rg.Sum(l => l.CessAmount))
            }).ToList()
        }).ToList();

        // Debit-note lines are negated so that they reduce their HSN's purchase totals.
        var lines = invoices.SelectMany(i => i.Items.Select(l => new { l.Item.Hsn, l.Taxable, l.IgstAmount, l.CgstAmount, l.SgstAmount, l.CessAmount }))
            .Concat(notes.SelectMany(n => n.Items.Select(l => new { l.Item.Hsn, Taxable = -l.Taxable, IgstAmount = -l.IgstAmount, CgstAmount = -l.CgstAmount, SgstAmount = -l.SgstAmount, CessAmount = -l.CessAmount })));
        // Same grouping, single rounding per sum, and ordering by HSN as the GSTR-1 HSN section.
        filing.HsnSummary = lines.GroupBy(l => l.Hsn).Select(g => new GstSummaryRow(g.Key, Rounding.Money(g.Sum(x => x.Taxable)), Rounding.Money(g.Sum(x => x.CgstAmount)),
            Rounding.Money(g.Sum(x => x.SgstAmount)), Rounding.Money(g.Sum(x => x.IgstAmount)), Rounding.Money(g.Sum(x => x.CessAmount)))).OrderBy(r => r.Hsn).ToList();
        // B2b, B2c, Cdnr and HsnSummary are all set before return, each as an empty list when
        // nothing matches.
        return filing;
    }

    /// <summary>Day Book — the day's vouchers across the whole ledger (vouchers + journal entries + cash/bank entries).</summary>
    public async Task<List<DayBookRow>> GetDayBookAsync(DateTime date)
    {
        // One summary row per voucher posted on the given day.
        using var db = _factory.CreateDbContext();
        var d = date.Date;
        // Matches the stored TransactionDate exactly against the date part of the argument.
        var txns = await db.LedgerTransactions.AsNoTracking().Where(t => t.TransactionDate == d).ToListAsync();
        // Maps ledger id to name so that voucher lines can show account names.
        var ledgers = await db.Ledgers.AsNoTracking().Select(l => new { l.Id, l.Name }).ToDictionaryAsync(l => l.Id, l => l.Name);

        // Display label per voucher type. Any type not listed falls back to its enum name.
        static string TypeLabel(VoucherType t) => t switch
        {
            VoucherType.Sales => "Sales", VoucherType.Purchase => "Purchase", VoucherType.Receipt => "Receipt",
            VoucherType.Payment => "Payment", VoucherType.Contra => "Contra", VoucherType.Journal => "Journal",
            VoucherType.DebitNote => "Debit Note", VoucherType.CreditNote => "Credit Note", VoucherType.PettyCash => "Petty Cash",
            VoucherType.LabourPayment => "Labour Payment", VoucherType.AccruedExpense => "Accrued Expense",
            VoucherType.PrepaidExpense => "Prepaid Expense", VoucherType.ProvisionExpense => "Provision",
            VoucherType.InterUnitTransfer => "Inter-Unit Transfer", VoucherType.DepreciationVoucher => "Depreciation Voucher",
            VoucherType.WriteOffVoucher => "Write-Off", VoucherType.AssetDisposalVoucher => "Asset Disposal", _ => t.ToString()
        };

        var rows = new List<DayBookRow>();

        // Group by each voucher (type + voucher id) to collect all its ledger lines.
        var voucherGroups = txns.GroupBy(t => (t.VoucherType, t.VoucherId));
        // All ledger lines sharing a type and voucher id form one voucher. The same id under two
        // types stays two separate rows.
        foreach (var vg in voucherGroups)
        {
            var debit = Rounding.Money(vg.Sum(t => t.DebitAmount));
            var credit = Rounding.Money(vg.Sum(t => t.CreditAmount));
            // Account names are listed once each and comma-separated. A line whose ledger id is
            // not in the lookup shows "?".
            var debitAccounts = string.Join(", ", vg.Where(t => t.DebitAmount > 0).Select(t => ledgers.TryGetValue(t.LedgerId, out var n) ? n : "?").Distinct());
            var creditAccounts = string.Join(", ", vg.Where(t => t.CreditAmount > 0).Select(t => ledgers.TryGetValue(t.LedgerId, out var n) ? n : "?").Distinct());
            // VoucherNumber and Particulars are taken from the voucher's first line.
            rows.Add(new DayBookRow
            {
                Date = d,
                VoucherType = vg.Key.VoucherType,
                VoucherTypeLabel = TypeLabel(vg.Key.VoucherType),
                VoucherNumber = vg.First().VoucherLabel,
                VoucherId = vg.Key.VoucherId,
                DebitAccount = debitAccounts,
                CreditAccount = creditAccounts,
                DebitAmount = debit,
                CreditAmount = credit,
                Particulars = vg.First().Particulars
            });
        }
        // Sales come first, then Purchase, Receipt and Payment, then every other type, and within
        // each rank rows are ordered by voucher id.
        return rows.OrderBy(r => r.VoucherType == VoucherType.Sales ? 0 : r.VoucherType == VoucherType.Purchase ? 1 : r.VoucherType == VoucherType.Receipt ? 2 : r.VoucherType == VoucherType.Payment ? 3 : 4).ThenBy(r => r.VoucherId).ToList();
    }

    /// <summary>GSTR-3B summary — consolidates all outward supplies, ITC reversals, and liability for a month.</summary>
    public async Task<Gstr3bMonth> GetGstr3bAsync(int year, int month, string financialYear)
    {
        // The month's bounds are computed the same way as in GetGstr1Async, inclusive of the last
        // day.
        using var db = _factory.CreateDbContext();
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);

        // Tab 3.1 — outward taxable supplies (invoices and debit/credit notes), linked to their vouchers for month filtering.
        var sales = await db.SalesInvoices.AsNoTracking().Where(i => i.InvoiceDate >= start && i.InvoiceDate <= end).Include(i => i.Items).ToListAsync();
        // Credit notes are subtracted from the sales figures below.
        var salesNotes = await db.CreditNotes.AsNoTracking().Where(n => n.NoteDate >= start && n.NoteDate <= end).Include(n => n.Items).ToListAsync();
        var purchases = await db.PurchaseInvoices.AsNoTracking().Where(i => i.InvoiceDate >= start && i.InvoiceDate <= end).Include(i => i.Items).ThenInclude(l => l.Item).ToListAsync();
        var purchaseNotes = await db.DebitNotes.AsNoTracking().Where(n => n.NoteDate >= start && n.NoteDate <= end).Include(n => n.Items).ThenInclude(l => l.Item).ToListAsync();

        // Outward supply is invoices minus credit notes for each head. For example, IGST of 1800
        // on invoices and 360 on notes gives 1440. Taxable value comes from the document totals,
        // while the tax heads are summed from item lines.
        decimal taxable = sales.Sum(x => x.TaxableAmount) - salesNotes.Sum(x => x.TaxableAmount);
        decimal igst = sales.Sum(x => x.Items.Sum(l => l.IgstAmount)) - salesNotes.Sum(x => x.Items.Sum(l => l.IgstAmount));
        decimal cgst = sales.Sum(x => x.Items.Sum(l => l.CgstAmount)) - salesNotes.Sum(x => x.Items.Sum(l => l.CgstAmount));
        decimal sgst = sales.Sum(x => x.Items.Sum(l => l.SgstAmount)) - salesNotes.Sum(x => x.Items.Sum(l => l.SgstAmount));
        decimal cess = sales.Sum(x => x.Items.Sum(l => l.CessAmount)) - salesNotes.Sum(x => x.Items.Sum(l => l.CessAmount));

        // Tab 4 — ITC available from purchases (same treatment as purchase-side GSTR-2A).
        decimal itcIgst = purchases.Sum(x => x.Items.Sum(l => l.IgstAmount)) - purchaseNotes.Sum(x => x.Items.Sum(l => l.IgstAmount));
        // ITC is purchases minus debit notes per head, matching the netting used for GSTR-2A.
        decimal itcCgst = purchases.Sum(x => x.Items.Sum(l => l.CgstAmount)) - purchaseNotes.Sum(x => x.Items.Sum(l => l.CgstAmount));
        decimal itcSgst = purchases.Sum(x => x.Items.Sum(l => l.SgstAmount)) - purchaseNotes.Sum(x => x.Items.Sum(l => l.SgstAmount));
        decimal itcCess = purchases.Sum(x => x.Items.Sum(l => l.CessAmount)) - purchaseNotes.Sum(x => x.Items.Sum(l => l.CessAmount));

        // Tab 4(B) — ITC reversals (Purchase Return, Section 17(5), Credit Note) netted from eligible ITC.
        var reversals = await db.Set<Meltedex.Billing.Domain.ItcReversalEntry>().AsNoTracking().Where(r => r.ReversalDate >= start && r.ReversalDate <= end).ToListAsync();
        // The month's reversal entries are totalled per head and reported separately. They are not
        // subtracted from the ITC figures here.
        decimal revIgst = reversals.Sum(r => r.IgstAmount), revCgst = reversals.Sum(r => r.CgstAmount), revSgst = reversals.Sum(r => r.SgstAmount), revCess = reversals.Sum(r => r.CessAmount);

        // Every figure is rounded once at the end, after all netting.
        return new Gstr3bMonth
        {
            Year = year, Month = month, FinancialYear = financialYear,
            TaxableOutwardSuppliesTaxable = Rounding.Money(taxable),
            TaxableOutwardSuppliesIgst = Rounding.Money(igst),
            TaxableOutwardSuppliesCgst = Rounding.Money(cgst),
            TaxableOutwardSuppliesSgst = Rounding.Money(sgst),
            TaxableOutwardSuppliesCess = Rounding.Money(cess),
            ItcAvailableIgst = Rounding.Money(itcIgst),
            ItcAvailableCgst = Rounding.Money(itcCgst),
            ItcAvailableSgst = Rounding.Money(itcSgst),
            ItcAvailableCess = Rounding.Money(itcCess),
            ItcReversalIgst = Rounding.Money(revIgst),
            ItcReversalCgst = Rounding.Money(revCgst),
            ItcReversalSgst = Rounding.Money(revSgst),
            ItcReversalCess = Rounding.Money(revCess),
        };
    }
}
