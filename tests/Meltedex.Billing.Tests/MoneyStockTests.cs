/*
 * Tests the shop's money, stock and report services by building a fresh TestBooks for each test,
 * creating items, parties and bills through the Shop helpers, and then checking service results,
 * outstanding balances and raw ledger totals. Shop goes through the same services the app uses and
 * fails the test at once if any save is refused, so each test body only checks the behaviour it is
 * named for. Shop looks ids back up by name, so each item and party name must be unique within one
 * test's books. Balance reads ledger transactions directly, which lets tests check the double
 * entry behind a voucher rather than only the services' own totals.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Tests;

/// <summary>Small makers of the masters and bills the money, stock and report tests stand on.</summary>
internal static class Shop
{
    /// <summary>
    /// Creates an item with the PCS unit and the tax slab whose IgstRate equals gst, and returns
    /// its id. First throws if no such slab exists. Opening value is openQty × purchase, so the
    /// default 100 purchase with openQty 50 gives 5000. An opening date is set only when openQty is
    /// above zero.
    /// </summary>
    public static int Item(TestBooks books, string name, decimal gst = 18, decimal openQty = 0, decimal purchase = 100,
        decimal sale = 150, Action<Item>? shape = null)
    {
        var master = books.Get<MasterDataService>();
        var item = new Item
        {
            ItemCode = master.NextItemCode(), ItemName = name, HsnCode = "3926",
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(s => s.IgstRate == gst).Id,
            PurchaseRate = purchase, SaleRate = sale, OpeningStockQty = openQty, OpeningStockValue = openQty * purchase,
            OpeningStockDate = openQty > 0 ? books.Year.StartDate : null, ReorderLevel = 10,
        };
        // shape runs after every default has been set, so it can override any of them. The
        // stock-count test uses this to fix ItemCode to "PEN1".
        shape?.Invoke(item);
        var saved = master.SaveItem(item);
        Assert.True(saved.Success, saved.Error);
        // The id is found again by name among the first 2000 items rather than read from the save
        // result. A second item with the same name would make this return the first match.
        return master.Items(take: 2000).First(i => i.ItemName == name).Id;
    }

    /// <summary>
    /// Parties default to state code "27" and no GSTIN. That makes them unregistered, which the
    /// GST-credit test depends on.
    /// </summary>
    public static Party Party(TestBooks books, string name, PartyType type, string state = "27", string? gstin = null)
    {
        var master = books.Get<MasterDataService>();
        var saved = master.SaveParty(new Party { Name = name, PartyType = type, StateCode = state, Gstin = gstin });
        Assert.True(saved.Success, saved.Error);
        return master.Parties(take: 2000).First(p => p.Name == name);
    }

    /// <summary>
    /// Posts a credit sale with one line for each (item, qty, rate) tuple. A null date means today.
    /// The first test passes the year's start date so that bill is older for first-in-first-out
    /// settlement.
    /// </summary>
    public static SalesInvoice Sale(TestBooks books, Party party, DateTime? date, params (int Item, decimal Qty, decimal Rate)[] lines)
    {
        var request = new SalesInvoiceRequest { PartyId = party.Id, IsCredit = true, InvoiceDate = date ?? DateTime.Today };
        request.Lines.AddRange(lines.Select(l => new InvoiceLineInput { ItemId = l.Item, Quantity = l.Qty, Rate = l.Rate }));
        var saved = books.Get<InvoiceService>().CreateSalesInvoice(request);
        Assert.True(saved.Success, saved.Error);
        return saved.Value!;
    }

    /// <summary>
    /// Posts a credit purchase with the supplier's bill number. The supplier bill date is set to
    /// the invoice date, or to today when date is null.
    /// </summary>
    public static PurchaseInvoice Purchase(TestBooks books, Party party, DateTime? date, string supplierNo,
        params (int Item, decimal Qty, decimal Rate)[] lines)
    {
        var request = new PurchaseInvoiceRequest { PartyId = party.Id, IsCredit = true, InvoiceDate = date ?? DateTime.Today,
            SupplierInvoiceNumber = supplierNo, SupplierInvoiceDate = date ?? DateTime.Today };
        request.Lines.AddRange(lines.Select(l => new InvoiceLineInput { ItemId = l.Item, Quantity = l.Qty, Rate = l.Rate }));
        var saved = books.Get<InvoiceService>().CreatePurchaseInvoice(request);
        Assert.True(saved.Success, saved.Error);
        return saved.Value!;
    }

    /// <summary>
    /// Finds a seeded ledger by its exact name. First throws if the name is not present.
    /// </summary>
    public static int Ledger(TestBooks books, string name) => books.Get<MasterDataService>().Ledgers().First(l => l.Name == name).Id;
}

/// <summary>
/// Tests in the same xUnit collection never run in parallel with one another.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class MoneyStockTests
{
    [Fact]
    public void Money_received_against_two_open_bills_explicitly_and_first_in_first_out_leaves_the_right_outstanding()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen", openQty: 100);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        // The first bill is 10 × 100 = 1000 plus 18% GST = 1180. The second is 5 × 100 = 500 plus
        // 90 = 590.
        var first = Shop.Sale(books, customer, books.Year.StartDate, (pen, 10, 100));
        var second = Shop.Sale(books, customer, null, (pen, 5, 100));
        Assert.Equal(1180m, first.GrandTotal);
        var vouchers = books.Get<VoucherService>();
        var cash = Shop.Ledger(books, "Cash");
        var upi = Shop.Ledger(books, "UPI Collection · यूपीआई");
        // The receipt's 500 is split into 200 cash and 300 UPI, and the split matches Amount. It
        // is allocated wholly to the second bill, leaving 590 − 500 = 90 on it. No
        // BankCashLedgerId is given because the parts carry the ledgers.
        var split = vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = customer.LedgerId, Amount = 500 },
            allocations: [new BillAllocation(second.Id, 500)],
            paymentParts: [new() { LedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 200 },
                           new() { LedgerId = upi, PaymentMode = PaymentMode.Upi, Amount = 300 }]);
        Assert.True(split.Success, split.Error);
        // When the money comes in more than one mode, the voucher is expected to carry
        // PaymentMode.Other.
        Assert.Equal(PaymentMode.Other, split.Value!.PaymentMode);
        // This receipt has no allocations, so the test expects it to go to the oldest open bill
        // first: 1180 − 1000 leaves 180 on the first bill.
        var fifo = vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = customer.LedgerId,
            Amount = 1000, BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash });
        Assert.True(fifo.Success, fifo.Error);
        var settlements = books.Get<SettlementService>();
        var open = settlements.OutstandingOfParty(customer.Id);
        // Outstanding rows are expected oldest first. Together they give 180 + 90 = 270, which is
        // the receivable checked next.
        Assert.Equal([(first.Id, 180m), (second.Id, 90m)], open.Select(r => (r.InvoiceId, r.Balance)));
        Assert.Equal(270m, settlements.ReceivableOfLedger(customer.LedgerId));
    }

    /// <summary>
    /// Net balance of a ledger: the sum of debit minus credit over all its transactions. A positive
    /// result is a debit balance and a negative one a credit. The Sum runs in memory after
    /// AsEnumerable, over only the two amount columns.
    /// </summary>
    private static decimal Balance(TestBooks books, int ledgerId)
    {
        using var db = books.Db();
        return db.LedgerTransactions.Where(t => t.LedgerId == ledgerId).Select(t => new { t.DebitAmount, t.CreditAmount })
            .AsEnumerable().Sum(t => t.DebitAmount - t.CreditAmount);
    }

    /// <summary>
    /// The supplier bill is 10 × 100 + 18% = 1180. CashShortfall's first value matches the cash
    /// balance, and its second is the amount asked minus that balance.
    /// </summary>
    [Fact]
    public void Money_paid_to_a_supplier_settles_the_bill_and_a_cash_shortfall_is_told_first()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen");
        var supplier = Shop.Party(books, "Mehta Wholesale", PartyType.Supplier);
        var bill = Shop.Purchase(books, supplier, null, "MW-1", (pen, 10, 100));
        var vouchers = books.Get<VoucherService>();
        var cash = Shop.Ledger(books, "Cash");
        // With no cash moved yet the balance is 0, so paying 500 would leave a shortfall of 500.
        Assert.Equal((0m, 500m), vouchers.CashShortfall(cash, 500));
        // For the UPI ledger the test expects null, not a tuple.
        Assert.Null(vouchers.CashShortfall(Shop.Ledger(books, "UPI Collection · यूपीआई"), 500));
        var payment = new PaymentVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = supplier.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 500 };
        // An allocation of 2000 against a 500 voucher is expected to be refused.
        var over = vouchers.CreatePayment(payment, allocations: [new BillAllocation(bill.Id, 2000)]);
        Assert.False(over.Success);
        var paid = vouchers.CreatePayment(new PaymentVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = supplier.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 500 }, againstInvoiceId: bill.Id);
        Assert.True(paid.Success, paid.Error);
        // 1180 − 500 = 680 left payable after paying against the bill.
        Assert.Equal(680m, books.Get<SettlementService>().PayableOfLedger(supplier.LedgerId));
        Assert.Equal(-500m, Balance(books, cash));
        // After paying 500, cash stands at −500. Asking for 100 more gives 100 − (−500) = 600.
        Assert.Equal((-500m, 600m), vouchers.CashShortfall(cash, 100));
    }

    [Fact]
    public void A_journal_posts_when_debits_and_credits_agree_and_is_refused_otherwise()
    {
        using var books = new TestBooks();
        var vouchers = books.Get<VoucherService>();
        var rent = books.Get<ExpenseService>().CreateExpenseLedger("Shop Rent", direct: false).Value!.Id;
        var cash = Shop.Ledger(books, "Cash");
        // Builds a journal with one line for each (ledger, debit, credit) tuple under a fixed
        // narration, so each assertion states only its amounts.
        JournalVoucher Journal(params (int Ledger, decimal Dr, decimal Cr)[] lines) => new()
        {
            VoucherDate = DateTime.Today, Narration = "Rent",
            Lines = lines.Select(l => new JournalVoucherLine { LedgerId = l.Ledger, DebitAmount = l.Dr, CreditAmount = l.Cr }).ToList(),
        };
        // 500 debit against 450 credit differs by 50 and is refused as not balanced.
        Assert.Contains("not balanced", vouchers.CreateJournal(Journal((rent, 500, 0), (cash, 0, 450))).Error);
        // The totals agree here, but one line carries both sides. This is still refused.
        Assert.False(vouchers.CreateJournal(Journal((rent, 500, 500), (cash, 0, 0))).Success);
        // A journal with one line and no credit side is refused.
        Assert.False(vouchers.CreateJournal(Journal((rent, 500, 0))).Success);
        // Cash may appear on two credit lines. 300 + 200 matches the 500 debit, so it posts.
        var posted = vouchers.CreateJournal(Journal((rent, 500, 0), (cash, 0, 300), (cash, 0, 200)));
        Assert.True(posted.Success, posted.Error);
        Assert.Equal(500m, Balance(books, rent));
        Assert.Equal(-500m, Balance(books, cash));
    }

    [Fact]
    public void Cancelling_a_receipt_a_payment_and_a_journal_reverses_their_books_and_reopens_the_bills()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen", openQty: 50);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var supplier = Shop.Party(books, "Mehta Wholesale", PartyType.Supplier);
        // The sale and the bill are each 10 × 100 + 18% = 1180, matching the 1180 receipt and
        // payment below.
        var sale = Shop.Sale(books, customer, null, (pen, 10, 100));
        var bill = Shop.Purchase(books, supplier, null, "MW-1", (pen, 10, 100));
        var vouchers = books.Get<VoucherService>();
        var cash = Shop.Ledger(books, "Cash");
        var receipt = vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = customer.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 1180 }).Value!;
        var payment = vouchers.CreatePayment(new PaymentVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = supplier.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 1180 }).Value!;
        // The journal debits the customer 50 and credits cash 50. Before cancelling, cash stands
        // at 1180 − 1180 − 50 = −50.
        var journal = vouchers.CreateJournal(new JournalVoucher { VoucherDate = DateTime.Today, Lines =
            [new() { LedgerId = customer.LedgerId, DebitAmount = 50 }, new() { LedgerId = cash, CreditAmount = 50 }] }).Value!;
        var settlements = books.Get<SettlementService>();
        // The unallocated 1180 receipt is expected to clear the single 1180 sale completely.
        Assert.Empty(settlements.OutstandingOfParty(customer.Id));

        // Receipt cancellation takes a reason text, while payment and journal cancellation are
        // called without one here.
        Assert.True(vouchers.CancelReceipt(receipt.Id, "bounced").Success);
        Assert.True(vouchers.CancelPayment(payment.Id).Success);
        Assert.True(vouchers.CancelJournal(journal.Id).Success);
        // A second cancellation of the same receipt is refused.
        Assert.False(vouchers.CancelReceipt(receipt.Id).Success);
        // Both bills are open again at their full 1180, and cash is back to 0 once all three
        // vouchers are reversed.
        Assert.Equal(1180m, settlements.ReceivableOfLedger(customer.LedgerId));
        Assert.Equal(1180m, settlements.PayableOfLedger(supplier.LedgerId));
        Assert.Equal(0m, Balance(books, cash));
        // Reads the stored vouchers straight from the database to check that they are kept and
        // marked Cancelled rather than removed.
        using var db = books.Db();
        Assert.Equal(InvoiceStatus.Cancelled, db.ReceiptVouchers.Find(receipt.Id)!.Status);
        Assert.Equal(InvoiceStatus.Cancelled, db.JournalVouchers.Find(journal.Id)!.Status);
    }

    [Fact]
    public void The_voucher_register_lists_receipts_payments_and_journals_for_the_year_and_narrows_by_text_and_kind()
    {
        using var books = new TestBooks();
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var supplier = Shop.Party(books, "Mehta Wholesale", PartyType.Supplier);
        var vouchers = books.Get<VoucherService>();
        var cash = Shop.Ledger(books, "Cash");
        foreach (var amount in new[] { 500m, 300m })
            Assert.True(vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = customer.LedgerId,
                BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = amount }).Success);
        Assert.True(vouchers.CreatePayment(new PaymentVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = supplier.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 200 }).Success);
        Assert.True(vouchers.CreateJournal(new JournalVoucher { VoucherDate = DateTime.Today, Lines =
            [new() { LedgerId = customer.LedgerId, DebitAmount = 50 }, new() { LedgerId = cash, CreditAmount = 50 }] }).Success);
        // The register opens on the current financial year, kind "All", no search text.
        var year = books.Get<AppSession>().CurrentFinancialYear!;
        // Both ends of the current financial year, used as the register's date range.
        var (from, to) = (year.StartDate, year.EndDate);

        // The result is sorted here because the assertion does not depend on the order the search
        // returns.
        var all = vouchers.SearchAll(from, to, null, 2000);
        Assert.Equal(new[] { ("Journal", 50m), ("Payment", 200m), ("Receipt", 300m), ("Receipt", 500m) },
            all.Select(v => (v.Type, v.Amount)).OrderBy(v => v.Type).ThenBy(v => v.Amount));
        // From these expectations the summary fields read as total count, receipts, payments,
        // journals and amount. For example 500 + 300 + 200 + 50 = 1050 across 4 vouchers.
        Assert.Equal(new VoucherSearchSummary(4, 2, 1, 1, 1050m), vouchers.Summary(from, to, null, "All"));
        // Searching by the supplier's name matches only its payment.
        Assert.Equal("Payment", Assert.Single(vouchers.SearchAll(from, to, "Mehta", 2000)).Type);
        // Narrowed to the supplier's payments: one voucher of 200.
        Assert.Equal(new VoucherSearchSummary(1, 0, 1, 0, 200m), vouchers.Summary(from, to, "Mehta", "Payment"));
        Assert.Equal(2, vouchers.SearchReceipts(from, to, "Asha", 2000).Count);
        // The customer's two receipts total 500 + 300 = 800. The customer's journal is not counted
        // under the Receipt kind.
        Assert.Equal(new VoucherSearchSummary(2, 2, 0, 0, 800m), vouchers.Summary(from, to, "Asha", "Receipt"));
    }

    [Fact]
    public void An_expense_paid_later_is_then_paid_and_cancelled_after_its_payment()
    {
        using var books = new TestBooks();
        var expenses = books.Get<ExpenseService>();
        var rent = expenses.CreateExpenseLedger("Shop Rent", direct: false).Value!.Id;
        var landlord = Shop.Party(books, "Kapoor Estates", PartyType.Supplier);
        var cash = Shop.Ledger(books, "Cash");
        // Without a party the expense entry is refused.
        Assert.False(expenses.Create(new ExpenseCreateRequest { ExpenseLedgerId = rent, TotalAmount = 1000 }).Success);
        var entry = expenses.Create(new ExpenseCreateRequest { ExpenseLedgerId = rent, PartyId = landlord.Id, TotalAmount = 1000,
            SupplierBillNumber = "R-7", DueDate = DateTime.Today.AddDays(10) });
        Assert.True(entry.Success, entry.Error);
        Assert.Equal(1000m, Assert.Single(expenses.Outstanding()).Balance);
        // The landlord's ledger holds a 1000 credit, owed until the payment below.
        Assert.Equal(-1000m, Balance(books, landlord.LedgerId));

        var pay = expenses.Pay(new ExpensePaymentRequest { ExpenseEntryId = entry.Value!.Id, Amount = 1000,
            PaidFromLedgerId = cash, PaymentMode = PaymentMode.Cash });
        Assert.True(pay.Success, pay.Error);
        Assert.Empty(expenses.Outstanding());
        Assert.Equal(0m, Balance(books, landlord.LedgerId));

        // Cancelling the entry is refused while its payment stands, so the payment must be
        // cancelled first.
        Assert.False(expenses.Cancel(entry.Value.Id, "wrong month").Success);
        Assert.True(expenses.CancelPayment(pay.Value!.Id, "wrong month").Success);
        Assert.True(expenses.Cancel(entry.Value.Id, "wrong month").Success);
        // Once the payment and the entry are both cancelled, the rent and cash ledgers both net to
        // 0 and nothing counts as posted for today.
        Assert.Equal(0m, Balance(books, rent));
        Assert.Equal(0m, Balance(books, cash));
        Assert.Equal(0m, expenses.PostedTotal(DateTime.Today, DateTime.Today));
    }

    [Fact]
    public void An_expense_claiming_GST_credit_splits_the_tax_out_of_its_total_and_needs_a_registered_supplier_bill()
    {
        using var books = new TestBooks();
        var expenses = books.Get<ExpenseService>();
        var repairs = expenses.CreateExpenseLedger("Repairs", direct: false).Value!.Id;
        var unregistered = Shop.Party(books, "Local Mistri", PartyType.Supplier);
        var registered = Shop.Party(books, "Cool Air Services", PartyType.Supplier, gstin: "27AADCS0472N1Z2");
        // Builds an 1180 claim at 18% for the given party and bill number, so each assertion
        // differs only in those two.
        ExpenseCreateRequest Claim(Party party, string? bill) => new() { ExpenseLedgerId = repairs, PartyId = party.Id,
            SupplierBillNumber = bill, TotalAmount = 1180, ClaimInputTax = true, GstRate = 18 };
        // Claiming input tax is refused for a supplier with no GSTIN, and for a registered one
        // with no bill number.
        Assert.False(expenses.Create(Claim(unregistered, "LM-1")).Success);
        Assert.False(expenses.Create(Claim(registered, null)).Success);
        var entry = expenses.Create(Claim(registered, "CA-1"));
        Assert.True(entry.Success, entry.Error);
        // Tax is taken out of the total: 1180 / 1.18 = 1000 taxable, and the 180 tax is split 90
        // CGST and 90 SGST.
        Assert.Equal((1000m, 90m, 90m), (entry.Value!.TaxableAmount, entry.Value.CgstAmount, entry.Value.SgstAmount));
        // Only the 1000 taxable part lands on the expense ledger, while the supplier is credited
        // the full 1180.
        Assert.Equal(1000m, Balance(books, repairs));
        Assert.Equal(-1180m, Balance(books, registered.LedgerId));
        // The same supplier bill number a second time is refused as already recorded.
        Assert.Contains("already recorded", expenses.Create(Claim(registered, "CA-1")).Error);
    }

    [Fact]
    public void Outstanding_receivables_and_payables_are_told_by_party()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen", openQty: 50);
        var asha = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var ravi = Shop.Party(books, "Ravi Traders", PartyType.Customer);
        var mehta = Shop.Party(books, "Mehta Wholesale", PartyType.Supplier);
        Shop.Sale(books, asha, null, (pen, 1, 100));
        Shop.Sale(books, ravi, null, (pen, 2, 100));
        Shop.Purchase(books, mehta, null, "MW-1", (pen, 5, 100));
        var settlements = books.Get<SettlementService>();
        // Sales are 1 × 100 + 18% = 118 and 2 × 100 + 18% = 236. The purchase is 5 × 100 + 18% =
        // 590.
        Assert.Equal([("Asha Stores", 118m), ("Ravi Traders", 236m)],
            settlements.OutstandingSales().Select(r => (r.Party, r.Balance)).OrderBy(r => r.Party));
        Assert.Equal(("Mehta Wholesale", 590m), settlements.OutstandingPurchases().Select(r => (r.Party, r.Balance)).Single());
        var overview = books.Get<AccountsService>().Snapshot(DateTime.Today, books.Year.StartDate).Overview;
        // To collect is 118 + 236 = 354 across 2 customers. To pay is 590 to 1 supplier.
        Assert.Equal((354m, 2, 590m, 1), (overview.ToCollect, overview.CustomersOwing, overview.ToPay, overview.SuppliersOwed));
    }

    [Fact]
    public void A_stock_adjustment_for_damage_lowers_stock_and_raises_its_GST_credit_reversal()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen");
        var supplier = Shop.Party(books, "Mehta Wholesale", PartyType.Supplier);
        Shop.Purchase(books, supplier, null, "MW-1", (pen, 10, 100));
        // Writes off 2 of the 10 bought, leaving 8 in stock.
        var adjusted = books.Get<StockService>().Adjust(pen, -2, "Broken in transit", StockAdjustmentReason.Breakage);
        Assert.True(adjusted.Success, adjusted.Error);
        Assert.Equal(8m, books.Get<MasterDataService>().GetItem(pen)!.CurrentStockQty);
        var itc = books.Get<ItcReversalService>();
        // Reversal basis is 2 × 100 purchase rate = 200. At 18% that gives 36, split 18 CGST and
        // 18 SGST.
        var created = itc.CreateForAdjustment(adjusted.Value, pen, null, 2, StockAdjustmentReason.Breakage, DateTime.Today);
        Assert.True(created.Success, created.Error);
        var row = itc.Find(created.Value!.Value)!;
        Assert.Equal((200m, 18m, 18m, ItcReversalStatus.Pending, false), (row.TaxableBasis, row.Cgst, row.Sgst, row.Status, row.IsEstimated));
        // Calling again for the same adjustment returns the same reversal id instead of making a
        // second one.
        Assert.Equal(created.Value, itc.CreateForAdjustment(adjusted.Value, pen, null, 2, StockAdjustmentReason.Breakage, DateTime.Today).Value);
        // For another adjustment id, with reason PhysicalCount, no reversal is expected, so
        // PendingCount stays 1.
        Assert.Null(itc.CreateForAdjustment(adjusted.Value + 1, pen, null, 1, StockAdjustmentReason.PhysicalCount, DateTime.Today).Value);
        Assert.Equal(1, itc.PendingCount());
    }

    [Fact]
    public void Opening_stock_is_posted_and_a_physical_count_reconciles_the_difference()
    {
        using var books = new TestBooks();
        // The item starts with purchase rate 0 and code PEN1. The opening row refers to it by
        // code, while the later count refers to it by name.
        var pen = Shop.Item(books, "Pen", purchase: 0, shape: i => i.ItemCode = "PEN1");
        var counts = books.Get<StockCountService>();
        var opening = counts.PostOpeningStock([new StockCountRowInput { ItemReference = "PEN1", RowNumber = 1, CountedQuantity = 40,
            QuantityDisplayFactor = 1, CostPerDisplayUnit = 25, MrpPerDisplayUnit = 40 }], books.Year.StartDate);
        Assert.True(opening.Success, string.Join("; ", opening.Errors.Select(e => e.Message)));
        var item = books.Get<MasterDataService>().GetItem(pen)!;
        // 40 counted at 25 each gives an opening value of 1000, and 25 becomes the item's purchase
        // rate.
        Assert.Equal((40m, 1000m, 25m), (item.CurrentStockQty, item.OpeningStockValue, item.PurchaseRate));

        // Counting 37 against 40 in stock is expected to bring stock down to 37.
        var count = counts.Reconcile([new StockCountRowInput { ItemReference = "Pen", RowNumber = 1, CountedQuantity = 37,
            QuantityDisplayFactor = 1, Reason = StockAdjustmentReason.PhysicalCount }]);
        Assert.True(count.Success, string.Join("; ", count.Errors.Select(e => e.Message)));
        Assert.Equal(37m, books.Get<MasterDataService>().GetItem(pen)!.CurrentStockQty);
        var again = counts.Reconcile([new StockCountRowInput { ItemReference = "Pen", RowNumber = 1, CountedQuantity = 37,
            QuantityDisplayFactor = 1, Reason = StockAdjustmentReason.PhysicalCount }]);
        // Repeating the same count finds no difference and reports exactly one error.
        Assert.Contains("No stock difference", Assert.Single(again.Errors).Message);
        // A second opening-stock posting for the item is refused.
        Assert.False(counts.PostOpeningStock([new StockCountRowInput { ItemReference = "Pen", CountedQuantity = 5,
            QuantityDisplayFactor = 1, CostPerDisplayUnit = 25 }], books.Year.StartDate).Success);
    }

    [Fact]
    public void Batches_are_sold_first_expiry_first_and_the_expiry_report_lists_the_near_one()
    {
        using var books = new TestBooks();
        // The 12% GST slab must exist, since Shop.Item looks the slab up by rate.
        var syrup = Shop.Item(books, "Cough Syrup", gst: 12, shape: i => i.TrackBatches = true);
        var supplier = Shop.Party(books, "Pharma Distributors", PartyType.Supplier);
        // Two batches of 10 each: LATE expires in two years, SOON in 40 days.
        var request = new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "PD-1", Lines =
        [
            new() { ItemId = syrup, Quantity = 10, Rate = 50, BatchNumber = "LATE", BatchExpiry = DateTime.Today.AddYears(2), BatchMrp = 90 },
            new() { ItemId = syrup, Quantity = 10, Rate = 50, BatchNumber = "SOON", BatchExpiry = DateTime.Today.AddDays(40), BatchMrp = 90 },
        ] };
        var bought = books.Get<InvoiceService>().CreatePurchaseInvoice(request);
        Assert.True(bought.Success, bought.Error);
        // Selling 12 takes all 10 from SOON and then 2 from LATE, leaving 0 and 8. This is why the
        // sale is expected to have two batch-linked lines.
        var sale = Shop.Sale(books, Shop.Party(books, "Asha Stores", PartyType.Customer), null, (syrup, 12, 80));
        // includeEmpty is needed so the emptied SOON batch still shows up in the dictionary.
        var batches = books.Get<BatchService>().BatchesOf(syrup, includeEmpty: true).ToDictionary(b => b.BatchNumber, b => b.Quantity);
        Assert.Equal((0m, 8m), (batches["SOON"], batches["LATE"]));
        using (var db = books.Db())
            Assert.Equal(2, db.SalesInvoiceItems.Count(l => l.SalesInvoiceId == sale.Id && l.BatchId != null));
        // SOON falls inside 90 days but holds nothing, and LATE is about 730 days away. The report
        // is expected to be empty here, and to list LATE alone within 1000 days.
        var expiring = books.Get<BatchService>().ExpiryReport(windowDays: 90);
        Assert.Empty(expiring);
        Assert.Single(books.Get<BatchService>().ExpiryReport(windowDays: 1000));
    }

    [Fact]
    public void A_serial_tracked_piece_is_bought_and_sold_by_its_number_and_tells_its_story()
    {
        using var books = new TestBooks();
        var phone = Shop.Item(books, "Phone X", shape: i => { i.SerialTracking = SerialTracking.Serial; i.WarrantyMonths = 12; });
        var supplier = Shop.Party(books, "Mobile Hub", PartyType.Supplier);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var invoices = books.Get<InvoiceService>();
        var bought = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "MH-1", Lines =
            [new() { ItemId = phone, Quantity = 2, Rate = 9000, Serials = [new("SN1001"), new("SN1002")] }] });
        Assert.True(bought.Success, bought.Error);
        var unnumbered = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines =
            [new() { ItemId = phone, Quantity = 1, Rate = 12000 }] });
        // A sale of a serial-tracked item without a serial number is refused.
        Assert.False(unnumbered.Success);
        var sold = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines =
            [new() { ItemId = phone, Quantity = 1, Rate = 12000, Serials = [new("SN1002")] }] });
        Assert.True(sold.Success, sold.Error);
        var serials = books.Get<SerialService>();
        Assert.Equal("SN1001", Assert.Single(serials.InStock(phone)).Number);
        // Searching in lower case still finds SN1002.
        var story = Assert.Single(serials.Find("sn1002"));
        Assert.Equal(SerialStatus.Sold, story.Status);
        Assert.Equal([SerialMovementKind.Purchase, SerialMovementKind.Sold], story.Steps.Select(s => s.Kind));
        // Warranty runs 12 months from today, the sale date, less one day.
        Assert.Equal(DateTime.Today.AddMonths(12).AddDays(-1), story.WarrantyTill);
    }

    [Fact]
    public void Production_turns_inputs_into_an_output_item_at_their_cost()
    {
        using var books = new TestBooks();
        var flour = Shop.Item(books, "Flour", gst: 5, openQty: 10, purchase: 40);
        var sugar = Shop.Item(books, "Sugar", gst: 5, openQty: 5, purchase: 50);
        var cake = Shop.Item(books, "Cake", gst: 5);
        var production = books.Get<ProductionService>();
        var made = production.Create(new ProductionRequest { OutputItemId = cake, OutputQty = 4,
            Inputs = [new() { ItemId = flour, Quantity = 2 }, new() { ItemId = flour, Quantity = 1 }, new() { ItemId = sugar, Quantity = 2 }] });
        Assert.True(made.Success, made.Error);
        Assert.Equal(220m, made.Value!.TotalCost);
        var master = books.Get<MasterDataService>();
        // Flour drops from 10 to 7 and sugar from 5 to 3.
        Assert.Equal((7m, 3m), (master.GetItem(flour)!.CurrentStockQty, master.GetItem(sugar)!.CurrentStockQty));
        Assert.Equal((4m, 55m), (master.GetItem(cake)!.CurrentStockQty, master.GetItem(cake)!.PurchaseRate));
        // Only 3 sugar remain, so asking for 4 is refused with the item named in the error.
        Assert.Contains("Not enough Sugar", production.Create(new ProductionRequest { OutputItemId = cake, OutputQty = 1,
            Inputs = [new() { ItemId = sugar, Quantity = 4 }] }).Error);
        // An item may not be an input to its own production.
        Assert.False(production.Create(new ProductionRequest { OutputItemId = cake, OutputQty = 1,
            Inputs = [new() { ItemId = cake, Quantity = 1 }] }).Success);
    }

    [Fact]
    public void Packs_bought_become_loose_units_in_stock_and_sell_by_pack_or_loose()
    {
        using var books = new TestBooks();
        // Each Box holds 10 loose PCS, and stock is counted in loose units.
        var strip = Shop.Item(books, "Paracetamol", gst: 12, purchase: 2, sale: 3, shape: i => { i.PackName = "Box"; i.UnitsPerPack = 10; });
        var item = books.Get<MasterDataService>().GetItem(strip)!;
        var supplier = Shop.Party(books, "Pharma Distributors", PartyType.Supplier);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var invoices = books.Get<InvoiceService>();
        var bought = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "PD-2",
            Lines = [PackUnitService.ToInput(item, 3, 200, 0, looseMode: false)] });
        Assert.True(bought.Success, bought.Error);
        Assert.Equal(30m, books.Get<MasterDataService>().GetItem(strip)!.CurrentStockQty);
        var sold = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true,
            Lines = [PackUnitService.ToInput(item, 1, 300, 0, looseMode: false), PackUnitService.ToInput(item, 4, 30, 0, looseMode: true)] });
        Assert.True(sold.Success, sold.Error);
        Assert.Equal(16m, books.Get<MasterDataService>().GetItem(strip)!.CurrentStockQty);
        // 16 units at 10 per box is shown as 1 box and 6 loose.
        Assert.Equal("1 Box + 6 PCS", PackConversionService.StockText(16, 10, "Box", "PCS"));
        var wrongPack = PackUnitService.ToInput(item, 1, 300, 0, looseMode: false);
        // A display unit other than the item's own pack name is refused.
        wrongPack.DisplayUnit = "Carton";
        Assert.False(invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = [wrongPack] }).Success);
    }

    [Fact]
    public void Money_parts_and_bill_allocations_are_refused_when_they_do_not_fit()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen", openQty: 50);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var sale = Shop.Sale(books, customer, null, (pen, 10, 100));
        var vouchers = books.Get<VoucherService>();
        var cash = Shop.Ledger(books, "Cash");
        var upi = Shop.Ledger(books, "UPI Collection · यूपीआई");
        // Posts a cash receipt against the customer, or against another ledger, and returns only
        // its error text so each refusal can be matched by wording.
        string? Receive(decimal amount, IReadOnlyList<BillAllocation>? bills = null, IReadOnlyList<AccountPaymentPartInput>? parts = null,
            int? against = null) => vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today,
                AgainstLedgerId = against ?? customer.LedgerId, BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = amount },
                allocations: bills, paymentParts: parts).Error;
        AccountPaymentPartInput Part(int ledger, PaymentMode mode, decimal amount) => new() { LedgerId = ledger, PaymentMode = mode, Amount = amount };
        // Parts of 200 + 200 = 400 do not match the 500 voucher.
        Assert.Contains("Split total", Receive(500, parts: [Part(cash, PaymentMode.Cash, 200), Part(upi, PaymentMode.Upi, 200)]));
        Assert.Contains("twice", Receive(500, parts: [Part(cash, PaymentMode.Cash, 200), Part(cash, PaymentMode.Cash, 300)]));
        // A UPI-mode part on the Cash ledger is refused.
        Assert.Contains("can't be recorded in Cash", Receive(500, parts: [Part(cash, PaymentMode.Upi, 500)]));
        // The same bill allocated twice is refused, and so is an allocation of 600 on a 500
        // voucher.
        Assert.Contains("more than once", Receive(500, [new(sale.Id, 100), new(sale.Id, 100)]));
        Assert.Contains("more than the voucher", Receive(500, [new(sale.Id, 600)]));
        // Bill allocations against the Sales ledger, which is not a party's ledger, are refused.
        Assert.Contains("needs a party", Receive(500, [new(sale.Id, 100)], against: Shop.Ledger(books, "Sales")));
        // Every refusal left the 1180 receivable untouched and stored no receipt.
        Assert.Equal(1180m, books.Get<SettlementService>().ReceivableOfLedger(customer.LedgerId));
        using var db = books.Db();
        Assert.Empty(db.ReceiptVouchers);
    }

    [Fact]
    public void Stock_is_refused_where_a_blind_change_would_lose_its_batch_or_piece_record_or_an_expired_batch_would_be_sold()
    {
        using var books = new TestBooks();
        var syrup = Shop.Item(books, "Cough Syrup", gst: 12, shape: i => i.TrackBatches = true);
        var phone = Shop.Item(books, "Phone X", shape: i => i.SerialTracking = SerialTracking.Imei);
        var repair = Shop.Item(books, "Repair", shape: i => i.IsService = true);
        var supplier = Shop.Party(books, "Pharma Distributors", PartyType.Supplier);
        var customer = Shop.Party(books, "Asha Stores", PartyType.Customer);
        var invoices = books.Get<InvoiceService>();
        Assert.True(invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "PD-1", Lines =
            [new() { ItemId = syrup, Quantity = 5, Rate = 50, BatchNumber = "OLD", BatchExpiry = DateTime.Today.AddDays(5), BatchMrp = 90 },
             new() { ItemId = phone, Quantity = 1, Rate = 9000, Serials = [new("356938035643809")] }] }).Success);
        var stock = books.Get<StockService>();
        // Blind adjustments are refused for batch-tracked and IMEI-tracked items, for a service
        // item and for a zero quantity.
        Assert.Contains("batch-tracked", stock.Adjust(syrup, -1, "count").Error);
        Assert.Contains("IMEI", stock.Adjust(phone, -1, "count").Error);
        Assert.False(stock.Adjust(repair, 1, "count").Success);
        Assert.False(stock.Adjust(syrup, 0, "count").Success);

        var batch = books.Get<BatchService>().BatchesOf(syrup).Single();
        var batches = books.Get<BatchService>();
        // Moving the only batch's expiry to yesterday leaves no sellable batch, so the next sale
        // is refused.
        Assert.True(batches.CorrectExpiry(batch.Id, DateTime.Today.AddDays(-1), "misread", checkedAgainstPack: true).Success);
        var expired = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true,
            Lines = [new() { ItemId = syrup, Quantity = 1, Rate = 80 }] });
        Assert.False(expired.Success);
        var soldTwice = new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true,
            Lines = [new() { ItemId = phone, Quantity = 1, Rate = 12000, Serials = [new("356938035643809")] }] };
        Assert.True(invoices.CreateSalesInvoice(soldTwice).Success);
        // The same IMEI can be sold once. The second sale of it is refused.
        Assert.False(invoices.CreateSalesInvoice(soldTwice).Success);
    }
}
