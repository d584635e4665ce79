/*
 * Exercises the billing side end to end on the TestBooks container: sales and purchase bills with
 * their GST split, stock movement and ledger postings, replacing and cancelling bills, batch and
 * date guards, bulk purchases, sales and purchase returns, split payments, sales and purchase
 * orders, and bill searches. Small helpers create parties and items through MasterDataService and
 * read results straight from the database, where Net and AssertBalanced check one voucher's ledger
 * lines. Expected amounts follow from quantity times rate plus the 18% tax the figures imply,
 * split equally into CGST and SGST within the state and charged as IGST across states.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Sales bills, purchase bills, returns and orders, each through the container on a new firm in
/// Maharashtra (state 27) with items and parties.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class SalesPurchaseTests
{
    /// <summary>
    /// Finds the seeded walk-in customer by the name DbSeeder gives it; being internal, it is
    /// visible to other test classes in the assembly.
    /// </summary>
    internal static int WalkIn(TestBooks books)
    {
        // Each helper opens its own short-lived context and disposes it, so it reads what the
        // services have already saved.
        using var db = books.Db();
        return db.Parties.Single(p => p.Name == DbSeeder.WalkInCustomerName).Id;
    }

    /// <summary>
    /// The party's state defaults to "27", so bills to it are intra-state unless another code is
    /// passed.
    /// </summary>
    private static Party NewParty(TestBooks books, string name, PartyType type, string state = "27", string? gstin = null)
    {
        var party = new Party { Name = name, PartyType = type, StateCode = state, Gstin = gstin };
        var saved = books.Get<MasterDataService>().SaveParty(party);
        // A failed save stops the test with the service's error as the message.
        Assert.True(saved.Success, saved.Error);
        return party;
    }

    /// <summary>
    /// Builds the item through FoundationTests.NewItem, then sets batch tracking and MRP before
    /// saving; the code also prefixes the item name.
    /// </summary>
    private static Item SavedItem(TestBooks books, string code, decimal rate, decimal stock = 0, bool batches = false, decimal mrp = 0)
    {
        var item = FoundationTests.NewItem(books, code, code + " item", rate, stock);
        item.TrackBatches = batches;
        item.Mrp = mrp;
        var saved = books.Get<MasterDataService>().SaveItem(item);
        Assert.True(saved.Success, saved.Error);
        return item;
    }

    private static InvoiceLineInput Line(Item item, decimal qty, decimal rate) => new() { ItemId = item.Id, Quantity = qty, Rate = rate };

    /// <summary>
    /// Reads the item's CurrentStockQty fresh from the database after the service calls.
    /// </summary>
    private static decimal Stock(TestBooks books, int itemId)
    {
        using var db = books.Db();
        return db.Items.Single(i => i.Id == itemId).CurrentStockQty;
    }

    /// <summary>Net debit of a ledger by name over the vouchers of one type and id.</summary>
    private static decimal Net(TestBooks books, string ledger, VoucherType type, int voucherId)
    {
        using var db = books.Db();
        // Debits count positive and credits negative, so a credit balance such as sales comes back
        // negative; AsEnumerable moves the subtraction and sum into memory rather than SQL.
        return db.LedgerTransactions.Where(t => t.Ledger!.Name == ledger && t.VoucherType == type && t.VoucherId == voucherId)
            .AsEnumerable().Sum(t => t.DebitAmount - t.CreditAmount);
    }

    /// <summary>
    /// Fails unless the voucher posted at least one ledger line and its debits equal its credits.
    /// </summary>
    private static void AssertBalanced(TestBooks books, VoucherType type, int voucherId)
    {
        using var db = books.Db();
        var rows = db.LedgerTransactions.Where(t => t.VoucherType == type && t.VoucherId == voucherId).ToList();
        Assert.NotEmpty(rows);
        Assert.Equal(rows.Sum(t => t.DebitAmount), rows.Sum(t => t.CreditAmount));
    }

    [Fact]
    public void A_cash_bill_of_two_items_splits_GST_by_state_takes_stock_out_and_posts_the_ledger()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var soap = SavedItem(books, "SOAP", 100m, stock: 10);
        var oil = SavedItem(books, "OIL", 50m, stock: 10);
        var request = new SalesInvoiceRequest
        {
            PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash,
            Lines = { Line(soap, 2, 100m), Line(oil, 1, 50m) },
        };
        // Preview prices the request without posting it; its totals must match the bill that is
        // then posted.
        var preview = invoices.PreviewSale(request);
        Assert.True(preview.Success, preview.Error);
        var sale = invoices.CreateSalesInvoice(request);
        Assert.True(sale.Success, sale.Error);
        var bill = sale.Value!;
        Assert.Equal(TaxType.IntraState, bill.TaxType);
        // 2 soap at 100 plus 1 oil at 50 = 250 taxable; 18% tax = 45, split 22.5 CGST and 22.5
        // SGST, for a 295 total.
        Assert.Equal(250m, bill.TotalTaxable);
        Assert.Equal(22.5m, bill.TotalCgst);
        Assert.Equal(22.5m, bill.TotalSgst);
        Assert.Equal(0m, bill.TotalIgst);
        Assert.Equal(295m, bill.GrandTotal);
        Assert.Equal(preview.GrandTotal, bill.GrandTotal);
        Assert.Equal(preview.TotalCgst, bill.TotalCgst);
        Assert.False(bill.IsCredit);
        // Stock falls by the quantities sold: 10 − 2 = 8 and 10 − 1 = 9.
        Assert.Equal(8m, Stock(books, soap.Id));
        Assert.Equal(9m, Stock(books, oil.Id));
        AssertBalanced(books, VoucherType.SalesInvoice, bill.Id);
        // Sales and output tax are credited, so their net debits come out negative.
        Assert.Equal(-250m, Net(books, "Sales", VoucherType.SalesInvoice, bill.Id));
        Assert.Equal(-22.5m, Net(books, "Output SGST", VoucherType.SalesInvoice, bill.Id));

        // Outside the state the same goods carry IGST alone.
        var gujarat = NewParty(books, "Surat Traders", PartyType.Customer, state: "24");
        // The same request is posted again with only the party changed, so taxable and tax stay at
        // 250 and 45.
        request.PartyId = gujarat.Id;
        var outside = invoices.CreateSalesInvoice(request);
        Assert.True(outside.Success, outside.Error);
        Assert.Equal(TaxType.InterState, outside.Value!.TaxType);
        Assert.Equal(45m, outside.Value.TotalIgst);
        Assert.Equal(0m, outside.Value.TotalCgst + outside.Value.TotalSgst);
        Assert.Equal(-45m, Net(books, "Output IGST", VoucherType.SalesInvoice, outside.Value.Id));
    }

    [Fact]
    public void A_credit_sale_on_a_party_takes_a_split_payment_and_leaves_the_rest_due()
    {
        using var books = new TestBooks();
        var customer = NewParty(books, "Asha Medical", PartyType.Customer);
        var item = SavedItem(books, "BOX", 1000m, stock: 5);
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = customer.Id, IsCredit = true,
            PaymentParts = new() { new() { PaymentMode = PaymentMode.Cash, Amount = 300m }, new() { PaymentMode = PaymentMode.Upi, Amount = 200m } },
            Lines = { Line(item, 1, 1000m) },
        });
        Assert.True(sale.Success, sale.Error);
        var bill = sale.Value!;
        // 1000 plus 18% = 1180; 300 cash and 200 UPI make 500 paid now.
        Assert.Equal(1180m, bill.GrandTotal);
        Assert.Equal(500m, bill.PaidNowAmount);
        // With more than one payment mode the bill's single mode is recorded as Other.
        Assert.Equal(PaymentMode.Other, bill.PaymentMode);
        Assert.True(bill.IsCredit);
        // The customer's ledger is left with a debit of 1180 − 500 = 680 due.
        Assert.Equal(680m, Net(books, customer.Name, VoucherType.SalesInvoice, bill.Id));
        AssertBalanced(books, VoucherType.SalesInvoice, bill.Id);

        // The walk-in customer must pay the whole bill.
        var walkIn = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = WalkIn(books), IsCredit = true,
            PaymentParts = new() { new() { PaymentMode = PaymentMode.Cash, Amount = 100m } },
            Lines = { Line(item, 1, 1000m) },
        });
        Assert.False(walkIn.Success);
    }

    [Fact]
    public void A_posted_bill_is_replaced_and_then_cancelled_with_stock_and_ledger_reversed()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var customer = NewParty(books, "Kiran", PartyType.Customer);
        var item = SavedItem(books, "CUP", 20m, stock: 10);
        var first = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 3, 20m) } });
        Assert.True(first.Success, first.Error);
        // 3 of 10 cups sold leaves 7.
        Assert.Equal(7m, Stock(books, item.Id));

        // Replacing posts a new bill for 5 cups and undoes the first: stock ends at 10 − 5 = 5,
        // not 7 − 5.
        var replaced = invoices.ReplaceSalesInvoice(first.Value!.Id, new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 5, 20m) } });
        Assert.True(replaced.Success, replaced.Error);
        Assert.Equal(5m, Stock(books, item.Id));
        // The old bill is kept with a status other than Active.
        Assert.NotEqual(InvoiceStatus.Active, invoices.GetSalesInvoice(first.Value.Id)!.Status);
        // The first bill's customer postings net to zero after replacement; the new one leaves 5 ×
        // 20 × 1.18 = 118 due.
        Assert.Equal(0m, Net(books, customer.Name, VoucherType.SalesInvoice, first.Value.Id));
        Assert.Equal(118m, Net(books, customer.Name, VoucherType.SalesInvoice, replaced.Value!.Id));

        var cancelled = invoices.CancelSalesInvoice(replaced.Value.Id, "wrong customer");
        Assert.True(cancelled.Success, cancelled.Error);
        // Cancelling returns all 5 cups, bringing stock back to 10, and reverses both the customer
        // and sales postings.
        Assert.Equal(10m, Stock(books, item.Id));
        Assert.Equal(InvoiceStatus.Cancelled, invoices.GetSalesInvoice(replaced.Value.Id)!.Status);
        Assert.Equal(0m, Net(books, customer.Name, VoucherType.SalesInvoice, replaced.Value.Id));
        Assert.Equal(0m, Net(books, "Sales", VoucherType.SalesInvoice, replaced.Value.Id));
        // An already cancelled bill cannot be cancelled again.
        Assert.False(invoices.CancelSalesInvoice(replaced.Value.Id).Success);
    }

    [Fact]
    public void A_sale_is_refused_when_batch_stock_is_short_or_the_date_is_locked_or_outside_the_year()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var supplier = NewParty(books, "Pharma Distributors", PartyType.Supplier, gstin: "27AAACP1234C1Z5");
        var syrup = SavedItem(books, "SYRUP", 80m, batches: true, mrp: 120m);
        // Five syrup enter as batch "b1" through a purchase, the item's only stock.
        var bought = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "S-1",
            Lines = { new() { ItemId = syrup.Id, Quantity = 5, Rate = 60m, BatchNumber = "b1", BatchExpiry = DateTime.Today.AddYears(1), BatchMrp = 120m } },
        });
        Assert.True(bought.Success, bought.Error);

        var tooMany = new SalesInvoiceRequest { PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash, Lines = { Line(syrup, 6, 80m) } };
        // 6 asked against 5 in the batch fails both in preview and in posting, and stock stays at
        // 5.
        Assert.False(invoices.PreviewSale(tooMany).Success);
        Assert.False(invoices.CreateSalesInvoice(tooMany).Success);
        Assert.Equal(5m, Stock(books, syrup.Id));

        var ok = new SalesInvoiceRequest { PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash, Lines = { Line(syrup, 2, 80m) } };
        // Dated one day past the year's end, so it falls outside the financial year.
        var outside = new SalesInvoiceRequest { PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash, InvoiceDate = books.Year.EndDate.AddDays(1), Lines = { Line(syrup, 1, 80m) } };
        Assert.False(invoices.CreateSalesInvoice(outside).Success);
        // Locking the books up to today makes a bill dated today fail with a lock message; the
        // lock is lifted again before the valid sale.
        books.Get<AppSession>().CurrentCompany!.BooksLockedUpto = DateTime.Today;
        Assert.Contains("locked", invoices.CreateSalesInvoice(ok).Error);
        books.Get<AppSession>().CurrentCompany!.BooksLockedUpto = null;
        var sold = invoices.CreateSalesInvoice(ok);
        Assert.True(sold.Success, sold.Error);
        // The batch number entered as "b1" is stored in upper case.
        Assert.Equal("B1", sold.Value!.Items.Single().BatchNumber);
        // 5 − 2 sold = 3 left.
        Assert.Equal(3m, Stock(books, syrup.Id));
    }

    [Fact]
    public void A_purchase_bill_takes_stock_in_by_batch_with_input_credit_and_is_replaced_and_cancelled()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        // A supplier in state "07" makes the purchase inter-state.
        var supplier = NewParty(books, "Delhi Wholesale", PartyType.Supplier, state: "07", gstin: "07AAACD1234C1Z5");
        var tabs = SavedItem(books, "TABS", 50m, batches: true, mrp: 90m);
        var request = new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "DW/77",
            Lines = { new() { ItemId = tabs.Id, Quantity = 10, Rate = 40m, BatchNumber = "t-9", BatchExpiry = DateTime.Today.AddYears(2), BatchMrp = 90m } },
        };
        var preview = invoices.PreviewPurchase(request);
        Assert.True(preview.Success, preview.Error);
        var bought = invoices.CreatePurchaseInvoice(request);
        Assert.True(bought.Success, bought.Error);
        var bill = bought.Value!;
        Assert.True(bill.IsInputTaxCreditEligible);
        Assert.Equal(TaxType.InterState, bill.TaxType);
        // 10 at 40 = 400 taxable; 18% IGST = 72.
        Assert.Equal(72m, bill.TotalIgst);
        Assert.Equal(preview.GrandTotal, bill.GrandTotal);
        Assert.Equal(10m, Stock(books, tabs.Id));
        using (var db = books.Db())
            Assert.Equal(10m, db.ItemBatches.Single(b => b.ItemId == tabs.Id && b.BatchNumber == "T-9").Quantity);
        AssertBalanced(books, VoucherType.Purchase, bill.Id);
        // The 72 of IGST is debited to Input IGST.
        Assert.Equal(72m, Net(books, "Input IGST", VoucherType.Purchase, bill.Id));
        // Posting the same supplier invoice number again for this supplier is refused.
        Assert.False(invoices.CreatePurchaseInvoice(request).Success);

        // The request's line is changed to 12 and the bill replaced; stock is 12 rather than 22
        // because the first bill's 10 are taken out.
        request.Lines[0].Quantity = 12;
        var replaced = invoices.ReplacePurchaseInvoice(bill.Id, request);
        Assert.True(replaced.Success, replaced.Error);
        Assert.Equal(12m, Stock(books, tabs.Id));
        // The replaced bill's input tax postings net to zero.
        Assert.Equal(0m, Net(books, "Input IGST", VoucherType.Purchase, bill.Id));

        var cancelled = invoices.CancelPurchaseInvoice(replaced.Value!.Id, "entered twice");
        Assert.True(cancelled.Success, cancelled.Error);
        // Cancelling the replacement removes its 12 units, leaving none.
        Assert.Equal(0m, Stock(books, tabs.Id));
        Assert.Equal(0m, Net(books, supplier.Name, VoucherType.Purchase, replaced.Value.Id));
    }

    [Fact]
    public void A_bulk_purchase_posts_one_bill_and_creates_the_new_items_it_names()
    {
        using var books = new TestBooks();
        var supplier = NewParty(books, "Bulk Supplier", PartyType.Supplier);
        var known = SavedItem(books, "RICE", 60m);
        var outcome = books.Get<BulkPurchaseService>().Post(new BulkPurchaseRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "BS-1",
            Rows =
            {
                new() { RowNumber = 1, ItemId = known.Id, ItemReference = "RICE", Quantity = 25, Rate = 45m },
                new() { RowNumber = 2, ItemReference = "Toor Dal", Quantity = 10, Rate = 90m,
                    NewItem = new() { UnitSymbol = "KG", GstPercent = 5, SellingPrice = 110m } },
            },
        });
        // On failure the row-level errors are joined into the assertion message.
        Assert.True(outcome.Success, string.Join("; ", outcome.Errors.Select(e => $"{e.RowNumber} {e.Field}: {e.Message}")));
        Assert.Equal(1, outcome.NewItemsCreated);
        Assert.Equal(2, outcome.Invoice!.Items.Count);
        Assert.Equal(25m, Stock(books, known.Id));
        // The new item is found by a lower-case search of its name and holds the 10 bought.
        var dal = books.Get<MasterDataService>().Items("toor dal").Single();
        Assert.Equal(10m, dal.CurrentStockQty);

        var bad = books.Get<BulkPurchaseService>().Post(new BulkPurchaseRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "BS-2",
            Rows = { new() { RowNumber = 1, ItemId = known.Id, ItemReference = "RICE", Quantity = -1, Rate = 45m } },
        });
        // A negative quantity fails validation, and rice stock stays at 25, so nothing of that
        // request was posted.
        Assert.False(bad.Success);
        Assert.Equal(25m, Stock(books, known.Id));
    }

    [Fact]
    public void A_sales_return_against_a_bill_takes_stock_back_and_refuses_more_than_was_sold()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var notes = books.Get<CreditNoteService>();
        var customer = NewParty(books, "Meena", PartyType.Customer);
        var item = SavedItem(books, "SHIRT", 500m, stock: 5);
        var sale = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 3, 500m) } });
        Assert.True(sale.Success, sale.Error);

        var returned = notes.Create(new CreditNoteRequest
        {
            PartyId = customer.Id, AgainstSalesInvoiceId = sale.Value!.Id, RefundMode = RefundMode.Refund,
            Lines = { Line(item, 2, 500m) },
        });
        Assert.True(returned.Success, returned.Error);
        // 5 − 3 sold + 2 returned = 4.
        Assert.Equal(4m, Stock(books, item.Id));
        // Of the 3 sold, 1 is still returnable.
        Assert.Equal(1m, notes.RemainingToReturn(sale.Value.Id)[item.Id]);
        // The customer is credited with 2 × 500 × 1.18 = 1180.
        Assert.Equal(-1180m, Net(books, customer.Name, VoucherType.CreditNote, returned.Value!.Id));

        var tooMuch = notes.Create(new CreditNoteRequest
        {
            PartyId = customer.Id, AgainstSalesInvoiceId = sale.Value.Id, RefundMode = RefundMode.Refund,
            Lines = { Line(item, 2, 500m) },
        });
        // 2 more against the 1 left is refused and stock is unchanged.
        Assert.False(tooMuch.Success);
        Assert.Equal(4m, Stock(books, item.Id));

        // A walk-in sale is refunded in cash: it has no account to keep a credit in.
        var counter = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash, Lines = { Line(item, 1, 500m) } });
        Assert.True(counter.Success, counter.Error);
        var credit = new CreditNoteRequest { PartyId = WalkIn(books), AgainstSalesInvoiceId = counter.Value!.Id, RefundMode = RefundMode.Refund, Lines = { Line(item, 1, 500m) } };
        // Refund mode is refused for the walk-in party, and the same note with a cash refund is
        // accepted.
        Assert.False(notes.Create(credit).Success);
        credit.RefundMode = RefundMode.Cash;
        Assert.True(notes.Create(credit).Success);
    }

    [Fact]
    public void A_bill_is_not_cancelled_under_a_posted_return_nor_a_purchase_whose_goods_are_sold()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var notes = books.Get<CreditNoteService>();
        var customer = NewParty(books, "Gopal", PartyType.Customer);
        var supplier = NewParty(books, "Gopal Supplies", PartyType.Supplier);
        var item = SavedItem(books, "LAMP", 200m);
        var bought = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "GS-1", Lines = { Line(item, 10, 120m) } });
        Assert.True(bought.Success, bought.Error);
        var sale = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 8, 200m) } });
        Assert.True(sale.Success, sale.Error);
        // 8 of the 10 bought are sold, leaving 2, and cancelling the purchase is refused.
        Assert.False(invoices.CancelPurchaseInvoice(bought.Value!.Id).Success);
        Assert.Equal(2m, Stock(books, item.Id));

        var returned = notes.Create(new CreditNoteRequest { PartyId = customer.Id, AgainstSalesInvoiceId = sale.Value!.Id, RefundMode = RefundMode.Refund, Lines = { Line(item, 1, 200m) } });
        Assert.True(returned.Success, returned.Error);
        // A bill with a posted return against it cannot be cancelled.
        Assert.False(invoices.CancelSalesInvoice(sale.Value.Id).Success);
        Assert.True(notes.Cancel(returned.Value!.Id, "entered by mistake").Success);
        // Cancelling the return takes back the 1 returned, so stock goes from 3 back to 2.
        Assert.Equal(2m, Stock(books, item.Id));
        Assert.Equal(0m, Net(books, customer.Name, VoucherType.CreditNote, returned.Value.Id));
        // With the return cancelled the sale can go, restoring 10, and then the purchase, taking
        // stock to 0.
        Assert.True(invoices.CancelSalesInvoice(sale.Value.Id).Success);
        Assert.True(invoices.CancelPurchaseInvoice(bought.Value.Id).Success);
        Assert.Equal(0m, Stock(books, item.Id));
    }

    [Fact]
    public void A_split_payment_is_refused_above_the_bill_with_a_repeated_mode_or_a_mode_not_collected_at_the_counter()
    {
        using var books = new TestBooks();
        var customer = NewParty(books, "Split Payer", PartyType.Customer);
        var item = SavedItem(books, "FAN", 1000m, stock: 5);
        // Posts a credit bill of 1180 for one fan with the given payment parts.
        Result<SalesInvoice> Pay(params (PaymentMode Mode, decimal Amount)[] parts) => books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 1, 1000m) },
            PaymentParts = parts.Select(p => new PaymentPartInput { PaymentMode = p.Mode, Amount = p.Amount }).ToList(),
        });
        // Parts totalling 1180.01 exceed the 1180 bill.
        Assert.False(Pay((PaymentMode.Cash, 1000m), (PaymentMode.Upi, 180.01m)).Success);
        // The same mode twice is refused.
        Assert.False(Pay((PaymentMode.Cash, 100m), (PaymentMode.Cash, 100m)).Success);
        // A cheque part is refused.
        Assert.False(Pay((PaymentMode.Cheque, 100m)).Success);
        // A part of zero is refused.
        Assert.False(Pay((PaymentMode.Card, 0m)).Success);
        // None of the refused attempts moved stock.
        Assert.Equal(5m, Stock(books, item.Id));
        // Exactly 1180 paid makes the bill a non-credit one and leaves nothing on the customer's
        // ledger.
        var full = Pay((PaymentMode.Cash, 1000m), (PaymentMode.Card, 180m));
        Assert.True(full.Success, full.Error);
        Assert.False(full.Value!.IsCredit);
        Assert.Equal(0m, Net(books, customer.Name, VoucherType.SalesInvoice, full.Value.Id));
    }

    [Fact]
    public void A_purchase_return_sends_stock_back_and_debits_the_supplier()
    {
        using var books = new TestBooks();
        var supplier = NewParty(books, "Pune Mills", PartyType.Supplier);
        var item = SavedItem(books, "CLOTH", 300m);
        var bought = books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "PM-5", Lines = { Line(item, 10, 200m) },
        });
        Assert.True(bought.Success, bought.Error);

        var note = books.Get<DebitNoteService>().Create(new DebitNoteRequest
        {
            PartyId = supplier.Id, AgainstPurchaseInvoiceId = bought.Value!.Id, RefundMode = RefundMode.Refund,
            Lines = { Line(item, 4, 200m) },
        });
        Assert.True(note.Success, note.Error);
        // 10 bought − 4 sent back = 6.
        Assert.Equal(6m, Stock(books, item.Id));
        // 4 at 200 plus 18% = 944 debited to the supplier.
        Assert.Equal(944m, Net(books, supplier.Name, VoucherType.DebitNote, note.Value!.Id));
        // 7 more against the 6 left on the bill is refused.
        Assert.False(books.Get<DebitNoteService>().Create(new DebitNoteRequest
        {
            PartyId = supplier.Id, AgainstPurchaseInvoiceId = bought.Value.Id, RefundMode = RefundMode.Refund,
            Lines = { Line(item, 7, 200m) },
        }).Success);
    }

    [Fact]
    public void A_sales_order_and_an_accepted_quotation_are_converted_into_bills()
    {
        using var books = new TestBooks();
        var orders = books.Get<OrderService>();
        var customer = NewParty(books, "Hotel Sai", PartyType.Customer);
        var item = SavedItem(books, "PLATE", 30m, stock: 100);

        // Creating an order does not move stock.
        var order = orders.Create(new SalesOrderRequest { PartyId = customer.Id, Lines = { Line(item, 10, 30m) } });
        Assert.True(order.Success, order.Error);
        Assert.Equal(100m, Stock(books, item.Id));
        var bill = orders.ConvertToInvoice(order.Value!.Id);
        Assert.True(bill.Success, bill.Error);
        // 10 at 30 = 300 plus 18% = 354; stock drops to 90 only on conversion.
        Assert.Equal(354m, bill.Value!.GrandTotal);
        Assert.Equal(90m, Stock(books, item.Id));
        Assert.Equal(OrderStatus.Converted, orders.Get(order.Value.Id)!.Status);
        // A converted order cannot be converted again.
        Assert.False(orders.ConvertToInvoice(order.Value.Id).Success);

        var quote = orders.Create(new SalesOrderRequest { PartyId = customer.Id, IsQuotation = true, ValidUntil = DateTime.Today.AddDays(7), Lines = { Line(item, 5, 30m) } });
        Assert.True(quote.Success, quote.Error);
        // Accepting turns the quotation into an order, and a quotation can be accepted only once.
        var accepted = orders.AcceptQuotation(quote.Value!.Id);
        Assert.True(accepted.Success, accepted.Error);
        Assert.False(accepted.Value!.IsQuotation);
        Assert.False(orders.AcceptQuotation(quote.Value.Id).Success);
        var quoteBill = orders.ConvertToInvoice(accepted.Value!.Id);
        Assert.True(quoteBill.Success, quoteBill.Error);
        // Converting the accepted order takes 5 more: 90 − 5 = 85.
        Assert.Equal(85m, Stock(books, item.Id));
    }

    [Fact]
    public void A_purchase_order_is_received_in_part_and_the_rest_converted_into_a_bill()
    {
        using var books = new TestBooks();
        var orders = books.Get<PurchaseOrderService>();
        var invoices = books.Get<InvoiceService>();
        var supplier = NewParty(books, "Nashik Farms", PartyType.Supplier);
        var item = SavedItem(books, "ONION", 40m);
        var order = orders.Create(new PurchaseOrderRequest { PartyId = supplier.Id, Lines = { Line(item, 100, 25m) } });
        Assert.True(order.Success, order.Error);

        var part = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "NF-1", Lines = { Line(item, 40, 25m) },
        });
        Assert.True(part.Success, part.Error);
        // The 40 billed on NF-1 is recorded against the order, keyed by item id.
        var receipt = orders.RecordReceipt(order.Value!.Id, part.Value!.Id, new Dictionary<int, decimal> { [item.Id] = 40 });
        Assert.True(receipt.Success, receipt.Error);
        Assert.Equal(OrderStatus.PartiallyReceived, receipt.Value);
        var pending = orders.PendingLines(order.Value.Id);
        Assert.True(pending.Success, pending.Error);
        // One line remains, with 100 − 40 = 60 pending.
        Assert.Equal(60m, Assert.Single(pending.Value!).PendingQuantity);

        // ConvertToBill bills only the pending 60, bringing stock to 40 + 60 = 100.
        var rest = orders.ConvertToBill(order.Value.Id, supplierInvoiceNumber: "NF-2");
        Assert.True(rest.Success, rest.Error);
        Assert.Equal(100m, Stock(books, item.Id));
        Assert.Equal(OrderStatus.Converted, orders.Get(order.Value.Id)!.Status);
        // With nothing left pending, asking for pending lines of the converted order fails.
        Assert.False(orders.PendingLines(order.Value.Id).Success);
    }

    [Fact]
    public void A_purchase_order_naming_an_item_on_two_lines_is_billed_at_each_line_rate()
    {
        using var books = new TestBooks();
        var orders = books.Get<PurchaseOrderService>();
        var supplier = NewParty(books, "Pune Grains", PartyType.Supplier);
        var item = SavedItem(books, "RICE", 40m);
        var order = orders.Create(new PurchaseOrderRequest { PartyId = supplier.Id, Lines = { Line(item, 10, 25m), Line(item, 5, 30m) } });
        Assert.True(order.Success, order.Error);

        var bill = orders.ConvertToBill(order.Value!.Id, supplierInvoiceNumber: "PG-1");
        Assert.True(bill.Success, bill.Error);
        // Each line keeps its own rate: 10 × 25 + 5 × 30 = 400, with all 15 in stock.
        Assert.Equal(400m, bill.Value!.TotalTaxable);
        Assert.Equal(15m, Stock(books, item.Id));
        Assert.Equal(OrderStatus.Converted, orders.Get(order.Value.Id)!.Status);
    }

    [Fact]
    public void Bill_lists_and_searches_find_what_was_saved()
    {
        using var books = new TestBooks();
        var invoices = books.Get<InvoiceService>();
        var customer = NewParty(books, "Lata Sweets", PartyType.Customer);
        var supplier = NewParty(books, "Sugar Depot", PartyType.Supplier);
        var item = SavedItem(books, "SUGAR", 45m, stock: 50);
        var sale = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = customer.Id, IsCredit = true, Lines = { Line(item, 2, 45m) } });
        Assert.True(sale.Success, sale.Error);
        Assert.True(invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = WalkIn(books), PaymentMode = PaymentMode.Cash, Lines = { Line(item, 1, 45m) } }).Success);
        var purchase = invoices.CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "SD-9", Lines = { Line(item, 20, 35m) } });
        Assert.True(purchase.Success, purchase.Error);

        var today = DateTime.Today;
        // The search term matches the party name regardless of case.
        Assert.Equal(sale.Value!.Id, Assert.Single(invoices.SearchSales(today, today, "lata")).Id);
        Assert.Equal(1, invoices.CountSales(today, today, "lata"));
        // With no term both of today's sales count, the walk-in one included.
        Assert.Equal(2, invoices.CountSales(today, today, null));
        // The 30 days up to yesterday hold no bills.
        Assert.Empty(invoices.SearchSales(today.AddDays(-30), today.AddDays(-1), null));
        // Two bills are listed for today, the credit sale among them with 106 due.
        var day = invoices.DayBills(today, "");
        Assert.Equal(2, day.Count);
        Assert.Equal(106m, day.Single(r => r.Id == sale.Value.Id).Due);
        // Purchases are searched by the supplier's invoice number.
        Assert.Equal(purchase.Value!.Id, Assert.Single(invoices.SearchPurchases(today, today, "SD-9")).Id);
    }
}
