/*
 * Drives a day of trade through the services of a new firm and checks what the reporting side
 * makes of it: trial balance, profit and loss, balance sheet, day book, statements, stock and
 * dashboard figures, GSTR-1 JSON and its offline zip, GSTR-3B, the composition summary, pre-filing
 * checks, GSTR-2B matching, the ITC reversal register, year closing and reorder suggestions. Most
 * tests build their ledger through Trade, so their expected figures trace back to its quantities
 * and rates. Each test opens its own TestBooks and disposes it at the end.
 */
using System.IO.Compression;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another rather than in parallel, so every class
/// marked with this name shares that ordering.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class ReportsYearEndTests
{
    /// <summary>
    /// Given to Sharma Stationers so that sale counts as B2B in GSTR-1; the supplier number is the
    /// one a GSTR-2B file must name as ctin for its invoices to match Bharat Supplies.
    /// </summary>
    private const string CustomerGstin = "27AADCS0472N1Z2";
    private const string SupplierGstin = "29AAGCB7383J1Z4";

    /// <summary>A day's trade: a B2B and a walk-in sale, an interstate purchase, a receipt and a cash expense.</summary>
    private sealed record Day(int Pen, Party Sharma, Party Ravi, Party Bharat, SalesInvoice B2b, PurchaseInvoice Bought);

    /// <summary>
    /// Posts one day's trade and returns what later asserts need; with null dates the entries land
    /// on today, as the day-book test shows. From 100 pens opening it sells 10 at 150 to Sharma
    /// (1500 taxable, 1770 billed) and 2 at 150 to Ravi (300, 354), buys 20 at 100 from Bharat
    /// (2000, 2360 with IGST), receives 1000 cash from Sharma and pays a 500 electricity expense in
    /// cash.
    /// </summary>
    private static Day Trade(TestBooks books)
    {
        var pen = Shop.Item(books, "Pen", openQty: 100);
        var sharma = Shop.Party(books, "Sharma Stationers", PartyType.Customer, gstin: CustomerGstin);
        var ravi = Shop.Party(books, "Ravi", PartyType.Customer);
        var bharat = Shop.Party(books, "Bharat Supplies", PartyType.Supplier, state: "29", gstin: SupplierGstin);
        var b2b = Shop.Sale(books, sharma, null, (pen, 10, 150));
        Shop.Sale(books, ravi, null, (pen, 2, 150));
        var bought = Shop.Purchase(books, bharat, null, "BS-1", (pen, 20, 100));
        var cash = Shop.Ledger(books, "Cash");
        // The receipt is set against Sharma's ledger, leaving 1770 − 1000 = 770 owed by Sharma.
        Assert.True(books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today,
            AgainstLedgerId = sharma.LedgerId, BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 1000 }).Success);
        var expenses = books.Get<ExpenseService>();
        var light = expenses.CreateExpenseLedger("Electricity", direct: false).Value!.Id;
        // Paid in full, as PaidNowAmount equals TotalAmount, from the cash ledger, so the expense
        // adds 500 to money out and nothing to payables.
        Assert.True(expenses.Create(new ExpenseCreateRequest { ExpenseLedgerId = light, TotalAmount = 500, PaidNowAmount = 500,
            PaidFromLedgerId = cash, PaymentMode = PaymentMode.Cash }).Success);
        return new Day(pen, sharma, ravi, bharat, b2b, bought);
    }

    [Fact]
    public void The_trial_balance_agrees_and_profit_and_loss_and_the_balance_sheet_tell_the_year()
    {
        using var books = new TestBooks();
        Trade(books);
        var reports = books.Get<ReportService>();
        // Totals are taken as at tomorrow so today's entries fall inside the cut-off; equal
        // non-zero sides show every posting was double-entry.
        var (debit, credit) = reports.TrialBalanceTotals(DateTime.Today.AddDays(1));
        Assert.True(debit > 0);
        Assert.Equal(debit, credit);
        var pl = reports.ProfitAndLoss(DateTime.Today.AddDays(1));
        // Trading income is the two sales' taxable values, 1500 + 300; closing stock is 108 pens
        // at 100 each, 10800.
        Assert.Equal(1800m, pl.TradingIncome);
        Assert.Equal(10800m, pl.ClosingStock);
        Assert.Contains(new NameAmount("Electricity", 500), pl.Expenses);
        // Net profit is income plus closing stock less the 2000 purchase and the 500 expense: 1800
        // + 10800 − 2000 − 500 = 10100.
        Assert.Equal(1800m + 10800m - 2000m - 500m, pl.NetProfit);
        var sheet = reports.BalanceSheet(DateTime.Today.AddDays(1));
        // The balance sheet must carry the same profit, and assets must equal liabilities with it
        // included.
        Assert.Equal(pl.NetProfit, sheet.NetProfit);
        Assert.Equal(sheet.TotalAssets, sheet.TotalLiabilities);
        // The supplier's 2000 plus 18% IGST, still unpaid, shows as a 2360 liability.
        Assert.Contains(new NameAmount("Bharat Supplies", 2360), sheet.Liabilities);
    }

    [Fact]
    public void The_day_book_lists_the_day_and_a_party_statement_runs_its_balance()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        var reports = books.Get<ReportService>();
        var book = reports.DayBook(DateTime.Today, DateTime.Today);
        // Five entries: the two sales, the purchase, the receipt and the expense.
        Assert.Equal(5, book.Total);
        // Money in is only the 1000 receipt and money out only the 500 expense; credit sales and
        // the unpaid purchase move no cash.
        Assert.Equal((1000m, 500m), (book.MoneyIn, book.MoneyOut));
        var sale = book.Entries.Single(e => e.Number == day.B2b.InvoiceNumber);
        Assert.Equal(1770m, sale.Amount);
        // DayBookDetails builds a detail view from a day-book entry, and its title carries the
        // invoice number.
        Assert.Contains(day.B2b.InvoiceNumber, reports.DayBookDetails(sale).Title);
        var statement = reports.PartyStatement(day.Sharma.LedgerId, books.Year.StartDate, DateTime.Today.AddDays(1));
        // The party statement and the ledger statement both end on Sharma's running balance, 1770
        // billed less 1000 received.
        Assert.Equal(770m, statement[^1].Balance);
        Assert.Equal(770m, reports.LedgerStatement(day.Sharma.LedgerId, books.Year.StartDate, DateTime.Today.AddDays(1))[^1].Balance);
    }

    [Fact]
    public void The_stock_summary_and_the_dashboard_tell_todays_sales_stock_and_money_owed()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        var row = books.Get<StockService>().Summary().Single(r => r.ItemId == day.Pen);
        // 100 opening − 10 − 2 sold + 20 bought = 108 pens, valued at 100 each = 10800.
        Assert.Equal((108m, 10800m), (row.Quantity, row.Value));
        var stats = books.Get<DashboardService>().Get();
        // Sales today are 1770 + 354 gross; receivables are Sharma's 770 plus Ravi's unpaid 354 =
        // 1124; payables are Bharat's 2360.
        Assert.Equal((2124m, 1124m, 2360m, 10800m), (stats.SalesToday, stats.Receivables, stats.Payables, stats.StockValue));
        // This month's window is today alone and last month's is yesterday alone, so last-month
        // sales come out zero and both of today's bills count as this month's.
        var home = books.Get<DashboardService>().HomeSummary(DateTime.Today, DateTime.Today, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));
        Assert.Equal((2124m, 0m, 2, 1124m, 2), (home.SalesMonth, home.SalesLastMonth, home.ReceivableParties, home.Receivables, home.InvoicesThisMonth));
    }

    [Fact]
    public void GSTR1_carries_B2B_B2C_and_HSN_rows_and_zips_for_the_offline_tool()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        var json = books.Get<ReportService>().Gstr1Json(DateTime.Today, DateTime.Today);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The firm's own GSTIN comes from the company TestBooks sets up, not from the trade.
        Assert.Equal("27AAPFU0939F1ZV", root.GetProperty("gstin").GetString());
        // Only Sharma has a GSTIN, so exactly one B2B party entry appears, carrying the B2B
        // invoice.
        var b2b = Assert.Single(root.GetProperty("b2b").EnumerateArray().ToList());
        Assert.Equal(CustomerGstin, b2b.GetProperty("ctin").GetString());
        Assert.Equal(day.B2b.InvoiceNumber, b2b.GetProperty("inv")[0].GetProperty("inum").GetString());
        var b2cs = Assert.Single(root.GetProperty("b2cs").EnumerateArray().ToList());
        // Ravi's sale goes to the B2C small table: 300 taxable with 9% central tax = 27.
        Assert.Equal((300m, 27m), (b2cs.GetProperty("txval").GetDecimal(), b2cs.GetProperty("camt").GetDecimal()));
        // The HSN summary only needs to be present and non-empty here.
        Assert.True(root.GetProperty("hsn").EnumerateObject().Any());

        using var zip = new MemoryStream();
        // WriteZip puts the JSON into a single archive entry whose expected name carries the given
        // date and the firm's GSTIN.
        Gstr1OfflineFile.WriteZip(zip, json, new DateTime(2026, 7, 5));
        // The stream is rewound before it is read back as an archive.
        zip.Position = 0;
        using var archive = new ZipArchive(zip);
        var entry = Assert.Single(archive.Entries);
        Assert.Equal("returns_05072026_R1_27AAPFU0939F1ZV_offline.json", entry.FullName);
        using var reader = new StreamReader(entry.Open());
        // The entry must hold the JSON text unchanged.
        Assert.Equal(json, reader.ReadToEnd());
    }

    [Fact]
    public void GSTR3B_nets_output_tax_against_input_credit_by_head()
    {
        using var books = new TestBooks();
        Trade(books);
        var result = books.Get<ReportService>().Gstr3B(DateTime.Today, DateTime.Today);
        // Outward taxable is the two sales' 1800; inward is the 2000 purchase.
        Assert.Equal((1800m, 2000m), (result.OutwardTaxable, result.InwardTaxable));
        var heads = result.Heads.ToDictionary(h => h.Name);
        // CGST output is 9% of 1800 = 162, with no CGST credit since the only purchase was
        // interstate.
        Assert.Equal((162m, 0m), (heads["CGST"].Output, heads["CGST"].Input));
        // All 360 of credit sits in IGST, which has no output to absorb it, so the whole 360 is
        // carried forward rather than set against CGST or SGST.
        Assert.Equal((0m, 360m, 360m), (heads["IGST"].Output, heads["IGST"].Input, heads["IGST"].CarryForward));
        // The payable is 162 CGST plus the matching 162 SGST = 324, untouched by the IGST credit.
        Assert.Equal(324m, result.TotalPayable);
    }

    [Fact]
    public void A_composition_firm_gets_its_turnover_and_levy_summary()
    {
        // Books set up under the composition scheme as a trader, whose levy the summary works out
        // from turnover.
        using var books = new TestBooks(scheme: GstScheme.Composition, category: CompositionCategory.Trader);
        var pen = Shop.Item(books, "Pen", openQty: 50);
        var ravi = Shop.Party(books, "Ravi", PartyType.Customer);
        Shop.Sale(books, ravi, null, (pen, 10, 100));
        var row = Assert.Single(books.Get<ReportService>().CompositionSummary(DateTime.Today, DateTime.Today));
        // 10 at 100 gives 1000 turnover with no returns to net off; the levy is 0.5% each of
        // central and state tax, 5 apiece.
        Assert.Equal((1000m, 1000m, 5m, 5m), (row.SalesTurnover, row.NetTurnover, row.Cgst, row.Sgst));
        var working = books.Get<GstFilingService>().CompositionWorking(DateTime.Today, DateTime.Today);
        Assert.Equal((1000m, 5m), (working.NetTurnover, working.CalculatedCgst));
        // A composition firm gets no GSTR-1 JSON: asking for it throws.
        Assert.Throws<InvalidOperationException>(() => books.Get<ReportService>().Gstr1Json(DateTime.Today, DateTime.Today));
    }

    [Fact]
    public void The_pre_filing_checks_find_a_bad_party_GSTIN_and_a_line_without_HSN()
    {
        using var books = new TestBooks();
        // The shape callback clears the HSN code so the item fails the every-item HSN check.
        var bare = Shop.Item(books, "Loose Goods", openQty: 10, shape: i => i.HsnCode = null);
        // This party's GSTIN fails the check-digit test while the company's own GSTIN passes.
        var wrongDigit = Shop.Party(books, "Wrong Digit Traders", PartyType.Customer, gstin: "27AABCU9603R1ZM");
        Shop.Sale(books, wrongDigit, null, (bare, 1, 100));
        // Check names may carry a suffix after " · "; keying on the part before it lets the
        // asserts use fixed names.
        var checks = books.Get<GstFilingService>().PreFilingChecks(DateTime.Today, DateTime.Today).ToDictionary(c => c.Name.Split(" · ")[0]);
        Assert.True(checks["Company GSTIN"].Ok);
        Assert.False(checks["GSTIN check digits"].Ok);
        Assert.Contains("Wrong Digit Traders", checks["GSTIN check digits"].Detail);
        Assert.False(checks["HSN/SAC on every item"].Ok);
        Assert.Contains("Loose Goods", checks["HSN/SAC on every item"].Detail);
    }

    [Fact]
    public void A_GSTR2B_file_is_matched_against_purchases_and_a_mismatch_is_resolved()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        // A second purchase, BS-2, is dated today in the books while the portal file below dates
        // it yesterday.
        var late = Shop.Purchase(books, day.Bharat, null, "BS-2", (day.Pen, 5, 100));
        var today = DateTime.Today;
        // Builds one portal invoice object: in the $$ raw string single braces are literal JSON
        // and double braces interpolate, with the date in dd-MM-yyyy.
        string Doc(string number, DateTime date, decimal value, decimal taxable, decimal igst) =>
            $$"""{"inum":"{{number}}","dt":"{{date:dd-MM-yyyy}}","val":{{value}},"txval":{{taxable}},"igst":{{igst}},"cgst":0,"sgst":0,"cess":0,"itcavl":"Y"}""";
        // The file wraps the return in data with the firm's GSTIN and the period as MMyyyy: BS-1
        // matches the first purchase on every figure, BS-2 differs only by date, and BS-9 has no
        // purchase in the books.
        var json = "{\"data\":{\"gstin\":\"27AAPFU0939F1ZV\",\"rtnprd\":\"" + today.ToString("MMyyyy") + "\",\"docdata\":{\"b2b\":[{\"ctin\":\""
            + SupplierGstin + "\",\"trdnm\":\"Bharat Supplies\",\"inv\":[" + Doc("BS-1", today, 2360, 2000, 360) + ","
            + Doc("BS-2", today.AddDays(-1), 590, 500, 90) + "," + Doc("BS-9", today, 118, 100, 18) + "]}]}}}";
        var path = Path.Combine(books.Folder, "gstr2b.json");
        File.WriteAllText(path, json);
        var reconciliation = books.Get<Gstr2bReconciliationService>();
        var imported = reconciliation.ImportFile(path);
        Assert.True(imported.Success, imported.Error);
        // Three documents come out as one exact match, one partial and one found only on the
        // portal.
        Assert.Equal((3, 1, 1, 1), (imported.Value!.DocumentCount, imported.Value.Exact, imported.Value.Partial, imported.Value.PortalOnly));
        // Importing the same file again is reported as a duplicate.
        Assert.True(reconciliation.ImportFile(path).Value!.Duplicate);

        // Reports are looked up by period in yyyy-MM form.
        var report = reconciliation.Latest(today.ToString("yyyy-MM"));
        var mismatch = report.Rows.Single(r => r.DocumentNumber == "BS-2");
        // BS-2 is tied to the late purchase, with status DirectoryMatch and the document date as
        // its only difference.
        Assert.Equal((late.Id, Gstr2bMatchStatus.DirectoryMatch, Gstr2bDifference.DocumentDate), (mismatch.PurchaseInvoiceId!.Value, mismatch.Status, mismatch.Differences));
        // Resolving needs a non-blank note; a single space is refused.
        Assert.False(reconciliation.Resolve(mismatch.PortalDocumentId!.Value, null, Gstr2bResolution.AskSupplierToAmend, " ").Success);
        Assert.True(reconciliation.Resolve(mismatch.PortalDocumentId.Value, late.Id, Gstr2bResolution.AcceptedInGstr3b, "date typo").Success);
        // Once BS-2 is accepted against the late purchase, the latest report counts it with BS-1
        // as exact, 2 in all.
        Assert.Equal(2, reconciliation.Latest(today.ToString("yyyy-MM"))!.Exact);
    }

    [Fact]
    public void The_ITC_reversal_register_approves_rejects_and_sums_Table_4B1()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        var stock = books.Get<StockService>();
        var itc = books.Get<ItcReversalService>();
        // Takes qty pens out of stock with the given reason and opens a pending ITC reversal for
        // that adjustment, returning the reversal's id.
        int Removal(decimal qty, StockAdjustmentReason reason)
        {
            var moved = stock.Adjust(day.Pen, -qty, "Shop loss", reason);
            Assert.True(moved.Success, moved.Error);
            return itc.CreateForAdjustment(moved.Value, day.Pen, null, qty, reason, DateTime.Today).Value!.Value;
        }
        var theft = Removal(2, StockAdjustmentReason.Theft);
        var broken = Removal(1, StockAdjustmentReason.Breakage);
        Assert.Equal(2, itc.PendingCount());
        var period = DateTime.Today.ToString("yyyy-MM");
        // The period must be in yyyy-MM form, so a month name is refused.
        Assert.False(itc.Approve(theft, "July").Success);
        Assert.True(itc.Approve(theft, period).Success);
        // A reversal already approved cannot be approved again.
        Assert.False(itc.Approve(theft, period).Success);
        // Rejecting needs a non-blank reason.
        Assert.False(itc.Reject(broken, " ").Success);
        Assert.True(itc.Reject(broken, "found it").Success);
        Assert.Equal(0, itc.PendingCount());
        var statuses = itc.List().ToDictionary(r => r.Id, r => r.Status);
        Assert.Equal((ItcReversalStatus.Posted, ItcReversalStatus.Rejected), (statuses[theft], statuses[broken]));
        // Only the approved theft reaches Table 4B(1); the rejected breakage stays out.
        var table = Assert.Single(itc.Table4B1(period));
        // Two pens at the 100 cost carry 18% of 200 = 36 of IGST credit, the only head used here,
        // counted as one entry.
        Assert.Equal((0m, 0m, 36m, 36m, 1), (table.Cgst, table.Sgst, table.Igst, table.Total, table.EntryCount));
        var journal = itc.Find(theft)!.JournalVoucherId;
        // The journal posted on approval belongs to the reversal register and cannot be cancelled
        // from the voucher side.
        Assert.Contains("GST reversal register", books.Get<VoucherService>().CancelJournal(journal).Error);
        // GSTR-3B IGST input drops from 360 to 360 − 36 = 324 once the reversal is posted.
        Assert.Equal(324m, books.Get<ReportService>().Gstr3B(DateTime.Today, DateTime.Today).Heads.Single(h => h.Name == "IGST").Input);
    }

    [Fact]
    public void Closing_last_year_carries_its_balances_forward_and_reopening_undoes_it()
    {
        // firstYearAgo: 1 sets up a previous financial year that has already ended, so there is a
        // year to close.
        using var books = new TestBooks(firstYearAgo: 1);
        var last = books.Get<YearEndService>().YearToClose()!;
        // The year to close ends the day before the current year starts.
        Assert.Equal(books.Year.StartDate.AddDays(-1), last.EndDate);
        var repair = Shop.Item(books, "Repair", shape: i => i.IsService = true);
        var sharma = Shop.Party(books, "Sharma Stationers", PartyType.Customer, gstin: CustomerGstin);
        // A 1000 service sale on the last day of that year gives it a 1000 profit and leaves
        // Sharma owing 1180 with 18% tax.
        Shop.Sale(books, sharma, last.EndDate, (repair, 1, 1000));

        var yearEnd = books.Get<YearEndService>();
        Assert.Equal(1000m, yearEnd.PreviewLastYear()!.Profit);
        // Every pre-close check must pass; a failing check's name becomes the assertion message.
        Assert.All(yearEnd.PreCloseChecklist(), c => Assert.True(c.Ok, c.Name));
        var closed = yearEnd.CloseLastYear();
        Assert.True(closed.Success, closed.Error);
        // CloseLastYear returns the closed year, now locked.
        Assert.True(closed.Value!.IsLocked);
        var reports = books.Get<ReportService>();
        // The current year starts with no income once the old year's profit has been carried
        // forward.
        Assert.Empty(reports.ProfitAndLoss().Incomes);
        var sheet = reports.BalanceSheet();
        // The 1000 profit moves to Retained Earnings and Sharma's 1180 balance carries forward as
        // an asset.
        Assert.Contains(new NameAmount("Retained Earnings", 1000), sheet.Liabilities);
        Assert.Contains(new NameAmount("Sharma Stationers", 1180), sheet.Assets);
        // A new bill dated inside the locked year is refused.
        Assert.False(books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest { PartyId = sharma.Id, InvoiceDate = last.EndDate,
            IsCredit = true, Lines = [new() { ItemId = repair, Quantity = 1, Rate = 10 }] }).Success);

        Assert.True(yearEnd.CanReopen().Success);
        var reopened = yearEnd.ReopenLastYear();
        Assert.True(reopened.Success, reopened.Error);
        Assert.False(reopened.Value!.IsLocked);
        // Reopening unlocks the year and its 1000 of sales appear again in profit and loss; the
        // name suffix after " · " is trimmed before comparing.
        Assert.Contains(new NameAmount("Sales", 1000), reports.ProfitAndLoss().Incomes.Select(i => i with { Name = i.Name.Split(" · ")[0] }));
    }

    [Fact]
    public void Reorder_suggestions_name_the_item_running_low_and_its_last_supplier()
    {
        using var books = new TestBooks();
        var pen = Shop.Item(books, "Pen");
        Shop.Item(books, "Stapler", openQty: 500);
        var bharat = Shop.Party(books, "Bharat Supplies", PartyType.Supplier, state: "29", gstin: SupplierGstin);
        // 12 pens bought at 90 and 8 sold leave 4; the stapler, with 500 in stock, is not
        // suggested.
        Shop.Purchase(books, bharat, null, "BS-1", (pen, 12, 90));
        Shop.Sale(books, Shop.Party(books, "Ravi", PartyType.Customer), null, (pen, 8, 150));
        var suggestion = Assert.Single(books.Get<PurchasePlanningService>().Suggestions(30));
        // The suggestion names the pen's last supplier and last purchase rate, with 4 in stock.
        Assert.Equal((pen, "Bharat Supplies", 90m, 4m), (suggestion.ItemId, suggestion.Supplier, suggestion.LastRate, suggestion.Stock));
        Assert.True(suggestion.SuggestedQty > 0);
    }

    [Fact]
    public void A_receipt_cancelled_the_same_day_stays_in_the_day_book_marked_cancelled_and_out_of_its_money()
    {
        using var books = new TestBooks();
        var day = Trade(books);
        var vouchers = books.Get<VoucherService>();
        // An extra 354 receipt against Ravi, cancelled the same day.
        var extra = vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = day.Ravi.LedgerId,
            BankCashLedgerId = Shop.Ledger(books, "Cash"), PaymentMode = PaymentMode.Cash, Amount = 354 }).Value!;
        Assert.True(vouchers.CancelReceipt(extra.Id, "wrong party").Success);
        var book = books.Get<ReportService>().DayBook(DateTime.Today, DateTime.Today);
        // The cancelled receipt still appears in the day book, marked Cancelled.
        Assert.Equal(DayBookStatus.Cancelled, book.Entries.Single(e => e.Number == extra.VoucherNumber).Status);
        // Money in is still only the first 1000: the cancelled 354 is left out.
        Assert.Equal((1000m, 500m), (book.MoneyIn, book.MoneyOut));
        var (debit, credit) = books.Get<ReportService>().TrialBalanceTotals();
        // The trial balance still agrees after the cancellation.
        Assert.Equal(debit, credit);
    }

    [Fact]
    public void A_GSTR2B_file_is_refused_when_it_is_not_this_firms_or_not_a_portal_file()
    {
        using var books = new TestBooks();
        var reconciliation = books.Get<Gstr2bReconciliationService>();
        string File2b(string name, string text) { var path = Path.Combine(books.Folder, name); File.WriteAllText(path, text); return path; }
        // A file with the supplier's GSTIN as its own, at top level and without the data wrapper,
        // is not this firm's return.
        var other = "{\"gstin\":\"" + SupplierGstin + "\",\"rtnprd\":\"" + DateTime.Today.ToString("MMyyyy") + "\",\"b2b\":[{\"ctin\":\"" + CustomerGstin
            + "\",\"inv\":[{\"inum\":\"X-1\",\"dt\":\"" + DateTime.Today.ToString("dd-MM-yyyy") + "\",\"val\":118,\"txval\":100,\"igst\":18}]}]}";
        Assert.False(reconciliation.ImportFile(File2b("other.json", other)).Success);
        // Text that is not JSON is refused with a parse error message.
        Assert.Contains("Invalid GSTR-2B JSON", reconciliation.ImportFile(File2b("broken.json", "{ not json")).Error);
        // The same text under a .txt name is refused with an error mentioning the JSON downloaded.
        Assert.Contains("JSON downloaded", reconciliation.ImportFile(File2b("gstr2b.txt", other)).Error);
        // None of the refused files left a report for the period.
        Assert.Null(reconciliation.Latest(DateTime.Today.ToString("yyyy-MM")));
    }

    [Fact]
    public void A_closed_year_refuses_changes_and_nothing_is_closed_before_a_year_has_ended()
    {
        using var fresh = new TestBooks();
        // A firm whose only year is the current one has nothing to preview, close or reopen.
        Assert.Null(fresh.Get<YearEndService>().PreviewLastYear());
        Assert.False(fresh.Get<YearEndService>().CloseLastYear().Success);
        Assert.False(fresh.Get<YearEndService>().CanReopen().Success);

        using var books = new TestBooks(firstYearAgo: 1);
        var last = books.Get<YearEndService>().YearToClose()!;
        var ravi = Shop.Party(books, "Ravi", PartyType.Customer);
        var receipt = books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher { VoucherDate = last.EndDate, AgainstLedgerId = ravi.LedgerId,
            BankCashLedgerId = Shop.Ledger(books, "Cash"), PaymentMode = PaymentMode.Cash, Amount = 100 });
        // A receipt dated on the old year's last day is booked in that year.
        Assert.Equal(last.Id, receipt.Value!.FinancialYearId);
        Assert.True(books.Get<YearEndService>().CloseLastYear().Success);
        // Once the year is closed, cancelling that receipt is refused.
        Assert.Contains("closed year", books.Get<VoucherService>().CancelReceipt(receipt.Value.Id).Error);
    }
}
