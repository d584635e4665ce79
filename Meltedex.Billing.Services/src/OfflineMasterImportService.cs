/*
 * Saves a checked item or party import for the open shop while offline, returning the number of
 * rows saved or the first failure message. Save runs its checks in order: active admin, write
 * permission, a valid items or parties preview, an open shop and year, no cloud link, and, when
 * called from the migration checklist, a plan that is not yet totals-checked and whose start is
 * still open. It then picks SaveItems or SaveParties, converts the rows into bulk inputs and hands
 * them to MasterDataService or BulkPartyService. For a checklist save it also passes a callback
 * that repeats the plan checks on the BillingDbContext it is given and then marks the file saved.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Each method creates and disposes its own short-lived contexts from the factory, so the service
/// itself holds no database state between calls.
/// </summary>
public sealed class OfflineMasterImportService(
    IDbContextFactory<BillingDbContext> factory,
    IExecutionContext session,
    IBusinessClock clock,
    IBillingWriteAuthorization writes,
    MasterDataService items,
    BulkPartyService parties)
{
    public Result<int> Save(ImportDryRunResult parsed, bool fromMigrationChecklist)
    {
        // A missing user fails too, because the null-conditional result is null and null is not
        // true.
        if (session.CurrentUser?.IsActive != true ||
            session.CurrentUser.Role is not { IsSystem: true, Name: "Admin" })
            return Result<int>.Fail("Sign in as administrator to move this shop's data.");
        if (!writes.CanWrite)
            return Result<int>.Fail(writes.DenialMessage);
        // Only these two entity names get past this check, so the choice further down can treat
        // anything that is not "items" as parties.
        if (parsed.Entity is not ("items" or "parties") || !parsed.ValidForImport)
            return Result<int>.Fail("Check the highlighted rows before adding this file.");
        if (session.CurrentCompany is null || session.CurrentFinancialYear is null)
            return Result<int>.Fail("Open the shop and its financial year first.");

        using var database = factory.CreateDbContext();
        var companyId = session.CurrentCompany.Id;
        // A shop is refused if it is an operational cloud firm or if any cloud firm link points at
        // it.
        if (CloudWriteSafety.IsOperationalCloudFirm(database) ||
            database.CloudFirmLinks.AsNoTracking().Any(x => x.LinkedCompanyId == companyId))
            return Result<int>.Fail("Use the cloud import screen for this shop.");

        var company = database.Companies.AsNoTracking().SingleOrDefault(x => x.Id == companyId);
        if (company is null) return Result<int>.Fail("Reopen this shop and try again.");

        // Without the checklist flag the plan stays null, so no start date is passed and no
        // checklist progress is recorded.
        var plan = fromMigrationChecklist
            ? database.ImportMigrationPlans.AsNoTracking().SingleOrDefault(x => x.CompanyId == companyId)
            : null;
        if (fromMigrationChecklist && plan is null)
            return Result<int>.Fail("Choose the migration start date first.");
        if (plan?.TotalsCheckedAtUtc is not null)
            return Result<int>.Fail("This migration has already been checked. No more files can be added.");
        if (plan is not null)
        {
            var stillOpen = ImportMigrationPlanService.CheckStartStillOpen(database, plan, clock.Today);
            if (!stillOpen.Success) return Result<int>.Fail(stillOpen.Error!);
        }

        // The callback checks the plan again through the context it receives, because the plan
        // read above may have changed since. An Action cannot return a Result, so it throws
        // InvalidOperationException instead.
        return parsed.Entity == "items"
            ? SaveItems(parsed.ParsedRows, company.BusinessType, plan?.StartDate, plan is null ? null : writing =>
            {
                var latest = writing.ImportMigrationPlans.AsNoTracking().SingleOrDefault(x => x.CompanyId == companyId);
                // Only the date part is compared, so a change to the time of day alone is not
                // treated as a new start date.
                if (latest is null || latest.StartDate.Date != plan.StartDate.Date)
                    throw new InvalidOperationException("The migration start date changed. Reopen the checklist.");
                if (latest.TotalsCheckedAtUtc is not null)
                    throw new InvalidOperationException("This migration has already been checked. No more files can be added.");
                var stillOpen = ImportMigrationPlanService.CheckStartStillOpen(writing, latest, clock.Today);
                if (!stillOpen.Success) throw new InvalidOperationException(stillOpen.Error);
                ImportMigrationPlanService.MarkSaved(writing, companyId, parsed.Entity, clock.UtcNow);
            })
            : SaveParties(parsed.ParsedRows, company.StateCode, plan is null ? null : writing =>
            {
                var latest = writing.ImportMigrationPlans.AsNoTracking().SingleOrDefault(x => x.CompanyId == companyId);
                if (latest is null || latest.StartDate.Date != plan.StartDate.Date)
                    throw new InvalidOperationException("The migration start date changed. Reopen the checklist.");
                if (latest.TotalsCheckedAtUtc is not null)
                    throw new InvalidOperationException("This migration has already been checked. No more files can be added.");
                var stillOpen = ImportMigrationPlanService.CheckStartStillOpen(writing, latest, clock.Today);
                if (!stillOpen.Success) throw new InvalidOperationException(stillOpen.Error);
                ImportMigrationPlanService.MarkSaved(writing, companyId, parsed.Entity, clock.UtcNow);
            });
    }

    private Result<int> SaveItems(IReadOnlyList<ImportPreviewRow> rows, BusinessType businessType, DateTime? openingDate,
        Action<BillingDbContext>? mark)
    {
        var lines = new List<BulkItemInput>(rows.Count);
        foreach (var row in rows)
        {
            // A blank figure counts as zero. The first figure that cannot be parsed fails the
            // whole file with its row number, and nothing is passed to the bulk save.
            if (!OptionalNumber(row, "item.sellingPrice", out var selling) ||
                !OptionalNumber(row, "item.purchasePrice", out var purchase) ||
                !OptionalNumber(row, "item.mrp", out var mrp) ||
                !OptionalNumber(row, "item.gstRate", out var gst) ||
                !OptionalNumber(row, "item.stock", out var stock) ||
                !OptionalNumber(row, "item.unitsPerPack", out var units) ||
                !OptionalNumber(row, "item.reorderLevel", out var reorder))
                return Result<int>.Fail($"Check the figures in row {row.SourceRow}.");
            var batchText = Value(row, "item.batchNumber");
            var expiryText = Value(row, "item.expiry");
            // Stock together with a batch or expiry is refused. A batch or expiry with zero stock
            // is accepted and only turns on TrackBatches.
            if (stock > 0m && (batchText.Length > 0 || expiryText.Length > 0))
                return Result<int>.Fail("Add " + Value(row, "item.name") + "'s batches from the Opening stock step.");
            // A blank, zero or negative pack size becomes 1, so the divisions below never divide
            // by zero.
            units = units > 0m ? units : 1m;
            try
            {
                // Prices are per piece in the file and per pack here. With a price of 10, 12 units
                // per pack, stock of 30 and a reorder level of 6, this gives a selling price of
                // 120, an opening quantity of 2.5 and a reorder level of 0.5.
                lines.Add(new BulkItemInput
                {
                    RowNumber = row.SourceRow, ItemName = Value(row, "item.name"),
                    ItemCode = EmptyToNull(Value(row, "item.code")), UnitSymbol = EmptyToNull(Value(row, "item.unit")) ?? "PCS",
                    CategoryName = EmptyToNull(Value(row, "item.category")), HsnCode = EmptyToNull(Value(row, "item.hsn")),
                    Barcode = EmptyToNull(Value(row, "item.barcode")), RackLocation = EmptyToNull(Value(row, "item.rackLocation")),
                    PackName = EmptyToNull(Value(row, "item.packName")),
                    UnitsPerPack = units, SellingPrice = selling * units, PurchasePrice = purchase * units,
                    Mrp = mrp * units, GstPercent = gst, OpeningQuantity = stock / units, ReorderLevel = reorder / units,
                    TrackBatches = batchText.Length > 0 || expiryText.Length > 0
                });
            }
            catch (OverflowException)
            {
                // Multiplying very large prices by the pack size can go past the decimal range.
                // When that happens the row is reported instead of crashing.
                return Result<int>.Fail($"Check the pack or price in row {row.SourceRow}.");
            }
        }

        var result = items.CreateItemsBulk(lines, businessType, openingDate, true, mark);
        if (!result.Success)
            return Result<int>.Fail(result.Errors.FirstOrDefault()?.Message ?? "Check this item file.");
        return Result<int>.Ok(result.SavedCount);
    }

    private Result<int> SaveParties(IReadOnlyList<ImportPreviewRow> rows, string companyState, Action<BillingDbContext>? mark)
    {
        // Names are checked without regard to case against the shop's parties and against earlier
        // rows, because each name is added to the set as it is checked. "Acme" in the shop and
        // "ACME" in a row fails.
        using (var database = factory.CreateDbContext())
        {
            var existing = database.Parties.AsNoTracking().Select(x => x.Name).ToList()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
                if (!existing.Add(Value(row, "party.name")))
                    return Result<int>.Fail(Value(row, "party.name") + " already exists in this shop.");
        }

        // Exact name clashes are already rejected above before this request is built.
        var request = new BulkPartyRequest { AllowSimilarNames = true };
        foreach (var row in rows)
        {
            // The GSTIN is uppercased before the state code is read from it and before it is
            // stored.
            var gstin = Value(row, "party.gstin").ToUpperInvariant();
            // A blank type means customer. Any other unknown word fails that row.
            var partyType = Value(row, "party.type").ToLowerInvariant() switch
            {
                "" or "customer" => (PartyType?)PartyType.Customer,
                "supplier" => PartyType.Supplier,
                "both" => PartyType.Both,
                _ => null
            };
            if (partyType is null) return Result<int>.Fail($"Check the party type in row {row.SourceRow}.");
            // The state code comes from the GSTIN, and the shop's own state is used when
            // StateCodeOf yields null.
            request.Rows.Add(new BulkPartyInput
            {
                RowNumber = row.SourceRow, Name = Value(row, "party.name"), PartyType = partyType.Value,
                StateCode = Gstin.StateCodeOf(gstin) ?? companyState, Gstin = EmptyToNull(gstin),
                Phone = EmptyToNull(Value(row, "party.phone")), Address = EmptyToNull(Value(row, "party.address")),
                City = EmptyToNull(Value(row, "party.city"))
            });
        }

        var result = parties.Create(request, mark);
        if (!result.Success)
            return Result<int>.Fail(result.Errors.FirstOrDefault()?.Message ?? "Check this party file.");
        return Result<int>.Ok(result.SavedCount);
    }

    /// <summary>
    /// A missing key and a value of only spaces both give an empty string.
    /// </summary>
    private static string Value(ImportPreviewRow row, string key) =>
        row.Values.TryGetValue(key, out var value) ? value.Trim() : "";

    /// <summary>
    /// Parsing uses the invariant culture, so "1,250.50" reads as 1250.5. A currency sign or an
    /// exponent makes the parse fail.
    /// </summary>
    private static bool OptionalNumber(ImportPreviewRow row, string key, out decimal number)
    {
        var text = Value(row, key);
        if (text.Length == 0)
        {
            number = 0m;
            return true;
        }
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Turns blank optional fields into null so that they are stored as absent rather than as empty
    /// text.
    /// </summary>
    private static string? EmptyToNull(string text) => text.Length == 0 ? null : text;
}
