/*
 * Builds the stored form of a bill another installation sent: BuildReplayInvoice for a sale and
 * BuildReplayPurchase for a purchase. Every master the command names is found by its sync id
 * first, and a missing item, unit, batch or bank ends the build as a refusal before anything is
 * added to the context. The lines keep the sender's amounts as sent; the header totals are worked
 * out again from them. A sale's batches must already be here. A purchase brings its batches in: a
 * known batch takes the quantity, and a new one is stored under the sender's identity, which is
 * the only save a build makes.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>
    /// Builds an unsaved sale from the command. The header is filled first. Then each line resolves
    /// its item, unit and optional batch, and each payment part resolves its bank ledger. The first
    /// master that cannot be found returns a refusal, and the half-built invoice is dropped. The
    /// party is looked up with First, so the party must already be here: First throws when nothing
    /// matches.
    /// </summary>
    private CloudSalesReplayOutcome BuildReplayInvoice(BillingDbContext db, SalesInvoiceCommandV1 command,
        FinancialYear year, DateTime billDate, string firmGstin)
    {
        var party = db.Parties.First(x => x.SyncId == command.PartySyncId);
        var inv = new SalesInvoice
        {
            CloudDocumentSyncId = command.InvoiceSyncId, InvoiceNumber = command.InvoiceNumber,
            InvoiceDate = billDate, PartyId = party.Id, FinancialYearId = year.Id,
            PlaceOfSupplyStateCode = command.PlaceOfSupplyStateCode, TaxType = (TaxType)command.TaxType,
            GstSchemeSnapshot = (GstScheme)command.GstScheme, FirmGstinSnapshot = firmGstin,
            CompositionCategorySnapshot = (CompositionCategory)command.CompositionCategory,
            Narration = command.Narration, CustomerPhone = command.CustomerPhone,
            BillingAddress = command.BillingAddress, ShippingAddress = command.ShippingAddress,
            IsCredit = command.IsCredit, CreditDays = command.CreditDays,
            PaymentMode = (PaymentMode)command.PaymentMode, BillDiscount = command.BillDiscount.Value,
            PaidNowAmount = command.PaidNowAmount.Value,
            CompositionTurnover = command.CompositionTurnover.Value,
            CompositionCgstAmount = command.CompositionCgstAmount.Value,
            CompositionSgstAmount = command.CompositionSgstAmount.Value,
            PaymentAccountJson = command.PaymentAccountJson, Status = InvoiceStatus.Active,
            CreatedAt = _clock.Now, CreatedBy = "Cloud sync"
        };
        foreach (var line in command.Lines)
        {
            // Masters are matched only by their sync id. FirstOrDefault returns null when the
            // master has not arrived yet, which the next check turns into MasterUnknown.
            var item = db.Items.FirstOrDefault(x => x.SyncId == line.ItemSyncId);
            var unit = db.Units.FirstOrDefault(x => x.SyncId == line.UnitSyncId);
            if (item is null || unit is null)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "An item or unit on this bill has not arrived here yet.");
            int? batchId = null;
            // A line with no batch sync id stays unbatched, so BatchId is null.
            if (line.BatchSyncId is { } batchSync)
            {
                // The lookup needs both the sync id and this line's item. A batch that exists but
                // belongs to another item is therefore reported as BatchUnknown here, while the
                // purchase build reports that case as Malformed.
                var batch = db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSync && x.ItemId == item.Id);
                if (batch is null)
                    return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.BatchUnknown,
                        "A batch on this bill has not arrived here yet.");
                batchId = batch.Id;
            }
            // Every amount, rate and tax figure is copied from the sender's line, and none is
            // worked out again here. BatchExpiry becomes a DateTime at midnight of the sent date.
            inv.Items.Add(new SalesInvoiceItem
            {
                ItemId = item.Id, UnitId = unit.Id, BatchId = batchId, BatchNumber = line.BatchNumber,
                BatchExpiry = line.BatchExpiry?.ToDateTime(TimeOnly.MinValue), HsnCode = line.HsnCode,
                Quantity = line.Quantity.Value, Rate = line.Rate.Value,
                SalePriceTaxMode = (SalePriceTaxMode)line.SalePriceTaxMode,
                DiscountPercent = line.DiscountPercent.Value, DiscountAmount = line.DiscountAmount.Value,
                AllocatedBillDiscount = line.AllocatedBillDiscount.Value,
                DisplayQuantity = line.DisplayQuantity.Value, DisplayUnit = line.DisplayUnit,
                DisplayRate = line.DisplayRate.Value, DisplayMrp = line.DisplayMrp.Value,
                BaseUnitsPerDisplayUnit = line.BaseUnitsPerDisplayUnit.Value, Taxable = line.Taxable.Value,
                CgstRate = line.CgstRate.Value, SgstRate = line.SgstRate.Value, IgstRate = line.IgstRate.Value,
                CessRate = line.CessRate.Value, CgstAmount = line.CgstAmount.Value,
                SgstAmount = line.SgstAmount.Value, IgstAmount = line.IgstAmount.Value,
                CessAmount = line.CessAmount.Value, CompositionTurnover = line.CompositionTurnover.Value,
                LineTotal = line.LineTotal.Value, CreatedAt = _clock.Now
            });
        }
        // Payment parts are resolved only after every line has passed, so a missing bank is
        // reported only when no item, unit or batch was missing first.
        foreach (var payment in command.Payments)
        {
            var ledger = PaymentLedger(db, payment.LedgerSyncId);
            // The pattern matches only a result that exists and has Found false. A null result,
            // meaning the part named no ledger, passes and is stored with LedgerId null.
            if (ledger is { Found: false })
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "The bank named on this bill has not arrived here yet.");
            inv.PaymentParts.Add(new InvoicePaymentPart
            {
                PaymentMode = (PaymentMode)payment.PaymentMode, Amount = payment.Amount.Value,
                LedgerId = ledger?.Id, CreatedAt = _clock.Now
            });
        }
        // The refusal is None and the invoice is set, so this outcome is the one whose Posted is
        // true.
        return new CloudSalesReplayOutcome(CloudPostingRefusal.None, null, inv);
    }

    /// <summary>
    /// Works in two passes. The first resolves every line's masters and every payment ledger
    /// without touching the context. The second builds the invoice lines, storing any batch that is
    /// new here and adding each line's quantity to its batch. Header totals are then computed and
    /// must match the sender's grand total.
    /// </summary>
    private CloudPurchaseReplayOutcome BuildReplayPurchase(BillingDbContext db, PurchaseInvoiceCommandV1 command,
        FinancialYear year, Party party, DateTime purchaseDate, string firmGstin)
    {
        // Every master is found before any batch is stored, so a refusal leaves nothing behind.
        var resolved = new List<(PurchaseInvoiceLineV1 Line, Item Item, int UnitId, ItemBatch? Batch)>();
        // This first pass only reads. It collects each line with its item, unit id and any batch
        // already here, for use in the second pass.
        foreach (var line in command.Lines)
        {
            var item = db.Items.FirstOrDefault(x => x.SyncId == line.ItemSyncId);
            var unit = db.Units.FirstOrDefault(x => x.SyncId == line.UnitSyncId);
            if (item is null || unit is null)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "An item or unit on this purchase has not arrived here yet.");
            // The batch is looked up by sync id alone. A sync id that is not found leaves batch
            // null, and the second pass creates that batch.
            var batch = line.BatchSyncId is { } batchSync
                ? db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSync)
                : null;
            // A batch that is found but is tied to a different item is refused as Malformed, not
            // treated as new.
            if (batch is not null && batch.ItemId != item.Id)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                    "A batch on this purchase belongs to another item.");
            resolved.Add((line, item, unit.Id, batch));
        }
        // Parts are gathered into a list of their own because the invoice does not exist yet. The
        // list is then handed to the invoice as its PaymentParts.
        var parts = new List<InvoicePaymentPart>();
        foreach (var payment in command.Payments)
        {
            var ledger = PaymentLedger(db, payment.LedgerSyncId);
            if (ledger is { Found: false })
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "The bank named on this purchase has not arrived here yet.");
            parts.Add(new InvoicePaymentPart
            {
                PaymentMode = (PaymentMode)payment.PaymentMode, Amount = payment.Amount.Value,
                LedgerId = ledger?.Id, CreatedAt = _clock.Now
            });
        }

        // The Party navigation is set alongside PartyId. This gives later code, such as the totals
        // step, the party object itself.
        var inv = new PurchaseInvoice
        {
            CloudDocumentSyncId = command.InvoiceSyncId, InvoiceNumber = command.InvoiceNumber,
            InvoiceDate = purchaseDate, PartyId = party.Id, Party = party, FinancialYearId = year.Id,
            SupplierInvoiceNumber = command.SupplierInvoiceNumber,
            SupplierInvoiceDate = command.SupplierInvoiceDate?.ToDateTime(TimeOnly.MinValue),
            DeliveryChallanNumber = command.DeliveryChallanNumber,
            DeliveryChallanDate = command.DeliveryChallanDate?.ToDateTime(TimeOnly.MinValue),
            PlaceOfSupplyStateCode = command.PlaceOfSupplyStateCode, TaxType = (TaxType)command.TaxType,
            GstSchemeSnapshot = (GstScheme)command.GstScheme, FirmGstinSnapshot = firmGstin,
            IsReverseCharge = command.IsReverseCharge, IsInputTaxCreditEligible = command.IsInputTaxCreditEligible,
            PaymentMode = (PaymentMode)command.PaymentMode, IsCredit = command.IsCredit,
            CreditDays = command.CreditDays, Narration = command.Narration,
            PaidNowAmount = command.PaidNowAmount.Value, PaymentParts = parts, Status = InvoiceStatus.Active,
            CreatedAt = _clock.Now, CreatedBy = "Cloud sync"
        };
        // Each tuple element named known holds the batch found in the first pass, or null when
        // none was found.
        foreach (var (line, item, unitId, known) in resolved)
        {
            var batch = known;
            if (line.BatchSyncId is { } batchSync && batch is null)
            {
                // A batch first seen on this purchase is stored under the sender's identity; a
                // clash with a batch already here comes back to the caller as a failed save.
                batch = new ItemBatch
                {
                    ItemId = item.Id, SyncId = batchSync, BatchNumber = line.BatchNumber.Trim().ToUpperInvariant(),
                    ExpiryDate = line.BatchExpiry?.ToDateTime(TimeOnly.MinValue), Mrp = line.BatchMrp.Value,
                    CreatedAt = _clock.Now
                };
                // SaveChanges runs straight after the Add so the new batch has its stored Id
                // before the line below copies it into BatchId. The stored number is trimmed and
                // upper-cased, so " b12 " is saved as "B12", while the invoice line keeps the text
                // as sent.
                db.ItemBatches.Add(batch);
                db.SaveChanges();
            }
            // Stock is added for known and new batches alike, but never for service items. For
            // example, a known batch holding 40 with a line quantity of 10 ends at 50. For a new
            // batch this change comes after its save, so it waits for a later save.
            if (batch is not null && !item.IsService) batch.Quantity += line.Quantity.Value;
            // BatchNumber is kept only when the line names a batch sync id. SortOrder takes the
            // sender's line number, so lines keep their order.
            inv.Items.Add(new PurchaseInvoiceItem
            {
                ItemId = item.Id, UnitId = unitId, SortOrder = line.LineNumber, BatchId = batch?.Id,
                BatchNumber = line.BatchSyncId is null ? null : line.BatchNumber,
                BatchExpiry = line.BatchExpiry?.ToDateTime(TimeOnly.MinValue), HsnCode = line.HsnCode,
                Quantity = line.Quantity.Value, Rate = line.Rate.Value,
                DiscountPercent = line.DiscountPercent.Value, DiscountAmount = line.DiscountAmount.Value,
                DisplayQuantity = line.DisplayQuantity.Value, DisplayUnit = line.DisplayUnit,
                DisplayRate = line.DisplayRate.Value, DisplayMrp = line.DisplayMrp.Value,
                BaseUnitsPerDisplayUnit = line.BaseUnitsPerDisplayUnit.Value, Taxable = line.Taxable.Value,
                CgstRate = line.CgstRate.Value, SgstRate = line.SgstRate.Value, IgstRate = line.IgstRate.Value,
                CessRate = line.CessRate.Value, CgstAmount = line.CgstAmount.Value,
                SgstAmount = line.SgstAmount.Value, IgstAmount = line.IgstAmount.Value,
                CessAmount = line.CessAmount.Value, LineTotal = line.LineTotal.Value, CreatedAt = _clock.Now
            });
        }
        // The header totals come from the lines, as for a purchase entered here, and must give the
        // total the sender printed.
        ComputePurchaseTotals(inv);
        // Both sides go through Rounding.Money before the comparison. Only a difference that
        // survives that rounding refuses the purchase.
        if (Rounding.Money(inv.GrandTotal) != Rounding.Money(command.GrandTotal.Value))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.TotalsDisagree,
                "The stored lines do not add up to the total on the purchase.");
        return new CloudPurchaseReplayOutcome(CloudPostingRefusal.None, null, inv);
    }

    /// <summary>
    /// The ledger a payment part names by sync id: null when it names none, Found false when the
    /// ledger has not arrived here.
    /// </summary>
    private static (bool Found, int? Id)? PaymentLedger(BillingDbContext db, Guid? ledgerSyncId)
    {
        // A payment part with no ledger sync id gives null, meaning no ledger is named, which is
        // different from a named ledger that is missing.
        if (ledgerSyncId is not { } syncId) return null;
        // Projecting to int? makes FirstOrDefault return null when no row matches, where a plain
        // int would give 0.
        var id = db.Ledgers.Where(x => x.SyncId == syncId).Select(x => (int?)x.Id).FirstOrDefault();
        // When the ledger is missing, Found is false and Id is null. When it is found, Found is
        // true and Id is its key.
        return (id is not null, id);
    }
}
