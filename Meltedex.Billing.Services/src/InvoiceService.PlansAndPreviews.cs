/*
 * Turns bill requests into priced plans, previews and posted documents. Sales pass through
 * BuildSalePlan, which both PreviewSale and the save path use to pick batches, compute per-line
 * GST, spread the bill discount and check the printed-MRP ceiling. ComputeTotals, PostSalesStock
 * and PostSalesLedger then write totals, stock movements and balanced ledger lines onto one
 * context, so one later save commits them together. On the purchase side, PreviewPurchase reuses
 * BuildPurchase, FindDuplicateSupplierBill flags a repeated supplier bill number, and
 * CreatePurchaseInvoice wraps the save in a transaction before writing the audit entry and queuing
 * a sync.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>Resolves, validates and prices a bill's lines — FEFO batches for batch items, the GST slab (or a chosen override) looked up from the database,
    /// and the printed-MRP ceiling on the final per-piece price. Read-only against <paramref name="db"/>.</summary>
    private Result<SalePlan> BuildSalePlan(BillingDbContext db, SalesInvoiceRequest req, Company company, Party party, TaxType taxType, bool isComposition)
    {
        // Created once per bill and passed to every PlanFefo call, so whatever it records for one
        // line carries over to later lines of the same bill.
        var bad = new Dictionary<int, decimal>();
        var pending = new List<PendingSalesLine>();
        var requestedQty = new Dictionary<int, decimal>();
        foreach (var line in req.Lines)
        {
            // First throws if the item id is not in the database, so an unknown item ends the plan
            // with an exception rather than a Result failure.
            var item = db.Items.Include(i => i.TaxSlab).Include(i => i.PrimaryUnit).Include(i => i.WholesalePriceTiers).First(i => i.Id == line.ItemId);
            var slab = item.TaxSlab;

            if (line.SalesTaxSlabOverrideId is int overrideSlabId)
            {
                // A document that charges no output GST has no slab to override, so any override
                // is refused rather than ignored.
                if (isComposition)
                    return Result<SalePlan>.Fail($"GST cannot be changed for {item.ItemName} because this document does not charge output GST.");
                var overrideSlab = db.TaxSlabs.AsNoTracking().FirstOrDefault(s => s.Id == overrideSlabId);
                if (overrideSlab == null)
                    return Result<SalePlan>.Fail($"The selected GST slab for {item.ItemName} is unavailable. Choose a configured GST rate again.");
                slab = overrideSlab;
            }

            var packCheck = PackUnitService.ValidateInput(item, line);
            if (!packCheck.Success) return Result<SalePlan>.Fail(packCheck.Error);

            // This compares the whole quantity requested so far on this bill for the item against
            // the item's total stock, before any batch split.
            var billQty = requestedQty.GetValueOrDefault(item.Id) + line.Quantity;
            requestedQty[item.Id] = billQty;
            if (!item.IsService && !AllowNegativeStock && item.CurrentStockQty < billQty)
                return Result<SalePlan>.Fail($"Insufficient stock for {item.ItemName} (have {item.CurrentStockQty}, need {billQty}).");

            // The default is one unbatched portion for the whole quantity; batch-tracked goods
            // replace it with the FEFO slices.
            var portions = new List<(int? BatchId, decimal Qty)> { (null, line.Quantity) };
            if (item is { TrackBatches: true, IsService: false })
            {
                var plan = _batches.PlanFefo(db, item, line, req.InvoiceDate, bad);
                if (!plan.Success) return Result<SalePlan>.Fail(plan.Error!);
                // Each FEFO slice becomes its own pending line, so one request line can turn into
                // several priced lines.
                portions = plan.Value!.Select(s => (BatchId: (int?)s.BatchId, Qty: s.Qty)).ToList();
            }

            var mode = item.SalePriceTaxMode;

            foreach (var (batchId, qty) in portions)
            {
                var mrp = item.Mrp;
                string? batchNo = null; DateTime? batchExp = null;
                if (batchId is int b)
                {
                    var batch = db.ItemBatches.First(x => x.Id == b);
                    // A batch's own MRP wins only when it is positive; otherwise the item MRP
                    // stays, so a zero here means both are missing.
                    if (batch.Mrp > 0) mrp = batch.Mrp;
                    batchNo = batch.BatchNumber;
                    batchExp = batch.ExpiryDate;
                }
                // A suggested tier rate is chosen on the request line's full quantity, not on this
                // batch slice's quantity.
                var pricingRate = line.PriceSource == SaleRateSource.AutomaticSuggestion
                    ? WholesalePricingService.SuggestedRate(item, line.Quantity, party.IsWholesale, mrp)
                    : line.Rate;
                // Composition lines still go through ComputeLine with zero rates, so the discount
                // and tax mode still shape the taxable amount.
                var computedTax = isComposition
                    ? _tax.ComputeLine(qty, pricingRate, line.DiscountPercent, taxType, 0m, 0m, 0m, 0m, mode)
                    : _tax.ComputeLine(qty, pricingRate, line.DiscountPercent, taxType, slab.CgstRate, slab.SgstRate, slab.IgstRate, slab.CessRate, mode);

                var packSnap = PackUnitService.Snapshot(item, line, mrp);
                // Suggested rates are per piece and are scaled to the display unit, e.g. 12.50 per
                // piece in a pack of 10 is shown as 125.00.
                var displayRate = line.PriceSource == SaleRateSource.AutomaticSuggestion ? PackUnitService.RoundRate(pricingRate * packSnap.BaseUnitsPerDisplayUnit) : packSnap.DisplayRate;
                // The display quantity is counted in packs, e.g. 30 pieces with a conversion
                // factor of 10 is shown as 3.
                pending.Add(new PendingSalesLine(item, qty, batchId, mode, pricingRate, line.DiscountPercent, computedTax, slab.Id, slab.Name, mrp, qty / packSnap.BaseUnitsPerDisplayUnit,
                    packSnap.DisplayUnit, displayRate, packSnap.DisplayMrp, packSnap.BaseUnitsPerDisplayUnit, batchNo, batchExp, line.ClientLineId, line.Serials));
            }
        }

        // The discount is rounded to money, and a negative value is clamped to zero.
        var discount = Math.Max(0m, Rounding.Money(req.BillDiscount));
        IReadOnlyList<TaxCalculationService.DiscountedLine> discounted;
        // Each entry in the result lines up by index with pending; the ceiling check and the
        // signatures below rely on that.
        try { discounted = _tax.ApplyBillDiscount(pending.Select(p => p.Tax).ToList(), discount, taxType); }
        catch (ArgumentOutOfRangeException) { return Result<SalePlan>.Fail("Discount is more than the bill amount.\nछूट बिल से ज़्यादा है।"); }

        var pfMrpSkipped = new List<PendingSalesLine>();
        for (var i = 0; i < pending.Count; i++)
        {
            var pl = pending[i];
            // Lines with no MRP skip the ceiling. Non-batch items pass silently. Batch items fail
            // unless the request allows a missing batch MRP, and they are then listed in the
            // skipped set.
            if (pl.Mrp <= 0)
            {
                if (pl.Item is { TrackBatches: true, IsService: false })
                {
                    if (!req.AllowMissingBatchMrp)
                        return Result<SalePlan>.Fail(
                            $"Batch MRP is missing — the maximum selling-price ceiling cannot be validated for {pl.Item.ItemName}" +
                            (string.IsNullOrWhiteSpace(pl.BatchNumber) ? "" : $" (Batch {pl.BatchNumber})") +
                            $". Enter the printed MRP, or an admin can authorise an override.\n{pl.Item.ItemName} की बैच MRP नहीं है — MRP भरें, या एडमिन ओवरराइड करे।");
                    pfMrpSkipped.Add(pl);
                }
                continue;
            }
            // The ceiling is tested after the bill discount, e.g. a line total of 1,050.00 for 10
            // pieces gives 105.00, which fails against an MRP of 100.00.
            var finalPerPieceRate = Rounding.Money(discounted[i].Tax.LineTotal / pl.Qty);
            // The half-paisa margin lets a price that rounds to exactly the MRP pass, while 100.01
            // against 100.00 fails.
            if (finalPerPieceRate > pl.Mrp + 0.005m)
                return Result<SalePlan>.Fail(
                    $"Final price ₹{finalPerPieceRate:0.00} cannot be above printed MRP ₹{pl.Mrp:0.00} for {pl.Item.ItemName}.\n" +
                    $"कुल भाव ₹{finalPerPieceRate:0.00}, {pl.Item.ItemName} की MRP ₹{pl.Mrp:0.00} से अधिक नहीं हो सकता।");
        }

        // Keyed only by item, batch ("-" when there is none) and quantity, e.g. "12:7:5;15:-:2.5".
        // The document signature adds rate, tax rates and final line total.
        var signature = string.Join(";", pending.Select(p => $"{p.Item.Id}:{p.BatchId?.ToString() ?? "-"}:{p.Qty:0.####}"));
        var documentSignature = string.Join(";", pending.Select((p, i) =>
            $"{p.Rate:0.####}:{p.Tax.CgstRate:0.####}:{p.Tax.SgstRate:0.####}:{p.Tax.IgstRate:0.####}:{p.Tax.CessRate:0.####}:{discounted[i].Tax.LineTotal:0.##}"));
        return Result<SalePlan>.Ok(new SalePlan(pending, discounted, discount, pfMrpSkipped, signature, documentSignature));
    }

    /// <summary>Side-effect-free preview of exactly what <see cref="CreateSalesInvoice"/> would total for these inputs — same
    /// pricing/FEFO/tax rules built through the same SalePlan, so the totals box shows the MRP/rate/GST actually applied to the bill.
    /// A preview the saved bill would refuse is NOT shown as approvable — it comes back as a failure carrying the same error
    /// the real save produces.</summary>
    public SalePreview PreviewSale(SalesInvoiceRequest req)
    {
        var company = _session.CurrentCompany;
        var fy = _session.CurrentFinancialYear;
        // These checks run before a context is opened, so an empty or out-of-period bill never
        // touches the database.
        if (company == null || fy == null) return SalePreview.Fail("No active company / financial year.");
        var periodError = GstSchemePeriodPolicy.NewDocumentError(company, req.InvoiceDate);
        if (periodError != null) return SalePreview.Fail(periodError);
        if (req.Lines.Count == 0) return SalePreview.Fail("Add at least one item.");

        using var db = _factory.CreateDbContext();
        var party = db.Parties.Find(req.PartyId);
        if (party == null) return SalePreview.Fail("Select a customer.");
        var taxTreatment = GstSchemePeriodPolicy.ForDocument(company, req.InvoiceDate);
        // A Composition sale needs a known destination, from the request or the customer's stored
        // state. System parties are exempt.
        if (taxTreatment.GstScheme == GstScheme.Composition && !party.IsSystem && string.IsNullOrWhiteSpace(req.PlaceOfSupplyStateCode) && string.IsNullOrWhiteSpace(party.StateCode))
            return SalePreview.Fail("Select the place of supply for this customer. It cannot be assumed local for a Composition sale.");
        // Any scheme other than Regular is priced without output GST.
        var isComposition = taxTreatment.GstScheme != GstScheme.Regular;
        var destinationState = string.IsNullOrWhiteSpace(req.PlaceOfSupplyStateCode) ? party.StateCode : req.PlaceOfSupplyStateCode;
        // With no place of supply and no customer state, the sale is treated as within the
        // company's own state.
        if (string.IsNullOrWhiteSpace(destinationState)) destinationState = company.StateCode;
        var taxType = TaxRules.Determine(company.StateCode, destinationState);
        // This runs after the tax type is known because only the state pair reveals an inter-state
        // supply.
        if (taxTreatment.GstScheme == GstScheme.Composition && taxType == TaxType.InterState)
            return SalePreview.Fail("A Composition firm cannot make an inter-state outward supply. Change the customer/place of supply or review the firm's GST scheme.");

        // Errors come back with the same wording the save path gives, so the preview fails exactly
        // where the save would.
        var plan = BuildSalePlan(db, req, company, party, taxType, isComposition);
        if (!plan.Success) return SalePreview.Fail(plan.Error!);
        var sp = plan.Value!;

        var lines = new List<SalePreviewLine>();
        for (var i = 0; i < sp.Pending.Count; i++)
        {
            var p = sp.Pending[i];
            // The discounted tax, not the pre-discount one, is what the preview shows per line.
            var final = sp.Discounted[i].Tax;
            lines.Add(new SalePreviewLine(p.ClientLineId, p.Item.Id, p.Item.ItemName, p.BatchNumber, p.BatchExpiry, p.Qty,
                p.DisplayQty, p.DisplayUnit, p.DisplayRate, p.Rate, p.Mrp, final.Taxable, final.CgstAmount, final.SgstAmount, final.IgstAmount, final.CessAmount, final.LineTotal));
        }

        // Printed totals braid — raw components summed first, rounded once, shown from the SAME SalePlan.
        var taxable = lines.Sum(l => l.Taxable);
        // This mirrors ComputeTotals, so the preview and the saved bill round the same sum the
        // same way.
        var cgst = lines.Sum(l => l.Cgst);
        var sgst = lines.Sum(l => l.Sgst);
        var igst = lines.Sum(l => l.Igst);
        var cess = lines.Sum(l => l.Cess);
        var (grand, ro) = Rounding.RoundInvoiceTotal(taxable + cgst + sgst + igst + cess);
        // Only the item/batch/quantity signature is returned; the document signature stays inside
        // the plan.
        return new SalePreview(true, null, lines, taxable, cgst, sgst, igst, cess, ro, grand, sp.Signature);
    }

    /// <summary>Side-effect-free preview of exactly what <see cref="CreatePurchaseInvoice"/> would total for these inputs, built through the
    /// same purchase builder the save uses. A preview the real save would refuse comes back as a failure — the same error the save
    /// produces — never as an approvable total.</summary>
    public PurchasePreview PreviewPurchase(PurchaseInvoiceRequest req)
    {
        var company = _session.CurrentCompany;
        var fy = _session.CurrentFinancialYear;
        if (company == null || fy == null) return PurchasePreview.Fail("No active company / financial year.");
        var periodError = GstSchemePeriodPolicy.NewDocumentError(company, req.InvoiceDate);
        if (periodError != null) return PurchasePreview.Fail(periodError);
        if (req.Lines.Count == 0) return PurchasePreview.Fail("Add at least one item.");

        using var db = _factory.CreateDbContext();
        // The built invoice is only read for its totals; this method never calls SaveChanges, and
        // the context is disposed on return.
        var built = BuildPurchase(db, req, company, fy, null, null, false);
        if (!built.Success) return PurchasePreview.Fail(built.Error!);
        var inv = built.Value!;
        var lines = inv.Items.Select(i => new PurchasePreviewLine(i.ItemId, i.Item?.ItemName ?? string.Empty, i.BatchNumber, i.BatchExpiry,
            i.Quantity, i.DisplayQuantity, i.DisplayUnit ?? string.Empty, i.DisplayRate, i.Rate, i.DisplayMrp, i.Taxable, i.CgstAmount, i.SgstAmount, i.IgstAmount, i.CessAmount, i.LineTotal)).ToList();
        return new PurchasePreview(true, null, lines, inv.TotalTaxable, inv.TotalCgst, inv.TotalSgst, inv.TotalIgst, inv.TotalCess, inv.RoundOff, inv.GrandTotal, inv.IsInputTaxCreditEligible, inv.TaxType);
    }

    // ---------------------------------------------------------------- totals

    /// <summary>Braid the printed totals once per document from atomic item components
    /// (GST GROUND RULE: never sum practical-rounded per-line values), THEN apply exact whole-rupee
    /// display round-off — never to per-line values, and never hiding a gap behind one line's discount.</summary>
    private static void ComputeTotals(SalesInvoice inv)
    {
        // Raw atomic components summed FIRST, rounded ONCE.
        inv.TotalTaxable = inv.Items.Sum(i => i.Taxable);
        // Each tax head is summed from unrounded line amounts, so per-line rounding never builds
        // up in the totals.
        inv.TotalCgst = inv.Items.Sum(i => i.CgstAmount);
        inv.TotalSgst = inv.Items.Sum(i => i.SgstAmount);
        inv.TotalIgst = inv.Items.Sum(i => i.IgstAmount);
        inv.TotalCess = inv.Items.Sum(i => i.CessAmount);
        var (grand, ro) = Rounding.RoundInvoiceTotal(inv.TotalTaxable + inv.TotalCgst + inv.TotalSgst + inv.TotalIgst + inv.TotalCess);
        inv.RoundOff = ro;       // never wrapped in Rounding.Money
        inv.GrandTotal = grand;
        // The words are taken from the rounded grand total, the figure the customer pays.
        inv.AmountInWords = AmountInWords.ToRupees(grand);
    }

    /// <summary>Stock totals AND per-batch quantities follow every posted line (sales never touch an
    /// item's price fields).</summary>
    private void PostSalesStock(BillingDbContext db, SalesInvoice inv)
    {
        foreach (var line in inv.Items)
        {
            var item = db.Items.First(i => i.Id == line.ItemId);
            // Services carry no stock, so they get neither a stock change nor a stock transaction.
            if (item.IsService) continue;
            item.CurrentStockQty -= line.Quantity;
            if (line.BatchId is int bId)
                db.ItemBatches.First(b => b.Id == bId).Quantity -= line.Quantity;
            // The value out is the line's taxable amount, after discounts, not quantity times the
            // list rate.
            db.StockTransactions.Add(new StockTransaction
            {
                ItemId = item.Id, TransactionDate = inv.InvoiceDate,
                TransactionType = VoucherType.SalesInvoice, ReferenceId = inv.Id, ReferenceNumber = inv.InvoiceNumber,
                QtyOut = line.Quantity, Rate = line.Rate, ValueOut = line.Taxable, CreatedAt = _clock.Now,
            });
        }
    }

    /// <summary>Ledger mirror of the invoice: payment and customer debited, output tax and sales credited, and any composition levy (debit expense, credit CGST/SGST payable). Same transaction as the stock.</summary>
    private void PostSalesLedger(BillingDbContext db, SalesInvoice inv, Party party)
    {
        var l = new LedgerPoster(db, VoucherType.SalesInvoice, inv.Id, inv.InvoiceNumber, inv.InvoiceDate, inv.FinancialYearId);
        // Payment now — each chosen method debits its own ledger (one part for a full cash/UPI/bank
        // sale, several for a split bill); the balance stays a debit on the customer.
        foreach (var part in EffectivePaymentParts(inv))
            l.Debit(BillMoneyAccounts.LedgerFor(db, part.PaymentMode, part.LedgerId), part.Amount, $"{PaymentModeLabel(part.PaymentMode)} · Sales Inv {inv.InvoiceNumber}");
        // When the payment covers the grand total, no customer debit is posted. E.g. a grand total
        // of 1,180 with 500 paid in cash posts cash 500 and customer 680.
        var balance = Rounding.Money(inv.GrandTotal - inv.PaidNowAmount);           // left due
        if (balance > 0) l.Debit(party.LedgerId, balance, $"Balance due · Sales Inv {inv.InvoiceNumber}");
        // Sales is credited with the taxable amount only; the tax heads are credited separately
        // below.
        l.Credit(LedgerId(db, "Sales"), inv.TotalTaxable, "Sales");
        // Intra-state bills credit CGST + SGST; inter-state bills credit IGST.
        if (inv.TaxType == TaxType.IntraState)
        { l.Credit(LedgerId(db, "Output CGST"), inv.TotalCgst, "Output CGST"); l.Credit(LedgerId(db, "Output SGST"), inv.TotalSgst, "Output SGST"); }
        else
            l.Credit(LedgerId(db, "Output IGST"), inv.TotalIgst, "Output IGST");
        // Composition levy — expense debited, both payables credited.
        var composition = Rounding.Money(inv.CompositionCgstAmount + inv.CompositionSgstAmount);
        // Composition levy lines post in pairs: a debit and two credits of equal total, so they
        // leave the balance unchanged.
        if (composition > 0)
        {
            l.Debit(LedgerId(db, "Composition GST Expense"), composition, $"Composition levy on {inv.InvoiceNumber}");
            l.Credit(LedgerId(db, "Composition CGST Payable"), inv.CompositionCgstAmount, "Composition CGST payable");
            l.Credit(LedgerId(db, "Composition SGST Payable"), inv.CompositionSgstAmount, "Composition SGST payable");
        }
        // The round-off line absorbs the gap between the whole-rupee grand total debited and the
        // exact components credited, so the entry can balance.
        l.RoundOff(LedgerId(db, "Round Off"), inv.RoundOff);
        // The whole document fails as a unit before SaveChanges ever runs.
        l.AssertBalanced();
    }

    // ---------------------------------------------------------------- purchase

    /// <summary>Cheap UX guard: the bill already entered for this supplier + supplier bill no.,
    /// across ALL financial years. Blank no. never matches.</summary>
    public (string InvoiceNumber, DateTime Date)? FindDuplicateSupplierBill(int partyId, string supplierBillNo)
    {
        // An invalid party id or a blank bill number returns no match without opening a context.
        if (partyId <= 0 || string.IsNullOrWhiteSpace(supplierBillNo)) return null;
        var suppNo = supplierBillNo.Trim();
        using var db = _factory.CreateDbContext();
        // Only Active bills count, so a cancelled bill with the same number is not reported; if
        // several match, any one is returned.
        var hit = db.PurchaseInvoices.AsNoTracking().FirstOrDefault(i =>
            i.PartyId == partyId && i.Status == InvoiceStatus.Active && i.SupplierInvoiceNumber == suppNo);
        return hit == null ? null : (hit.InvoiceNumber, hit.InvoiceDate);
    }

    /// <summary>Save a purchase bill with one explicit committed transaction — stock/ledger integrity failures roll back.</summary>
    public Result<PurchaseInvoice> CreatePurchaseInvoice(PurchaseInvoiceRequest req)
    {
        using var db = _factory.CreateDbContext();
        // The inner overload uses this same context, so all of its writes fall inside this
        // transaction.
        using var tx = db.Database.BeginTransaction();
        PurchaseInvoice? persisted = null;
        try
        {
            var result = CreatePurchaseInvoice(db, req, false);
            // A failure returns before Commit; disposing the uncommitted transaction rolls its
            // writes back.
            if (!result.Success) return result;
            tx.Commit();
            persisted = result.Value;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            // The exception text is passed through to the user's message.
            return Result<PurchaseInvoice>.Fail("Failed to save purchase: " + ex.Message);
        }
        // The audit entry and the sync signal come only after a successful commit, so a failed
        // save leaves neither.
        RecordPurchaseInvoicePost(persisted!);
        _syncSignal.QueueChanged();
        return Result<PurchaseInvoice>.Ok(persisted!);
    }

    /// <summary>
    /// The party name is empty when Party is not loaded; the total is formatted with two decimals
    /// and group separators.
    /// </summary>
    internal void RecordPurchaseInvoicePost(PurchaseInvoice invoice) =>
        _audit.Log("Post", nameof(PurchaseInvoice), invoice.InvoiceNumber,
            $"{invoice.Party?.Name} · ₹{invoice.GrandTotal:N2}");
}
