/*
 * Validates a sales request, prices it through a stock plan, and posts the resulting invoice with
 * its serials, stock, ledger and payment splits; it also diagnoses batch-stock failures without
 * changing anything. All checks that can fail run before the first SaveChanges, so a rejected
 * request adds nothing to the context except audit entries. After the header save the invoice Id
 * exists, and serial, stock and ledger postings use it before a second save. Cloud firms take
 * their number from a reservation and later hand it to a deferral or queue the sale.
 */
using Meltedex.Billing.Core;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>The posting/allocation portion of a sale, without transaction management.</summary>
    private Result<SalesInvoice> PostNewSales(BillingDbContext db, SalesInvoiceRequest req, Company company, FinancialYear fy, CloudSalesCommandDeferral deferral = null)
    {
        // The scheme comes from the company's policy in force on the invoice date, so a back-dated
        // bill is judged by the scheme of that period.
        var policy = GstSchemePeriodPolicy.ForDocument(company, req.InvoiceDate);
        // Any scheme other than Regular sets this flag, which is passed on to BuildSalePlan.
        var vendorB2bSale = policy.GstScheme != Meltedex.Billing.Core.GstScheme.Regular;
        // A pharmacy takes whole quantities only; the first error
        // found ends the sale.
        var lineErr = NumericRules.ValidateInvoiceLines(req.Lines, company.BusinessType == BusinessType.Pharmacy, "item");
        if (lineErr != null) return Result<SalesInvoice>.Fail(lineErr);
        // A zero bill discount is allowed, so only a negative or malformed amount fails here.
        var discErr = NumericRules.ValidateMoney(req.BillDiscount, "Bill discount", allowZero: true);
        if (discErr != null) return Result<SalesInvoice>.Fail(discErr);
        // The paid-now amount is optional and is checked only when the request supplies it.
        if (req.PaidNowAmount is decimal uiPart)
        {
            var partErr = NumericRules.ValidateMoney(uiPart, "Paid-now amount", allowZero: true);
            if (partErr != null) return Result<SalesInvoice>.Fail(partErr);
        }

        var party = db.Parties.Find(req.PartyId);
        if (party == null) return Result<SalesInvoice>.Fail("Select a customer.");
        // A null phone counts as empty, so only a supplied number longer than 30 characters after
        // trimming is rejected.
        if ((req.CustomerPhone ?? "").Trim().Length > 30)
            return Result<SalesInvoice>.Fail("Mobile number is too long. Keep it within 30 characters.\nमोबाइल नंबर 30 अक्षरों के भीतर रखें।");

        // For Composition, a non-system customer with no place of supply on either the request or
        // the party is rejected rather than treated as local.
        if (policy.GstScheme == GstScheme.Composition && !party.IsSystem && string.IsNullOrWhiteSpace(req.PlaceOfSupplyStateCode) && string.IsNullOrWhiteSpace(party.StateCode))
            return Result<SalesInvoice>.Fail("Select the place of supply for this customer. It cannot be assumed local for a Composition sale.");

        // The place of supply falls back from the request to the party and then to the company
        // state. For example, with both of the first two blank on a Regular sale, the company
        // state is used.
        var supplyState = string.IsNullOrWhiteSpace(req.PlaceOfSupplyStateCode) ? party.StateCode : req.PlaceOfSupplyStateCode;
        if (string.IsNullOrWhiteSpace(supplyState)) supplyState = company.StateCode;
        var taxType = TaxRules.Determine(company.StateCode, supplyState);
        if (policy.GstScheme == GstScheme.Composition && taxType == TaxType.InterState)
            return Result<SalesInvoice>.Fail("A Composition firm cannot make an inter-state outward supply. Change the customer/place of supply or review the firm's GST scheme.");

        // The payment-account and template JSON are read from the stored company row without
        // tracking, not from the company object passed in.
        var paymentAccounts = db.Companies.AsNoTracking().Where(c => c.Id == company.Id)
            .Select(c => new { c.PaymentAccountsJson, c.InvoiceTemplateJson }).FirstOrDefault();
        var paymentAccount = BillPaymentAccount(paymentAccounts?.PaymentAccountsJson, paymentAccounts?.InvoiceTemplateJson, req);
        if (!paymentAccount.Success) return Result<SalesInvoice>.Fail(paymentAccount.Error);

        // For credit bills, CreditDays is stored only when the clamped request value differs from
        // the party default. For example, a request of -3 becomes 0 and is kept only if the
        // party's default is not 0; in every other case it is null.
        var invoice = new SalesInvoice
        {
            PaymentAccountJson = paymentAccount.Value, InvoiceDate = req.InvoiceDate, PartyId = party.Id,
            FinancialYearId = fy.Id, PlaceOfSupplyStateCode = supplyState, TaxType = taxType,
            GstSchemeSnapshot = policy.GstScheme,
            FirmGstinSnapshot = policy.GstScheme == GstScheme.Unregistered ? "" : policy.Gstin,
            CompositionCategorySnapshot = policy.GstScheme == GstScheme.Composition ? policy.CompositionCategory : CompositionCategory.None,
            CustomerPhone = CleanSnapshot(req.CustomerPhone) ?? CleanSnapshot(party.Phone),
            BillingAddress = CleanSnapshot(req.BillingAddress) ?? CleanSnapshot(party.Address),
            ShippingAddress = CleanSnapshot(req.ShippingAddress) ?? CleanSnapshot(req.BillingAddress) ?? CleanSnapshot(party.Address),
            Status = InvoiceStatus.Active, PaymentMode = req.PaymentMode,
            IsCredit = req.IsCredit,
            CreditDays = req.IsCredit ? req.CreditDays.HasValue ? Math.Max(0, req.CreditDays.Value) != party.CreditDays ? Math.Max(0, req.CreditDays.Value) : null : null : null,
            Narration = req.Narration, CreatedAt = _clock.Now, CreatedBy = _session.CurrentUser?.Username
        };
        // Pure plan first — stock is read but NOT deducted, so a stock failure below
        // leaves the context untouched (no phantom inserted batches).
        var planR = BuildSalePlan(db, req, company, party, taxType, vendorB2bSale);
        // A failed plan returns before anything is added to the context.
        if (!planR.Success) return Result<SalesInvoice>.Fail(planR.Error);
        var plan = planR.Value;
        // The first '|' segment of the reviewed signature is compared with the allocation
        // signature. A mismatch there reports a batch-split change; otherwise only pricing
        // differs.
        if (!string.IsNullOrEmpty(req.ExpectedPlanSignature) && req.ExpectedPlanSignature != plan.Signature)
            return Result<SalesInvoice>.Fail(
                req.ExpectedPlanSignature.Split('|')[0] != plan.AllocationSignature
                    ? "ALLOCATION_CHANGED: the available batch stock changed since you reviewed this bill — please check the split and try again.\nबैच स्टॉक बदल गया — बँटवारा दोबारा जाँचें।"
                    : "PRICING_CHANGED: the price changed since you reviewed this bill — please check the total and try again.\nभाव बदल गया — कुल जाँचें।");
        var pending = plan.Pending;
        var discounted = plan.Discounted;

        // Each sale made with no MRP ceiling gets its own audit entry. When no reason is supplied,
        // the entry records "authorised override".
        foreach (var ov in plan.Overrides)
            _audit.Add(db, "Override", "SalesInvoice", ov.Item.ItemCode,
                "Sold with NO MRP ceiling — " + ov.Item.ItemName +
                (string.IsNullOrWhiteSpace(ov.BatchNumber) ? "" : $", batch {ov.BatchNumber}") +
                $", qty {ov.Qty:0.###} @ ₹{ov.Rate:0.00}. Reason: " +
                (string.IsNullOrWhiteSpace(req.MissingMrpOverrideReason) ? "authorised override" : req.MissingMrpOverrideReason) +
                $". User: {_session.CurrentUser?.Username ?? "?"}");

        // Bill-specific GST override (Item Master untouched), audited once per item and slab.
        foreach (var ov in pending.Where(p => p.AppliedTaxSlabId != p.Item.TaxSlabId)
                     .GroupBy(p => new { p.Item.Id, p.AppliedTaxSlabId }).Select(g => g.First()))
            _audit.Add(db, "Override", "SalesInvoice", ov.Item.ItemCode,
                $"Bill-specific GST changed for {ov.Item.ItemName}: {ov.Item.TaxSlab?.Name ?? $"slab {ov.Item.TaxSlabId}"} -> {ov.AppliedTaxSlabName}. Item Master was not changed. " +
                $"User: {_session.CurrentUser?.Username ?? "?"}");
        // The pending and discounted lists are read by the same index, so the plan must return
        // them in the same order and with the same length.
        for (int i = 0; i < pending.Count; i++)
        {
            var p = pending[i];
            var dt = discounted[i];
            // The line discount is the quantity times the rate times the percent, rounded as
            // money. For example, 2 × 50 at 10% gives 10.00. The share of the bill discount comes
            // separately from the plan.
            invoice.Items.Add(new SalesInvoiceItem
            {
                ItemId = p.Item.Id, Quantity = p.Qty, UnitId = p.Item.PrimaryUnitId, HsnCode = p.Item.HsnCode,
                DisplayQuantity = p.DisplayQty, DisplayUnit = p.DisplayUnit, DisplayRate = p.DisplayRate,
                DisplayMrp = p.DisplayMrp, BaseUnitsPerDisplayUnit = p.DisplayFactor,
                BatchNumber = p.BatchNumber, BatchExpiry = p.BatchExpiry,
                BatchId = p.BatchId, Rate = p.Rate, SalePriceTaxMode = p.Mode,
                DiscountPercent = p.DiscountPercent,
                DiscountAmount = Rounding.Money(p.Qty * p.Rate * p.DiscountPercent / 100m),
                AllocatedBillDiscount = dt.DiscountShare,
                Taxable = dt.Tax.Taxable, CgstRate = dt.Tax.CgstRate, SgstRate = dt.Tax.SgstRate, IgstRate = dt.Tax.IgstRate, CessRate = dt.Tax.CessRate,
                CgstAmount = dt.Tax.CgstAmount, SgstAmount = dt.Tax.SgstAmount, IgstAmount = dt.Tax.IgstAmount, CessAmount = dt.Tax.CessAmount,
                CompositionTurnover = policy.GstScheme == GstScheme.Composition ? CompositionTaxPolicy.IncludedTurnover(policy.CompositionCategory, p.Item, dt.Tax.Taxable) : 0,
                LineTotal = dt.Tax.LineTotal, CreatedAt = _clock.Now
            });
        }

        // Resolve serial selections BEFORE saving (assert IN_STOCK, no duplicates):
        // a failure here leaves the context untouched — nothing half-saved.
        var seenSerials = new HashSet<int>();
        // The invoice is new, so its items are in the order they were just added, and index i
        // still matches pending[i].
        var lineItems = invoice.Items.ToList();
        for (int i = 0; i < pending.Count; i++)
        {
            var p = pending[i];
            // Lines for items that are not serial-tracked and have no selected serials are
            // skipped; all other lines must pass PrepareOutward.
            if (p.Item.SerialTracking == SerialTracking.None
                && (p.Serials == null || p.Serials.Count == 0)) continue;
            // The seenSerials set is shared across all lines, so the same serial picked on two
            // lines of one bill is caught here.
            var prep = SerialService.PrepareOutward(db, p.Item, p.Serials, p.Qty, seenSerials);
            if (!prep.Success) return Result<SalesInvoice>.Fail(prep.Error);
            lineItems[i].PendingSerials = prep.Value; // RecordOutward runs after the header save
        }

        // The bill discount must be set before ComputeTotals so that the header totals include it.
        invoice.BillDiscount = plan.BillDiscount;
        ComputeTotals(invoice);
        if (invoice.GstSchemeSnapshot == GstScheme.Composition)
        {
            // The Composition turnover is the rounded sum of the per-line included turnover. The
            // levy is then computed on that total, and its second and third parts become the CGST
            // and SGST amounts.
            invoice.CompositionTurnover = Meltedex.Billing.Core.Rounding.Money(invoice.Items.Sum(i => i.CompositionTurnover));
            var levy = CompositionTaxPolicy.Levy(invoice.CompositionTurnover, invoice.CompositionCategorySnapshot);
            invoice.CompositionCgstAmount = levy.Item2; invoice.CompositionSgstAmount = levy.Item3;
        }
        // The request's split, paid-now amount and credit flag are resolved against the computed
        // grand total.
        var partsR = ResolvePaymentParts(req.PaymentParts, req.PaidNowAmount, req.IsCredit, req.PaymentMode, invoice.GrandTotal);
        if (!partsR.Success) return Result<SalesInvoice>.Fail(partsR.Error);
        var accounts = BillMoneyAccounts.ForSale(db, req.UpiLedgerId, invoice.PaymentAccountJson, paymentAccounts?.PaymentAccountsJson);
        if (!accounts.Success) return Result<SalesInvoice>.Fail(accounts.Error);
        foreach (var part in partsR.Value)
            invoice.PaymentParts.Add(new InvoicePaymentPart { PaymentMode = part.PaymentMode, Amount = part.Amount, LedgerId = BillMoneyAccounts.ForPart(part.PaymentMode, accounts.Value), CreatedAt = _clock.Now });
        // The paid-now amount is recalculated from the accepted parts and replaces the request's
        // value.
        invoice.PaidNowAmount = invoice.PaymentParts.Sum(p => p.Amount);
        // With one part, its mode is used; with several, the mode is Other; with none, the
        // request's mode is kept.
        invoice.PaymentMode = invoice.PaymentParts.Count == 1 ? invoice.PaymentParts.Single().PaymentMode
            : invoice.PaymentParts.Count > 1 ? PaymentMode.Other : req.PaymentMode;
        // The credit flag is derived from the balance, not from the request. For example, a total
        // of 100.00 with 99.99 paid leaves 0.01, which is above the 0.005 tolerance, so the bill
        // is credit.
        var balanceDue = Rounding.Money(invoice.GrandTotal - invoice.PaidNowAmount);
        invoice.IsCredit = balanceDue > 0.005m;   // all payment modes together may settle the bill
        // Cash Sale (the single walk-in customer) must never leave a balance hanging — it
        // accumulates across unrelated bills and can't be settled by letter. Force full payment.
        if (invoice.IsCredit && (party.IsSystem || party.Name == "Cash Sale · नकद ग्राहक"))
            return Result<SalesInvoice>.Fail(
                "The walk-in customer cannot keep a balance due — collect the full bill or choose a named customer.\nनकद ग्राहक पर बाकी नहीं रख सकते — पूरा भुगतान लें या ग्राहक का नाम चुनें।");

        // Cloud firms take a reserved number and a sync id from the cloud service; other firms
        // take the next local Sales number with the INV prefix.
        bool isCloudSale = _cloud.IsActive(db);
        CloudSalesNumberReservation salesReservation = null;
        if (isCloudSale)
        {
            var numberResult = _cloud.NextNumber(db, fy);
            if (!numberResult.Success) return Result<SalesInvoice>.Fail(numberResult.Error);
            salesReservation = numberResult.Value;
            invoice.InvoiceNumber = salesReservation.Number;
            invoice.CloudDocumentSyncId = salesReservation.InvoiceSyncId;
        }
        else
            invoice.InvoiceNumber = _numbers.Next(db, fy.Id, VoucherType.SalesInvoice, "INV");

        db.SalesInvoices.Add(invoice);
        // This first save assigns the invoice and line ids that the serial, stock and ledger
        // postings refer to.
        db.SaveChanges(); // get the invoice id for movements
        // Only lines with prepared serials record movements, each tagged with the invoice, the
        // line, the number and the party name.
        foreach (var li in invoice.Items.Where(r => r.PendingSerials != null && r.PendingSerials.Count > 0))
            _serials.RecordOutward(db, li.PendingSerials, SerialMovementKind.Sold, SerialStatus.Sold,
                invoice.InvoiceDate, invoice.Id, li.Id, invoice.InvoiceNumber, party.Name);

        // Stock and ledger postings run after the serials and are saved together.
        PostSalesStock(db, invoice);
        PostSalesLedger(db, invoice, party);
        db.SaveChanges();

        // Cloud firms: after the local stock/ledger work, either hand the number reservation
        // to the caller's deferral or queue the sale for the server right away.
        if (isCloudSale && deferral != null) deferral.Reservation = salesReservation;
        else if (isCloudSale)
        {
            // A queueing failure is returned as a failed result; on success, the queued record is
            // saved.
            var enqueued = _cloud.Enqueue(db, invoice, company, fy, salesReservation);
            if (!enqueued.Success) return Result<SalesInvoice>.Fail(enqueued.Error);
            db.SaveChanges();
        }
        return Result<SalesInvoice>.Ok(invoice);
    }

    // ---------------------------------------------------------------- diagnose (read-only)
    /// <summary>Explains why a sale would fail FEFO stock planning — without touching stock.</summary>
    public FefoDiagnostic DiagnoseSaleFailure(SalesInvoiceRequest req)
    {
        // The diagnosis uses its own context and never saves, so stock is only read.
        using var db = _factory.CreateDbContext();
        // The reserved quantities carry over between lines, so a later line of the same item is
        // planned against what earlier lines would consume.
        var reserved = new Dictionary<int, decimal>(); // simulated earlier lines of the same bill
        foreach (var line in req.Lines)
        {
            var item = db.Items.FirstOrDefault(i => i.Id == line.ItemId);
            // Missing items, services and items without batch tracking cannot fail FEFO planning,
            // so they are skipped.
            if (item == null || item.IsService || !item.TrackBatches) continue;
            _batches.PlanFefo(db, item, line, req.InvoiceDate, reserved, out var diag);
            // The first line that yields a diagnostic is returned; null means every line could be
            // planned.
            if (diag != null) return diag;
        }
        return null;
    }
}
