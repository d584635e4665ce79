using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The main window's guides and its "needs you" pill, through the services it asks with the
/// values it passes: a tour started from its dashboard key or a palette pick, the stock guide's
/// plan for an item of the books as the palette hands it to the window, and the urgent actions
/// the top bar counts.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class ShellGuideTests
{
    [Fact]
    public void A_tour_starts_at_the_sidebar_screen_it_names_and_the_stock_guide_plans_each_item_as_the_books_hold_it()
    {
        using var books = new TestBooks(businessType: BusinessType.Pharmacy);
        var coach = books.Get<CoachRunner>();
        // Dashboard keys "coach:<id>" reach MainForm.StartCoach with the prefix cut; the first step
        // is the sidebar key the window highlights, and choosing it there moves the tour on.
        foreach (var (key, sidebar) in new[] { ("coach:make-bill", "counter"), ("coach:record-payment", "moneyin"), ("coach:change-stock", "stockcount") })
        {
            Assert.True(coach.Start(key[6..]).Success, key);
            Assert.Equal((CoachSurface.SidebarKey, sidebar), (coach.Current!.Surface, coach.Current.Target));
        }
        Assert.True(coach.Complete(CoachSurface.SidebarKey, "stockcount"));
        Assert.Equal((CoachSurface.HtmlSelector, 2), (coach.Current!.Surface, coach.StepNumber));
        Assert.False(coach.Start("no-such-tour").Success);

        // A bought batch is counted on its own row; an item never stocked takes its opening stock
        // as a new batch, with an expiry in a pharmacy.
        var syrup = Shop.Item(books, "Cough Syrup", gst: 12, shape: i => i.TrackBatches = true);
        var caps = Shop.Item(books, "Amoxy Caps", gst: 12, shape: i => i.TrackBatches = true);
        var supplier = Shop.Party(books, "Pharma Distributors", PartyType.Supplier);
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "PD-1",
            Lines = [new() { ItemId = syrup, Quantity = 5, Rate = 50, BatchNumber = "OLD", BatchExpiry = DateTime.Today.AddYears(1), BatchMrp = 90 }] }).Success);
        var planner = books.Get<AskMeltedexStockWorkflow>();
        var counted = planner.Plan("update stock of cough syrup batch OLD");
        Assert.Equal(StockGuideMatchStatus.Ready, counted.Status);
        Assert.Equal((syrup, StockEntryMode.PhysicalStockCount, "OLD"), (counted.Plan!.ItemId, counted.Plan.Mode, counted.Plan.BatchNumber));
        // MainForm.StartStockGuide: the coach takes the plan, the stock screen opens, its sidebar key is selected.
        Assert.True(coach.StartStock(counted.Plan).Success);
        Assert.True(coach.Complete(CoachSurface.SidebarKey, "stockcount"));
        Assert.Equal($"#stockCountGrid tr[data-item-id=\"{syrup}\"] input[data-guide-target=\"true\"]", coach.Current!.Target);

        var opening = planner.Plan("update stock of amoxy caps").Plan!;
        Assert.Equal((caps, StockEntryMode.OpeningStock, true, true), (opening.ItemId, opening.Mode, opening.RequiresNewBatchDetails, opening.RequiresBatchExpiry));
        Assert.True(coach.StartStock(opening).Success);
        Assert.Equal(["Coach_ChangeStock_Open", "Coach_ChangeStock_Batch", "Coach_ChangeStock_Expiry", "Coach_ChangeStock_Enter", "Coach_ChangeStock_Save"],
            coach.Tour!.Steps.Select(s => s.InstructionKey));
    }

    [Fact]
    public void The_needs_you_pill_counts_a_missing_backup_and_an_expired_batch_and_empties_when_both_are_settled()
    {
        using var books = new TestBooks();
        var notices = books.Get<NotificationService>();
        // As MainForm.RefreshAttentionPill reads the dashboard's actions.
        List<ActionItem> Pill()
        {
            var actions = notices.Actions();
            return ActionAttention.NeedsPill(actions) ? ActionAttention.Urgent(actions).Where(x => !x.HasTopBarSignal).ToList() : [];
        }
        var syrup = Shop.Item(books, "Cough Syrup", gst: 12, shape: i => i.TrackBatches = true);
        var supplier = Shop.Party(books, "Pharma Distributors", PartyType.Supplier);
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id, SupplierInvoiceNumber = "PD-1",
            Lines = [new() { ItemId = syrup, Quantity = 5, Rate = 50, BatchNumber = "OLD", BatchExpiry = DateTime.Today.AddDays(5), BatchMrp = 90 }] }).Success);
        var batch = books.Get<BatchService>().BatchesOf(syrup).Single();
        Assert.True(books.Get<BatchService>().CorrectExpiry(batch.Id, DateTime.Today.AddDays(-1), "misread", checkedAgainstPack: true).Success);
        Assert.Equal(["tools", "expiry"], Pill().Select(x => x.NavKey));

        // The Tools backup, saved under the name it suggests in the default folder (the firm's own
        // file name keeps it apart from the user's backups; removed at the end).
        var maintenance = books.Get<MaintenanceService>();
        var folder = MaintenanceService.GetDefaultBackupFolder();
        try
        {
            Directory.CreateDirectory(folder);
            Assert.True(maintenance.BackupTo(Path.Combine(folder, $"{maintenance.DatabaseName()}_Backup_{DateTime.Now:yyyy-MM-dd}.bak")).Success);
            // The expiry list's write-off, as the stock adjustment saves it with its GST credit reversal.
            var written = books.Get<StockService>().AdjustBatch(syrup, batch.Id, -5, "Expired", reversalReason: StockAdjustmentReason.WriteOff);
            Assert.True(written.Success, written.Error);
            Assert.True(books.Get<ItcReversalService>().CreateForAdjustment(written.Value, syrup, batch.Id, 5, StockAdjustmentReason.WriteOff, DateTime.Today).Success);
            Assert.Empty(Pill());
            // The pending reversal is listed on the dashboard, but only as a warning, not in the pill.
            Assert.Contains(notices.Actions(), a => a.NavKey == "filegst" && a.Severity == ActionSeverity.Warn);
        }
        finally
        {
            foreach (var file in Directory.GetFiles(folder, maintenance.DatabaseName() + "_*")) File.Delete(file);
        }
    }
}
