/*
 * Replays one opening sales or purchase bill from the cloud into the local books, inside a
 * transaction the caller already holds. Apply runs its checks in a fixed order: command shape,
 * firm link or cutover, arrival of party and year, shop ownership, migration date, year guard for
 * uploads, party type, then identity and number clashes. Each failed check becomes a refusal with
 * a reason rather than an exception. A replay that finds the same bill already stored returns its
 * Id, so sending one command twice adds nothing.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class CloudOpeningDocumentReplay
{
    public static CloudSettlementReplayOutcome Apply(
        BillingDbContext db,
        OpeningDocumentCommandV1 command,
        bool cloudUpload)
    {
        // The method saves but never commits, so the save is kept or rolled back with whatever
        // else the caller's transaction holds; with no transaction open it throws instead of
        // saving on its own.
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "An opening document must be applied inside its receipt transaction.");
        }

        var validation = CloudOpeningPositionCommand.ValidateDocument(command);
        if (!validation.Success)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, validation.Error);
        }

        // With cloudUpload set the firm needs a cutover in the Active state; otherwise an
        // Active firm link is enough, and the refusal reason tells the two cases apart.
        if (cloudUpload
                ? !db.CloudCutovers.AsNoTracking().Any(x =>
                    x.State == CloudCutoverState.Active &&
                    x.CloudFirmId == command.CloudFirmId)
                : !db.CloudFirmLinks.AsNoTracking().Any(x =>
                    x.LinkState == CloudFirmLinkState.Linked &&
                    x.CloudFirmId == command.CloudFirmId))
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the opening document's cloud firm.");
        }

        // Both masters are matched by sync id; if either is absent it has not been replayed here
        // yet, which is reported as MasterUnknown rather than Malformed.
        var party = db.Parties.AsNoTracking().FirstOrDefault(x => x.SyncId == command.PartySyncId);
        var year = db.FinancialYears.AsNoTracking()
            .FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (party is null || year is null)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.MasterUnknown,
                "The party or financial year has not arrived here yet.");
        }

        // The books are expected to hold at most one company row, and a year belonging to any
        // other company id is refused as FirmMismatch.
        var company = db.Companies.AsNoTracking().SingleOrDefault();
        if (company is null || year.CompanyId != company.Id)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.FirmMismatch,
                "The opening document names another shop's financial year.");
        }

        // The migration start, taken at midnight, must fall between the year's start and end dates
        // inclusive, compared by date only.
        var migrationDate = command.MigrationStartDate.ToDateTime(TimeOnly.MinValue);
        if (migrationDate.Date < year.StartDate.Date ||
            migrationDate.Date > year.EndDate.Date)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.OutsideFinancialYear,
                "The migration start date does not belong to the named financial year.");
        }

        if (cloudUpload)
        {
            // The year guard also receives the company's BooksLockedUpto value and runs only for
            // cloud uploads; a replay for a linked firm skips it.
            var guard = FyGuard.Check(year, migrationDate, company.BooksLockedUpto);
            if (!guard.Success)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.OutsideFinancialYear, guard.Error);
            }
        }

        // A sales bill needs a Customer or Both party and a purchase bill a Supplier or Both
        // party; a mismatch is refused as Malformed.
        var isSales = command.DocumentType == 1;
        if (
            (isSales &&
                party.PartyType is not (PartyType.Customer or PartyType.Both)) ||
            (!isSales &&
                party.PartyType is not (PartyType.Supplier or PartyType.Both))
        )
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "The opening document does not match the party type.");
        }

        var documentDate = command.DocumentDate.ToDateTime(TimeOnly.MinValue);
        var creditDays = command.DueDate.DayNumber - command.DocumentDate.DayNumber;
        if (isSales)
        {
            // One document sync id may name only one bill across both tables, so an id already
            // used by a purchase blocks this sale.
            if (db.PurchaseInvoices.Any(x => x.CloudDocumentSyncId == command.DocumentSyncId))
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                    "This opening bill identity belongs to a purchase.");
            }

            var existing = db.SalesInvoices.AsNoTracking()
                .FirstOrDefault(x => x.CloudDocumentSyncId == command.DocumentSyncId);
            // A repeat of the same identity is accepted only when every stored field equals the
            // command; then the stored Id is returned and nothing is added.
            if (existing is not null)
            {
                if (!Matches(
                        existing.IsOpeningDocument,
                        existing.InvoiceNumber,
                        existing.InvoiceDate,
                        existing.PartyId,
                        existing.FinancialYearId,
                        existing.GrandTotal,
                        existing.CreditDays,
                        command,
                        party.Id,
                        year.Id))
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                        "This opening bill identity already names a different bill.");

                return new CloudSettlementReplayOutcome(
                    CloudPostingRefusal.None,
                    VoucherId: existing.Id);
            }

            // Bill numbers are unique per financial year among sales bills; this runs after the
            // identity checks, so a true repeat is never mistaken for a number clash.
            if (db.SalesInvoices.Any(x =>
                    x.FinancialYearId == year.Id &&
                    x.InvoiceNumber == command.Number))
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.NumberAlreadyUsed,
                    "This sales bill number already exists in the financial year.");
            }

            // An opening bill holds only the unpaid amount as its grand total, with nothing paid
            // now, no tax, an unregistered GST snapshot and an empty firm GSTIN; the place of
            // supply is copied from the party.
            db.SalesInvoices.Add(new SalesInvoice
            {
                CloudDocumentSyncId = command.DocumentSyncId,
                IsOpeningDocument = true,
                InvoiceNumber = command.Number,
                InvoiceDate = documentDate,
                PartyId = party.Id,
                FinancialYearId = year.Id,
                CreditDays = creditDays,
                IsCredit = true,
                Status = InvoiceStatus.Active,
                GrandTotal = command.OutstandingAmount.Value,
                PaidNowAmount = 0,
                PlaceOfSupplyStateCode = party.StateCode,
                TaxType = TaxType.IntraState,
                GstSchemeSnapshot = GstScheme.Unregistered,
                FirmGstinSnapshot = string.Empty,
                CreatedAt = DateTime.UtcNow
            });
        }
        else
        {
            // Mirror of the sales branch: an identity already held by a sale blocks this purchase.
            if (db.SalesInvoices.Any(x => x.CloudDocumentSyncId == command.DocumentSyncId))
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                    "This opening bill identity belongs to a sale.");
            }

            var existing = db.PurchaseInvoices.AsNoTracking()
                .FirstOrDefault(x => x.CloudDocumentSyncId == command.DocumentSyncId);
            if (existing is not null)
            {
                if (!Matches(
                        existing.IsOpeningDocument,
                        existing.InvoiceNumber,
                        existing.InvoiceDate,
                        existing.PartyId,
                        existing.FinancialYearId,
                        existing.GrandTotal,
                        existing.CreditDays,
                        command,
                        party.Id,
                        year.Id))
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                        "This opening bill identity already names a different bill.");

                return new CloudSettlementReplayOutcome(
                    CloudPostingRefusal.None,
                    VoucherId: existing.Id);
            }

            if (db.PurchaseInvoices.Any(x =>
                    x.FinancialYearId == year.Id &&
                    x.InvoiceNumber == command.Number))
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.NumberAlreadyUsed,
                    "This purchase bill number already exists in the financial year.");
            }

            // The supplier's number and date repeat the bill's own, since the command carries only
            // one of each.
            db.PurchaseInvoices.Add(new PurchaseInvoice
            {
                CloudDocumentSyncId = command.DocumentSyncId,
                IsOpeningDocument = true,
                InvoiceNumber = command.Number,
                SupplierInvoiceNumber = command.Number,
                SupplierInvoiceDate = documentDate,
                InvoiceDate = documentDate,
                PartyId = party.Id,
                FinancialYearId = year.Id,
                CreditDays = creditDays,
                IsCredit = true,
                Status = InvoiceStatus.Active,
                GrandTotal = command.OutstandingAmount.Value,
                PaidNowAmount = 0,
                PlaceOfSupplyStateCode = party.StateCode,
                TaxType = TaxType.IntraState,
                GstSchemeSnapshot = GstScheme.Unregistered,
                FirmGstinSnapshot = string.Empty,
                CreatedAt = DateTime.UtcNow
            });
        }

        // After the save the added invoice is still tracked and carries its Id, so Local finds it
        // by sync id without another query; a failed write is returned as NotStored so the command
        // can be offered again.
        try
        {
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(
                CloudPostingRefusal.None,
                VoucherId: isSales
                    ? db.SalesInvoices.Local.Single(x =>
                        x.CloudDocumentSyncId == command.DocumentSyncId).Id
                    : db.PurchaseInvoices.Local.Single(x =>
                        x.CloudDocumentSyncId == command.DocumentSyncId).Id);
        }
        catch (DbUpdateException)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.NotStored,
                "This opening document could not be stored as sent; it will be offered again.");
        }
    }

    /// <summary>
    /// True only for an opening bill whose number, date, party, year, grand total and credit days
    /// all equal what this command would store; a bill on day 100 due on day 130 must hold 30
    /// credit days, and a null CreditDays never matches.
    /// </summary>
    private static bool Matches(
        bool isOpening,
        string number,
        DateTime date,
        int partyId,
        int yearId,
        decimal amount,
        int? creditDays,
        OpeningDocumentCommandV1 command,
        int expectedPartyId,
        int expectedYearId) =>
        isOpening &&
        number == command.Number &&
        date.Date == command.DocumentDate.ToDateTime(TimeOnly.MinValue) &&
        partyId == expectedPartyId &&
        yearId == expectedYearId &&
        amount == command.OutstandingAmount.Value &&
        creditDays == command.DueDate.DayNumber - command.DocumentDate.DayNumber;
}
