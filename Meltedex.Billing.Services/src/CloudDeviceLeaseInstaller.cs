/*
 * Apply runs a chain of early-return checks on the cloud response. It then loads the company's
 * financial years and gives each series a local year: the selected year, the year that follows it,
 * or the open previous year. Series entities are built and validated before any write context
 * exists. A second context then works inside one transaction: it finds or creates the device
 * registration, adds new series or refreshes existing ones by assignment id, copies the
 * bill-account flag onto the link, and commits. The current year and user come from the execution
 * context, and audit times come from the business clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    public sealed class CloudDeviceLeaseInstaller
    {
        /// <summary>
        /// Accepts D plus three or four digits, for example D042 or D1234. D12, D12345 and d042 all
        /// fail.
        /// </summary>
        private static readonly Regex DeviceCode =
            new("^D[0-9]{3,4}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly IDbContextFactory<BillingDbContext> _factory;
        private readonly IExecutionContext _context;
        private readonly IBusinessClock _clock;
        private readonly OfflineDocumentSeriesService _seriesValidator;
        private readonly CloudFirmLinkService _links;

        public CloudDeviceLeaseInstaller(IDbContextFactory<BillingDbContext> factory,
            IExecutionContext context, IBusinessClock clock,
            OfflineDocumentSeriesService seriesValidator, CloudFirmLinkService links)
        {
            _factory = factory;
            _context = context;
            _clock = clock;
            _seriesValidator = seriesValidator;
            _links = links;
        }

        /// <summary>
        /// Returns a failed Result with a user-facing message on the first rejected check. The
        /// database is written only after every check and every series has passed.
        /// </summary>
        public Result Apply(Guid expectedCloudFirmId, Guid expectedDeviceId, DeviceRegistrationResponse response)
        {
            // Read once up front. Its null check comes after the firm and device checks, so those
            // mismatches are reported first.
            var year = _context.CurrentFinancialYear;
            if (expectedCloudFirmId == Guid.Empty)
            {
                return Result.Fail(
                    "Link this firm to the cloud before installing a device lease.");
            }
            if (response.FirmId == Guid.Empty || response.FirmId != expectedCloudFirmId)
            {
                return Result.Fail("The cloud lease belongs to a different firm than this database.");
            }
            // The pending link belongs to THIS database. A lease can be fetched from
            // the cloud for a different database later (or minutes after this one); installing
            // it here would stamp this database with another database's series. FirmId alone
            // does not catch that: a firm may own many databases.
            if (_links.ForSetup(expectedCloudFirmId) == null)
            {
                return Result.Fail("This database has no matching cloud setup in progress.");
            }
            // Rejecting an empty expected id stops an empty DeviceId in the response from passing
            // the equality test.
            if (expectedDeviceId == Guid.Empty || response.DeviceId != expectedDeviceId)
            {
                return Result.Fail("The cloud lease belongs to another device.");
            }
            if (year == null)
            {
                return Result.Fail("Select a financial year before applying the cloud lease.");
            }
            // A null code becomes empty, which the pattern rejects.
            var deviceCode = response.DeviceCode ?? string.Empty;
            if (!DeviceCode.IsMatch(deviceCode))
            {
                return Result.Fail("The cloud device code is invalid.");
            }
            var serverUtc = response.ServerUtc.UtcDateTime;
            var expiresUtc = response.OfflineLeaseExpiresAtUtc.UtcDateTime;
            // The window is measured against the server's time, not the local clock. An expiry
            // exactly 30 days after server time passes. One second more fails, and so does an
            // expiry at or before server time.
            if (serverUtc == default || expiresUtc <= serverUtc ||
                expiresUtc - serverUtc > TimeSpan.FromDays(30))
            {
                return Result.Fail("The cloud offline lease is invalid or expired.");
            }
            // Voucher types a cloud lease may carry. Series of any other type, or with an
            // unparseable type, are skipped rather than rejected.
            var cloudTypes = new HashSet<VoucherType>
            {
                VoucherType.SalesInvoice, VoucherType.CreditNote, VoucherType.DebitNote,
                VoucherType.Quotation, VoucherType.Purchase, VoucherType.Payment,
                VoucherType.Receipt, VoucherType.Journal, VoucherType.TaxInvoice,
                VoucherType.BillOfSupply, VoucherType.RetailReceipt, VoucherType.ProformaInvoice,
                VoucherType.Order, VoucherType.DeliveryChallan, VoucherType.PurchaseOrder
            };
            // The 1 to 32 limit counts every entry, including ones that are skipped later.
            if (response.DocumentSeries == null ||
                response.DocumentSeries.Count is < 1 or > 32)
            {
                return Result.Fail("The cloud numbering lease set is invalid.");
            }
            List<FinancialYear> allYears;
            // A short-lived untracked read, so the lookup shares no change tracking with the write
            // context opened below.
            using (BillingDbContext lookup = _factory.CreateDbContext())
            {
                allYears = lookup.FinancialYears.AsNoTracking()
                    .Where(x => x.CompanyId == year.CompanyId).ToList();
            }
            // Either may be null, and then only the selected year can match for that slot.
            var nextYear = FinancialYearRollover.Following(allYears, year);
            var prevYear = PostingYear.OpenPrevious(allYears, year);
            // Each pair of local year and type may appear once. A second series for the same type
            // in the same year fails the whole lease.
            var leaseKeys = new HashSet<(int FinancialYearId, VoucherType Type)>();
            var series = new List<(DocumentSeriesLease Contract, VoucherType Type,
                FinancialYear LeaseYear, OfflineDocumentSeries Entity)>();

            foreach (var contract in response.DocumentSeries)
            {
                // The parse is case-sensitive. Enum.TryParse also accepts numeric strings, but
                // those still pass only if the value is in cloudTypes.
                if (!Enum.TryParse(contract.DocumentType, false, out VoucherType type) ||
                    !cloudTypes.Contains(type))
                {
                    continue;
                }
                // The selected year wins, then the following year, then the open previous year. A
                // year matches only when its label, start and end all agree.
                var leaseYear = Names(contract, year) ? year
                    : nextYear != null && Names(contract, nextYear) ? nextYear
                    : prevYear != null && Names(contract, prevYear) ? prevYear : null;
                if (leaseYear == null)
                {
                    // A series naming another known local year is a mismatch and fails. One naming
                    // a year unknown locally is skipped.
                    if (allYears.Any(x => Names(contract, x)))
                    {
                        return Result.Fail(
                            "The cloud number series does not match the selected financial year.");
                    }
                    continue;
                }
                if (!leaseKeys.Add((leaseYear.Id, type)))
                {
                    return Result.Fail(
                        "The cloud number series does not match the selected financial year.");
                }
                // The offline lease and the series validity end together.
                if (contract.ValidUntilUtc.UtcDateTime != expiresUtc ||
                    contract.ValidFromUtc.UtcDateTime > serverUtc)
                {
                    return Result.Fail(
                        "The cloud number-series validity does not match the device lease.");
                }
                // Validated before any write, so a rejected assignment leaves the database
                // untouched.
                var entity = ToEntity(contract, type, leaseYear.Id);
                var validation = _seriesValidator.ValidateAssignment(entity);
                if (!validation.Success)
                {
                    return validation;
                }
                series.Add((contract, type, leaseYear, entity));
            }
            // At least one sales-invoice series must land in the selected or following year. One
            // only for the previous year is not enough.
            if (!leaseKeys.Contains((year.Id, VoucherType.SalesInvoice)) &&
                !(nextYear != null && leaseKeys.Contains((nextYear.Id, VoucherType.SalesInvoice))))
            {
                return Result.Fail("The cloud numbering lease set has no sales-invoice lease.");
            }
            using BillingDbContext db = _factory.CreateDbContext();
            using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
                db.Database.BeginTransaction();
            // A failure return inside the try comes before SaveChanges, so nothing tracked is
            // written and the uncommitted transaction is discarded on dispose.
            try
            {
                // The device's series are loaded with it, so the matches below search its
                // in-memory collection.
                var device = db.CloudDeviceRegistrations.Include(x => x.DocumentSeries)
                    .SingleOrDefault(x => x.DeviceId == expectedDeviceId);
                if (device == null)
                {
                    // A new device may not reuse a code held by any stored registration.
                    if (db.CloudDeviceRegistrations.Any(x => x.DeviceCode == deviceCode))
                    {
                        return Result.Fail("The cloud device code is already used by another installation.");
                    }
                    // Registration and last-seen times come from server time, while CreatedAt uses
                    // the business clock.
                    device = new CloudDeviceRegistration
                    {
                        DeviceId = expectedDeviceId,
                        DeviceCode = deviceCode,
                        DisplayName = "Cloud-linked desktop",
                        IsActive = true,
                        RegisteredAtUtc = serverUtc,
                        LastSeenAtUtc = serverUtc,
                        OfflineLeaseExpiresAtUtc = expiresUtc,
                        CreatedAt = _clock.UtcNow,
                        CreatedBy = _context.CurrentUser?.Username
                    };
                    db.CloudDeviceRegistrations.Add(device);
                }
                else if (!string.Equals(device.DeviceCode, deviceCode, StringComparison.Ordinal))
                {
                    return Result.Fail("The cloud device code conflicts with the local registration.");
                }
                foreach (var item in series)
                {
                    var contract = item.Contract;
                    var type = item.Type;
                    var leaseYear = item.LeaseYear;
                    var entity = item.Entity;
                    // Checks stored rows without tracking them. An assignment id already bound to
                    // a different registration blocks the whole install.
                    if (db.OfflineDocumentSeries.AsNoTracking()
                        .Any(x => x.AssignmentId == contract.AssignmentId &&
                            x.CloudDeviceRegistrationId != device.Id))
                    {
                        return Result.Fail("The cloud number-series assignment belongs to another device.");
                    }
                    // A known assignment id is refreshed. A new one is first checked against this
                    // device's series of the same year and type.
                    var existing = device.DocumentSeries.SingleOrDefault(x =>
                        x.AssignmentId == contract.AssignmentId);
                    if (existing == null)
                    {
                        // A clash is the same key, or the same prefix and suffix pair. For
                        // example, an existing series with prefix INV/ and an empty suffix blocks
                        // a new one with that pair even under a different key.
                        if (device.DocumentSeries.Any(x => x.FinancialYearId == leaseYear.Id &&
                            x.SeriesType == type &&
                            (x.SeriesKey == entity.SeriesKey ||
                                (x.Prefix == entity.Prefix && x.Suffix == entity.Suffix))))
                        {
                            return Result.Fail("The cloud number series conflicts with an existing assignment.");
                        }
                        entity.CloudDeviceRegistration = device;
                        entity.CreatedAt = _clock.UtcNow;
                        entity.CreatedBy = _context.CurrentUser?.Username;
                        db.OfflineDocumentSeries.Add(entity);
                    }
                    else
                    {
                        // Definition fields are fixed once installed. Only the counter, validity,
                        // activity and audit fields may change.
                        if (existing.FinancialYearId != leaseYear.Id ||
                            existing.SeriesType != type ||
                            existing.SeriesKey != entity.SeriesKey ||
                            existing.Prefix != entity.Prefix ||
                            existing.Suffix != entity.Suffix ||
                            existing.PadWidth != contract.PadWidth)
                        {
                            return Result.Fail("The cloud number-series definition conflicts with local history.");
                        }
                        // The counter never moves backwards: local 120 with cloud 100 keeps 120,
                        // and local 90 with cloud 100 becomes 100.
                        existing.NextNumber = Math.Max(existing.NextNumber, contract.NextNumber);
                        existing.ValidFromUtc = contract.ValidFromUtc.UtcDateTime;
                        // The earlier validity check made the contract's end equal this expiry.
                        existing.ValidUntilUtc = expiresUtc;
                        existing.IsActive = true;
                        existing.ModifiedAt = _clock.UtcNow;
                        existing.ModifiedBy = _context.CurrentUser?.Username;
                    }
                }
                // Every successful apply reactivates the registration and extends its lease,
                // whether it is new or existing.
                device.IsActive = true;
                device.LastSeenAtUtc = serverUtc;
                device.OfflineLeaseExpiresAtUtc = expiresUtc;
                device.ModifiedAt = _clock.UtcNow;
                device.ModifiedBy = _context.CurrentUser?.Username;
                // Read in the write context so the flag is saved in the same transaction. A
                // missing link is not an error here.
                CloudFirmLink? pendingLink = db.CloudFirmLinks
                    .SingleOrDefault(l => l.CloudFirmId == expectedCloudFirmId);
                if (pendingLink != null)
                {
                    pendingLink.BillAccountChoiceEnabled = response.BillAccountChoiceEnabled;
                }
                db.SaveChanges();
                transaction.Commit();
                return Result.Ok();
            }
            catch (DbUpdateException)
            {
                // Only database update failures are caught here. Other exceptions propagate, and
                // the uncommitted transaction is discarded on dispose.
                transaction.Rollback();
                return Result.Fail("The cloud lease conflicts with local registration data.");
            }
        }

        /// <summary>
        /// Compares the label ordinally, and the start and end as dates only, so any time part on
        /// the local dates is ignored.
        /// </summary>
        private static bool Names(DocumentSeriesLease contract, FinancialYear year) =>
            string.Equals(contract.FinancialYearLabel, year.Label, StringComparison.Ordinal) &&
            contract.FinancialYearStart == DateOnly.FromDateTime(year.StartDate) &&
            contract.FinancialYearEnd == DateOnly.FromDateTime(year.EndDate);

        /// <summary>
        /// The cloud lease carries the YEAR BY NAME. The device installs each series under
        /// its OWN local year id, so a rollover device can hold two leases for one voucher
        /// type (current year and next year).
        /// </summary>
        private static OfflineDocumentSeries ToEntity(DocumentSeriesLease contract,
            VoucherType type, int localFinancialYearId) => new()
            {
                AssignmentId = contract.AssignmentId,
                FinancialYearId = localFinancialYearId,
                SeriesType = type,
                SeriesKey = contract.SeriesKey ?? string.Empty,
                Prefix = contract.Prefix ?? string.Empty,
                Suffix = contract.Suffix ?? string.Empty,
                PadWidth = contract.PadWidth,
                NextNumber = contract.NextNumber,
                LastAcceptedNumber = 0,
                IsActive = true,
                ValidFromUtc = contract.ValidFromUtc.UtcDateTime,
                ValidUntilUtc = contract.ValidUntilUtc.UtcDateTime
            };
    }
}
