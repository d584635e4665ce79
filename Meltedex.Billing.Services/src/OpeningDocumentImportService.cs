/*
 * Imports a batch of unpaid sales and purchase bills as opening documents of the current financial
 * year, all or nothing. Save checks the batch size, the open shop and year, the migration start
 * date and every row in memory before it writes anything. Inside one transaction it matches each
 * row to its party, refuses numbers already in the year's books, adds the invoice and, when cloud
 * posting is active, queues it under the same sync id.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class OpeningDocumentImportService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IExecutionContext _session;
    private readonly IBusinessClock _clock;
    private readonly ICloudOpeningPosting _cloudOpening;

    public OpeningDocumentImportService(
        IDbContextFactory<BillingDbContext> factory,
        IExecutionContext session,
        IBusinessClock clock,
        ICloudOpeningPosting cloudOpening)
    {
        _factory = factory;
        _session = session;
        _clock = clock;
        _cloudOpening = cloudOpening;
    }

    /// <summary>
    /// Returns how many bills were saved, or a failure message. The optional callback runs inside
    /// the same transaction after the bills are written.
    /// </summary>
    public Result<int> Save(
        DateOnly migrationStartDate,
        IReadOnlyList<OpeningDocumentInput> rows,
        Action<BillingDbContext>? afterSaveInTransaction = null)
    {
        if (rows.Count is < 1 or > 5000)
            return Result<int>.Fail("Choose 1 to 5,000 opening bills at a time.");
        if (_session.CurrentCompany is null || _session.CurrentFinancialYear is null)
            return Result<int>.Fail("Open the shop and its financial year first.");

        using var db = _factory.CreateDbContext();
        // Company and year are read again rather than taken from the session, so a shop or year
        // that changed after it was opened is refused.
        var company = db.Companies.AsNoTracking().SingleOrDefault(x => x.Id == _session.CurrentCompany.Id);
        if (company is null)
            return Result<int>.Fail("The open shop has changed. Reopen it and try again.");
        var year = db.FinancialYears.AsNoTracking().SingleOrDefault(x =>
            x.Id == _session.CurrentFinancialYear.Id && x.CompanyId == company.Id);
        if (year is null)
            return Result<int>.Fail("The open financial year has changed. Reopen it and try again.");

        var date = migrationStartDate.ToDateTime(TimeOnly.MinValue);
        // FyGuard checks the migration start date against the year and the books lock, not each
        // bill's own date.
        var fy = FyGuard.Check(year, date, company.BooksLockedUpto, _clock.Today);
        if (!fy.Success)
            return Result<int>.Fail(fy.Error!);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // The command is built only so ValidateDocument can check type, number, dates and
            // amount; it is not saved or queued.
            var valid = CloudOpeningPositionCommand.ValidateDocument(new OpeningDocumentCommandV1(
                Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), year.SyncId,
                row.DocumentType, row.Number, row.DocumentDate, row.DueDate, migrationStartDate,
                new DecimalText(row.OutstandingAmount)));
            if (!valid.Success)
                return Result<int>.Fail(valid.Error!);
            // The key joins type and number and ignores case, so a sales and a purchase bill may
            // share "A-1", but two sales bills "A-1" and "a-1" are refused.
            if (row.PartyId < 1 || !seen.Add($"{row.DocumentType}:{row.Number}"))
                return Result<int>.Fail("An opening bill has an invalid party or a repeated number.");
        }

        // Any return before Commit keeps nothing: the added invoices are never written, and
        // disposing the transaction rolls it back.
        using var transaction = db.Database.BeginTransaction();
        try
        {
            var partyIds = rows.Select(r => r.PartyId).Distinct().ToArray();
            var parties = db.Parties.AsNoTracking()
                .Where(x => partyIds.Contains(x.Id))
                .ToDictionary(x => x.Id);
            foreach (var row in rows)
            {
                // Type 1 needs a customer or both-kind party, type 2 a supplier or both-kind
                // party, and a party without a ledger is refused.
                if (!parties.TryGetValue(row.PartyId, out var party) || party.LedgerId == 0 ||
                    (row.DocumentType == 1 && party.PartyType is not (PartyType.Customer or PartyType.Both)) ||
                    (row.DocumentType == 2 && party.PartyType is not (PartyType.Supplier or PartyType.Both)))
                    return Result<int>.Fail("An opening bill does not match its customer or supplier.");
                // Only bills already saved in this year are checked here; repeats within the batch
                // were caught before the transaction.
                var exists = row.DocumentType == 1
                    ? db.SalesInvoices.Any(x => x.FinancialYearId == year.Id && x.InvoiceNumber == row.Number)
                    : db.PurchaseInvoices.Any(x => x.FinancialYearId == year.Id && x.InvoiceNumber == row.Number);
                if (exists) return Result<int>.Fail($"Bill {row.Number} is already in these books.");

                var syncId = Guid.NewGuid();
                var documentDate = row.DocumentDate.ToDateTime(TimeOnly.MinValue);
                // Credit days are the whole days between the bill date and the due date, so a bill
                // due 30 days after it is dated gets CreditDays 30.
                var dueDays = row.DueDate.DayNumber - row.DocumentDate.DayNumber;
                if (row.DocumentType == 1)
                    db.SalesInvoices.Add(new SalesInvoice
                    {
                        CloudDocumentSyncId = syncId, IsOpeningDocument = true,
                        InvoiceNumber = row.Number, InvoiceDate = documentDate, PartyId = party.Id,
                        FinancialYearId = year.Id, CreditDays = dueDays, IsCredit = true,
                        Status = InvoiceStatus.Active, GrandTotal = row.OutstandingAmount,
                        PaidNowAmount = 0m, PlaceOfSupplyStateCode = party.StateCode,
                        TaxType = TaxType.IntraState, GstSchemeSnapshot = GstScheme.Composition,
                        FirmGstinSnapshot = string.Empty, CreatedAt = DateTime.UtcNow,
                    });
                else
                    db.PurchaseInvoices.Add(new PurchaseInvoice
                    {
                        CloudDocumentSyncId = syncId, IsOpeningDocument = true,
                        InvoiceNumber = row.Number, SupplierInvoiceNumber = row.Number,
                        SupplierInvoiceDate = documentDate, InvoiceDate = documentDate, PartyId = party.Id,
                        FinancialYearId = year.Id, CreditDays = dueDays, IsCredit = true,
                        Status = InvoiceStatus.Active, GrandTotal = row.OutstandingAmount,
                        PaidNowAmount = 0m, PlaceOfSupplyStateCode = party.StateCode,
                        TaxType = TaxType.IntraState, GstSchemeSnapshot = GstScheme.Composition,
                        FirmGstinSnapshot = string.Empty, CreatedAt = DateTime.UtcNow,
                    });
                // A failed enqueue fails the whole batch.
                if (!_cloudOpening.IsActive(db)) continue;
                var queued = _cloudOpening.EnqueueOpeningDocument(
                    db, syncId, party, year, row.DocumentType, row.Number,
                    row.DocumentDate, row.DueDate, migrationStartDate, row.OutstandingAmount);
                if (!queued.Success) return Result<int>.Fail(queued.Error!);
            }

            // The first save writes the bills so the callback can see them, and the second writes
            // what the callback changed. Commit covers both.
            db.SaveChanges();
            afterSaveInTransaction?.Invoke(db);
            if (afterSaveInTransaction is not null)
                db.SaveChanges();
            transaction.Commit();
            return Result<int>.Ok(rows.Count);
        }
        catch (DbUpdateException)
        {
            // The transaction is not committed, so no bill from the batch is kept.
            return Result<int>.Fail("An opening bill changed while saving. Review the file and try again.");
        }
    }
}
