/*
 * Seeds an empty company with demo items, parties and transactions through the master, invoice and
 * voucher services. Load first uses a short-lived context to pass the sample-data write gate and
 * to check that no items exist, then requires an active company and financial year. It saves items
 * and parties, then reads them back to find their generated Ids by name prefix. It posts credit
 * and cash invoices, and finally a receipt and a payment against party ledgers, both through the
 * Cash ledger.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Seeds one company's books with a working set — items, customers, suppliers, and a
/// few sales, purchases, receipts and payments. It refuses to run if the company already has items.
/// </summary>
public class SampleDataService(IDbContextFactory<BillingDbContext> factory, MasterDataService master,
    InvoiceService invoices, VoucherService vouchers, IExecutionContext context, IBusinessClock clock)
{
    public Result Load()
    {
        // This context serves only the gate and the item check, and it is disposed before any
        // seeding starts.
        using (var db = factory.CreateDbContext())
        {
            var gate = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.SampleData);
            if (!gate.Success) return gate;
            // Any existing item stops the whole run, so a second call adds nothing.
            if (db.Items.Any()) return Result.Fail("Sample data skipped — items already exist.");
        }
        // This runs after the item check, so a company that already has items gets the skip
        // message even without an active year.
        if (context.CurrentCompany is null || context.CurrentFinancialYear is null)
            return Result.Fail("Sample data needs an active company and financial year.");

        var units = master.Units();
        // LINQ First throws when nothing matches, so the PCS and BOX units and the 12 and 18
        // percent slabs must already exist.
        var pcs = units.First(u => u.Symbol == "PCS").Id;
        var box = units.First(u => u.Symbol == "BOX").Id;
        var slabs = master.TaxSlabs();
        int Slab(decimal pct) => slabs.First(s => s.IgstRate == pct).Id;
        // Each call draws a fresh code from NextItemCode before saving, so codes follow call
        // order. Opening stock is dated today, and the reorder level is fixed at 50.
        void AddItem(string name, string hsn, int unitId, int slabId, decimal purchase, decimal sale,
            decimal openQty, decimal openVal, bool isService = false, string? rack = null,
            decimal mrp = 0m, SalePriceTaxMode mode = SalePriceTaxMode.Exclusive) =>
            master.SaveItem(new Item
            {
                ItemCode = master.NextItemCode(), ItemName = name, HsnCode = hsn,
                PrimaryUnitId = unitId, TaxSlabId = slabId, PurchaseRate = purchase, SaleRate = sale,
                Mrp = mrp, SalePriceTaxMode = mode,
                OpeningStockQty = openQty, OpeningStockValue = openVal,
                OpeningStockDate = clock.Today, ReorderLevel = 50, IsService = isService,
                RackLocation = rack,
            });

        // Opening value equals quantity times purchase rate, for example 500 × 8 = 4000, and for
        // the ream 100 × 220 = 22000.
        AddItem("Ball Pen (Blue)", "3926", pcs, Slab(18), 8, 12, 500, 4000, rack: "Rack 1-A", mrp: 18);
        AddItem("A4 Paper Ream", "4802", box, Slab(12), 220, 280, 100, 22000, rack: "गोदाम शेल्फ 2", mrp: 350);
        AddItem("Stapler", "8305", pcs, Slab(18), 90, 130, 60, 5400, rack: "Rack 1-B", mrp: 170);
        AddItem("Notebook 200pg", "4820", pcs, Slab(12), 35, 55, 300, 10500, rack: "Rack 2-A", mrp: 75);
        AddItem("Marker Pen", "9608", pcs, Slab(18), 15, 25, 400, 6000, rack: "Rack 1-A", mrp: 35);
        // MRP-inclusive item.
        AddItem("Namkeen Pack 200g", "2106", pcs, Slab(18), 85, 118, 150, 12750,
            rack: "Rack 1-C", mrp: 118, mode: SalePriceTaxMode.Inclusive);
        // An item the owner sells but hasn't stocked yet — no opening qty/value.
        AddItem("Demo Item Awaiting Stock", "3926", pcs, Slab(18), 10, 15, 0, 0, rack: "Rack 1-D", mrp: 20);
        // A service with no purchase rate, no opening stock and no rack.
        AddItem("Consulting Service", "9983", pcs, Slab(18), 0, 1000, 0, 0, isService: true);
        master.SaveParty(new Party { Name = "Sharma Stationers", PartyType = PartyType.Customer, StateCode = "27", Gstin = "27AABCU9603R1ZM", Address = "MG Road, Mumbai" });
        master.SaveParty(new Party { Name = "Gujarat Traders", PartyType = PartyType.Customer, StateCode = "24", Gstin = "24AACCM1234A1Z5", Address = "Ashram Road, Ahmedabad" });
        master.SaveParty(new Party { Name = "Kolkata Wholesale Supply", PartyType = PartyType.Supplier, StateCode = "19", Gstin = "19AAECS1234B1Z7", Address = "Burrabazar, Kolkata" });
        // This supplier has no GSTIN or address.
        master.SaveParty(new Party { Name = "Local Mfg Co", PartyType = PartyType.Supplier, StateCode = "27" });

        // The saved items and parties are read back because their Ids are only known after saving.
        // The limit of 2000 caps each list.
        var items = master.Items(take: 2000);
        var customers = master.Parties(type: PartyType.Customer, take: 2000);
        var suppliers = master.Parties(type: PartyType.Supplier, take: 2000);
        // These helpers take the first record whose name starts with the prefix, so every prefix
        // used below must match the intended record first.
        int Item(string name) => items.First(i => i.ItemName.StartsWith(name)).Id;
        int Cust(string n) => customers.First(c => c.Name.StartsWith(n)).Id;
        int Supp(string n) => suppliers.First(c => c.Name.StartsWith(n)).Id;

        // A couple of purchases (credit) and sales (credit).
        invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = Supp("Kolkata"), IsCredit = true, SupplierInvoiceNumber = "KWS/1201", Lines =
        {
            new() { ItemId = Item("Ball Pen"), Quantity = 200, Rate = 8 },
            new() { ItemId = Item("Marker"), Quantity = 100, Rate = 15 },
        } });
        // This purchase carries no supplier invoice number.
        invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = Supp("Local Mfg"), IsCredit = true, Lines =
        {
            new() { ItemId = Item("A4 Paper"), Quantity = 50, Rate = 220 },
            new() { ItemId = Item("Stapler"), Quantity = 30, Rate = 90 },
        } });
        invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = Cust("Sharma"), IsCredit = true, Lines =
        {
            new() { ItemId = Item("Ball Pen"), Quantity = 50, Rate = 12 },
            new() { ItemId = Item("Notebook"), Quantity = 20, Rate = 55, DiscountPercent = 5 },
        } });
        // These sales stay within stock: 10 reams against 100 opening plus 50 bought, and 5
        // staplers against 60 plus 30.
        invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = Cust("Gujarat"), IsCredit = true, Lines =
        {
            new() { ItemId = Item("A4 Paper"), Quantity = 10, Rate = 280 },
            new() { ItemId = Item("Stapler"), Quantity = 5, Rate = 130 },
        } });
        // One cash sale to the cash-sale customer.
        invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customers.First(c => c.Name == "Cash Sale · नकद ग्राहक").Id, IsCredit = false, Lines =
        {
            new() { ItemId = Item("Marker"), Quantity = 8, Rate = 25 },
        } });

        // A little money collected and paid back out.
        int cashId = master.BankCashLedgers().First(l => l.Name == "Cash").Id;
        // Ledger Ids are read from the database because the loaded party lists are not used for
        // them.
        var customerLedger = LedgerOfParty(Cust("Sharma"));
        var supplierLedger = LedgerOfParty(Supp("Kolkata"));
        // The receipt and the payment are each skipped when the party has no ledger, rather than
        // failing the load.
        if (customerLedger is not null)
            vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = clock.Today, BankCashLedgerId = cashId,
                AgainstLedgerId = customerLedger.Value, Amount = 500, Narration = "Part payment" });
        if (supplierLedger is not null)
            vouchers.CreatePayment(new PaymentVoucher { VoucherDate = clock.Today, BankCashLedgerId = cashId,
                AgainstLedgerId = supplierLedger.Value, Amount = 1000, Narration = "Part payment" });

        return Result.Ok();
    }

    /// <summary>
    /// Opens its own context and returns null when no party has this Id or when its LedgerId is
    /// null.
    /// </summary>
    private int? LedgerOfParty(int partyId)
    {
        using var db = factory.CreateDbContext();
        return db.Parties.Where(p => p.Id == partyId).Select(p => p.LedgerId).FirstOrDefault();
    }
}
