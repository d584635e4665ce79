/*
 * Checks three slips through the services the screens call: a day book search by bill number,
 * undoing a restore by restoring the safety copy it left, and a second Check now after this PC was
 * removed from the cloud firm's devices. Each test builds its own TestBooks or CloudRig and
 * disposes it at the end. The xUnit collection keeps these tests from running in parallel with
 * others that share the licence runtime.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Day book Find, undoing a restore and Check now after a failed sign-in refresh, through the
/// services the screens call.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class ServiceSlipTests
{
    [Fact]
    public void Day_book_Find_by_a_bill_number_shows_that_bill_alone_and_nonsense_shows_no_rows()
    {
        using var books = new TestBooks();
        var (item, party) = (Shop.Item(books, "Notebook", openQty: 10), Shop.Party(books, "Asha Stores", PartyType.Customer));
        Shop.Sale(books, party, null, (item, 1, 150));
        // Two bills for the same party and item on the same day, so the search can only single out
        // the second one by its number.
        var second = Shop.Sale(books, party, null, (item, 2, 150));
        var reports = books.Get<ReportService>();

        var found = reports.DayBook(DateTime.Today, DateTime.Today, search: second.InvoiceNumber);

        Assert.Equal(second.InvoiceNumber, Assert.Single(found.Entries).Number);
        // Text that matches no bill gives an empty list, not every row of the day.
        Assert.Empty(reports.DayBook(DateTime.Today, DateTime.Today, search: "qzxw nothing").Entries);
    }

    [Fact]
    public void Restoring_the_PreRestore_copy_at_once_brings_back_the_bill_saved_after_the_backup()
    {
        using var books = new TestBooks();
        var maintenance = books.Get<MaintenanceService>();
        var (backup, safety) = (Path.Combine(books.Folder, "saved.bak"), Path.Combine(books.Folder, "safety"));
        Assert.True(maintenance.BackupTo(backup).Success);
        var bill = Shop.Sale(books, Shop.Party(books, "Asha Stores", PartyType.Customer), null, (Shop.Item(books, "Notebook", openQty: 10), 1, 150));
        // This restore returns the books to the backup, which has no bill; the safety folder
        // passed here is where the copy taken before the restore is looked for below.
        Assert.True(maintenance.RestoreFrom(backup, safetyCopyFolder: safety).Success);

        // Assert.Single requires exactly one PreRestore file in the folder, and restoring that
        // file is the undo.
        var undone = maintenance.RestoreFrom(Assert.Single(Directory.GetFiles(safety, "*_PreRestore_*.bak")), safetyCopyFolder: safety);

        Assert.True(undone.Success, undone.Error);
        using var db = books.Db();
        Assert.Equal(bill.InvoiceNumber, Assert.Single(db.SalesInvoices).InvoiceNumber);
    }

    [Fact]
    public async Task Check_now_on_a_PC_removed_from_the_firms_devices_reports_sign_in_needed_and_throws_nothing()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        Assert.True((await pc.Books.Get<CloudDevicesClient>().RemoveAsync(Assert.Single(cloud.Book.Devices.Keys), default)).Success);
        var runner = pc.Books.Get<CloudSyncBackgroundRunner>();

        // Only the second press is checked: it must come back as a result with NeedsSignIn set
        // rather than an exception.
        await runner.SyncNowAsync();
        var again = await runner.SyncNowAsync();

        Assert.True(again.NeedsSignIn);
    }
}
