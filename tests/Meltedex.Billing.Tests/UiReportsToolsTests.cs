/*
 * Each test builds a fresh TestBooks firm, so no test sees another's rows. Four of the five tests
 * first post the same counter sale through CashSale, then call the service the screen would call
 * and check what it returns. The sale gives known numbers to check: 100 at 18% GST makes a grand
 * total of 118, paid in a single cash part.
 */
using System.IO.Compression;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The jobs of the report, GST and tools screens, through the service calls those screens make
/// with the values they hold: the day book and trial balance for a period, the GSTR-1 file,
/// the message history's remove, and Invoice Studio's saved layout.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class UiReportsToolsTests
{
    /// <summary>A cash sale of one service at 100 with 18% GST (118 paid in cash), as the counter bill posts it.</summary>
    private static SalesInvoice CashSale(TestBooks books)
    {
        // The context is used only to find an 18% slab and a unit; the item itself is saved
        // through MasterDataService, which applies its own rules.
        using (var db = books.Db())
        {
            var slab = db.TaxSlabs.First(s => s.IgstRate == 18m);
            var unit = db.Units.First();
            var item = new Item { ItemCode = "SRV1", ItemName = "Fitting charge", IsService = true, TaxSlabId = slab.Id, PrimaryUnitId = unit.Id, SaleRate = 100m, IsActive = true };
            var saved = books.Get<MasterDataService>().SaveItem(item);
            Assert.True(saved.Success, saved.Error);
        }
        // Single fails the setup unless the search by code finds exactly one item.
        var itemId = books.Get<MasterDataService>().Items("SRV1").Single().Id;
        int walkIn;
        // DbSeeder seeds the walk-in customer under a known name, so a cash sale needs no party of
        // its own.
        using (var db = books.Db()) walkIn = db.Parties.Single(p => p.Name == Meltedex.Billing.Data.DbSeeder.WalkInCustomerName).Id;
        // The one payment part of 118 matches the bill: 100 plus 18% GST is 100 + 18 = 118.
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = walkIn,
            PaymentMode = PaymentMode.Cash,
            PaymentParts = [new PaymentPartInput { PaymentMode = PaymentMode.Cash, Amount = 118m }],
            Lines = [new InvoiceLineInput { ItemId = itemId, Quantity = 1, Rate = 100m }]
        });
        Assert.True(sale.Success, sale.Error);
        return sale.Value!;
    }

    [Fact]
    public void Day_book_for_today_lists_a_cash_sale_with_its_money_in()
    {
        using var books = new TestBooks();
        var sale = CashSale(books);

        var day = books.Get<ReportService>().DayBook(DateTime.Today, DateTime.Today, DayBookFilter.All, null, 0, 150, CancellationToken.None);

        // Single with the predicate requires exactly one sales-invoice entry in today's day book;
        // entries of other types are ignored.
        var entry = Assert.Single(day.Entries, e => e.Type == VoucherType.SalesInvoice);
        Assert.Equal(sale.InvoiceNumber, entry.Number);
        Assert.Equal(DayBookStatus.Posted, entry.Status);
        // MoneyIn must equal the whole grand total, 118 here, because the bill is paid in full in
        // cash.
        Assert.Equal(sale.GrandTotal, entry.MoneyIn);
    }

    [Fact]
    public void Trial_balance_as_on_today_stays_level_after_a_sale()
    {
        using var books = new TestBooks();
        CashSale(books);

        var rows = books.Get<ReportService>().TrialBalance(DateTime.Today);

        // A credit is required first, so an empty trial balance, where both sums are zero, cannot
        // pass the level check.
        Assert.Contains(rows, r => r.Credit > 0);
        // Level means total debits equal total credits across every row.
        Assert.Equal(rows.Sum(r => r.Debit), rows.Sum(r => r.Credit));
    }

    [Fact]
    public void Gstr1_file_for_the_period_is_a_zip_holding_the_firms_return()
    {
        using var books = new TestBooks();
        CashSale(books);
        var reports = books.Get<ReportService>();

        // As the GST summary's ZIP button does: the return's JSON, then the offline tool's zip.
        var json = reports.Gstr1Json(DateTime.Today, DateTime.Today);
        using var stream = new MemoryStream();
        Gstr1OfflineFile.WriteZip(stream, json, DateTime.Now);

        // Rewinds the stream WriteZip filled, so the archive is read from its start.
        stream.Position = 0;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // The zip must hold exactly one file.
        var entry = Assert.Single(zip.Entries);
        using var reader = new StreamReader(entry.Open());
        var inside = reader.ReadToEnd();
        Assert.Contains(books.Company.Gstin!, inside);
        // GstinOf reads the GSTIN back out of the JSON, and it must be the firm's own.
        Assert.Equal(books.Company.Gstin, Gstr1OfflineFile.GstinOf(json));
    }

    [Fact]
    public void Removing_a_waiting_message_from_the_history_marks_it_removed_and_refuses_a_second_remove()
    {
        using var books = new TestBooks();
        var sale = CashSale(books);
        var messaging = books.Get<WhatsAppMessagingService>();
        var settings = messaging.GetSettings();
        // Settings and consent are saved before Queue; the test then expects the new message to
        // wait in the Queued state.
        settings.SendMode = WhatsAppSendMode.AutoAttachConfiguredPdf;
        Assert.True(messaging.SaveSettings(settings).Success);
        Assert.True(messaging.RecordConsent("9876543210", true, null, "Saved mobile number").Success);
        var queued = messaging.Queue(new WhatsAppQueueRequest(Guid.NewGuid(), WhatsAppDocumentType.SalesInvoice,
            sale.Id, sale.InvoiceNumber, null, "9876543210", "Your bill " + sale.InvoiceNumber));
        Assert.True(queued.Success, queued.Error);
        Assert.Equal(WhatsAppOutboxStatus.Queued, queued.Value!.Status);

        Assert.True(messaging.Cancel(queued.Value.Id).Success);

        // The outbox search covers the past month up to today, which takes in the message queued
        // moments ago.
        var filter = new WhatsAppOutboxFilter(DateTime.Today.AddMonths(-1), DateTime.Today);
        var row = Assert.Single(messaging.SearchOutbox(filter));
        // A removed message stays in the history with the SkippedNoConsent status, and Single also
        // proves Cancel added no second row.
        Assert.Equal(WhatsAppOutboxStatus.SkippedNoConsent, row.Status);
        // A second Cancel on the same id must fail, since the message is no longer waiting.
        Assert.False(messaging.Cancel(queued.Value.Id).Success);
    }

    [Fact]
    public void Invoice_studio_layout_saved_to_the_firm_comes_back_when_the_firm_is_reopened()
    {
        using var books = new TestBooks();
        var companies = books.Get<CompanyService>();
        const string layout = "{\"TemplateId\":\"tpl-classic\",\"Accent\":\"#112233\",\"ThermalTemplateId\":\"thermal-bold\",\"ThermalPaperWidthMm\":80}";

        var saved = companies.SaveInvoiceTemplateJson(books.Company.Id, layout);

        Assert.True(saved.Success, saved.Error);
        // The JSON must come back character for character, read through GetCurrentCompany as a
        // reopened firm reads it.
        Assert.Equal(layout, companies.GetCurrentCompany()!.InvoiceTemplateJson);
    }
}
