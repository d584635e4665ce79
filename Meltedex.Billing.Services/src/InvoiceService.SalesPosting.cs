/*
 * Posts sales bills inside one database transaction, either as local sales or as bills replayed
 * from other installations. CreateSalesInvoice owns the context and the transaction. It calls
 * PostSalesInvoiceInCurrentTransaction, which checks the financial year, the GST scheme and the
 * book lock before PostNewSales writes the bill. It then commits, audits and signals sync.
 * ReplaySalesInvoiceCore runs inside a caller's transaction and refuses a bill before storing
 * anything when its firm, year, numbering lease, number, customer or total does not match. Only
 * then does it add stock, ledger and series acceptance entries.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    public bool AllowNegativeStock { get; set; } = true;

    public InvoiceService(IDbContextFactory<BillingDbContext> factory, TaxCalculationService tax,
        NumberSeriesService numbers, IExecutionContext session, AuditService audit,
        BatchService batches, IBusinessClock clock,
        ICloudSalesPosting cloud, ICloudPurchasePosting cloudPurchases,
        ICloudPurchaseOrderSync cloudPurchaseOrders, ICloudSyncSignal syncSignal,
        VoucherService? vouchers = null)
    {
        _vouchers = vouchers;
        _syncSignal = syncSignal;
        _factory = factory;
        _tax = tax;
        _numbers = numbers;
        _session = session;
        _audit = audit;
        _batches = batches;
        _clock = clock;
        _cloud = cloud;
        _cloudPurchases = cloudPurchases;
        _cloudPurchaseOrders = cloudPurchaseOrders;
        // SerialService is built here from the same context factory and clock rather than
        // injected, so it reads the same database as this service.
        _serials = new SerialService(factory, clock);
    }

    // ------------------------------------------------------------------
    // SALES INVOICE
    // ------------------------------------------------------------------
    public Result<SalesInvoice> CreateSalesInvoice(SalesInvoiceRequest req)
    {
        // Each call gets its own context and transaction; both are disposed when the method
        // returns.
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        SalesInvoice saved;
        try
        {
            var workflow = PostSalesInvoiceInCurrentTransaction(db, req);
            // A refused workflow returns before Commit, so disposing the uncommitted transaction
            // discards anything the workflow had written.
            if (!workflow.Success) return workflow;
            tx.Commit();
            saved = workflow.Value!;
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict gets its own retry message; every other exception is reported
            // with its text after rollback.
            tx.Rollback();
            return Result<SalesInvoice>.Fail("A record was changed by another user. Please retry.");
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return Result<SalesInvoice>.Fail("Failed to save invoice: " + ex.Message);
        }

        // Auditing and the sync signal run only after a successful commit, so a failed or refused
        // post leaves no audit entry and queues nothing.
        RecordSalesInvoicePost(saved);
        _syncSignal.QueueChanged();
        return Result<SalesInvoice>.Ok(saved);
    }

    internal Result<SalesInvoice> PostSalesInvoiceInCurrentTransaction(
        BillingDbContext db,
        SalesInvoiceRequest req,
        // Only an import that just reserved cloud delivery may create an
        // otherwise explicit past-day bill. A local post still obeys the gate.
        bool admitDeviceReservedCloudUpload = false)
    {
        // The caller must have begun a transaction on this context; without one the method throws
        // instead of posting.
        if (db.Database.CurrentTransaction == null)
        {
            throw new InvalidOperationException("A sales invoice must be posted inside the transaction that owns its workflow.");
        }
        // A bill with no lines is refused before any year or company lookup.
        if (req.Lines.Count == 0) return Result<SalesInvoice>.Fail("Add at least one item.");
        var company = _session.CurrentCompany;
        var yearChoice = PostingYear.For(db, _session, req.InvoiceDate);
        // The year lookup's own refusal text wins over the generic message below, which covers a
        // missing company or year.
        if (yearChoice.Refusal is not null) return Result<SalesInvoice>.Fail(yearChoice.Refusal);
        var year = yearChoice.Year;
        if (company == null || year == null)
            return Result<SalesInvoice>.Fail("No active company / financial year.");
        var gstScheme = GstSchemePeriodPolicy.NewDocumentError(company, req.InvoiceDate);
        if (gstScheme != null) return Result<SalesInvoice>.Fail(gstScheme);
        // A null lock date lifts the books-locked limit for a device-reserved cloud upload only;
        // the other FyGuard checks still apply.
        DateTime? lockedUpto = admitDeviceReservedCloudUpload ? null : company.BooksLockedUpto;
        var gate = FyGuard.Check(year, req.InvoiceDate,
            lockedUpto, _clock.Today);
        if (!gate.Success) return Result<SalesInvoice>.Fail(gate.Error);

        // All gates have passed at this point, and the actual write is left to PostNewSales.
        return PostNewSales(db, req, company, year, null);
    }

    internal void RecordSalesInvoicePost(SalesInvoice invoice)
    {
        // The audit detail carries the grand total formatted with two decimals.
        _audit.Log("Post", "SalesInvoice", invoice.InvoiceNumber, $"₹{invoice.GrandTotal:N2}");
    }

    internal void NotifyCloudQueueChanged() => _syncSignal.QueueChanged();

    private CloudSalesReplayOutcome ReplaySalesInvoiceCore(BillingDbContext db,
        Meltedex.Billing.Contracts.SalesInvoiceCommandV1 command,
        SalesReplayAdmission admission)
    {
        if (db.Database.CurrentTransaction == null)
        {
            throw new InvalidOperationException("A replayed sales invoice must be posted inside the transaction that owns its receipt.");
        }

        // The replay checks run in a fixed order, and each returns a refusal without writing. The
        // command is validated first, then the firm's GSTIN, document identity, firm, year,
        // series, number and customer.
        var malformed = CloudSalesInvoiceCommand.Validate(command);
        if (!malformed.Success)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, malformed.Error);
        }

        // SingleOrDefault expects at most one company row and throws if the database holds more
        // than one.
        var company = db.Companies.AsNoTracking().Include(c => c.GstSchemePeriods).SingleOrDefault();
        if (!FirmGstIdentity.TryResolveLegacy(
                company,
                (GstScheme)command.GstScheme,
                command.FirmGstinSnapshot,
                command.InvoiceDate.ToDateTime(TimeOnly.MinValue),
                out var firmGstin))
        {
            return CloudSalesReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "This older bill has no seller GSTIN and its historical identity is ambiguous. " +
                "Review it before syncing; no accounting was changed.");
        }

        // A sync id already stored on any sales invoice is refused, so replaying the same document
        // twice cannot post it twice.
        if (db.SalesInvoices.AsNoTracking().FirstOrDefault(x =>
                x.CloudDocumentSyncId == command.InvoiceSyncId) is not null)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent invoice identity already belongs to another operation.");
        }

        // A cloud upload needs an Active cutover for the
        // same cloud firm. Any other admission needs the linked cloud firm to match.
        var master = admission == SalesReplayAdmission.CloudUpload
            ? OpeningPositionCheck(db, command)
            : ReplicationFirmCheck(db, command.CloudFirmId);
        if (master is not null) return master;
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (year is null)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "This financial year has not arrived here yet.");
        }

        var billDate = command.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        // Both year bounds are inclusive and compared by date only, so a bill on the year's last
        // day is accepted and one on the next day is refused.
        if (billDate < year.StartDate.Date || billDate > year.EndDate.Date)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.OutsideFinancialYear,
                "The bill's date is outside the financial year it names.");
        }

        OfflineDocumentSeries? series = null;
        var accepted = 0;
        // Only a cloud upload checks the numbering lease. Otherwise series stays
        // null and accepted stays 0, so no series acceptance is recorded later.
        if (admission == SalesReplayAdmission.CloudUpload)
        {
            series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x =>
                x.AssignmentId == command.SeriesAssignmentId);
            if (series is null)
            {
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.DeviceUnknown,
                    "This installation's numbering lease has not been established here yet.");
            }

            var registration = db.CloudDeviceRegistrations.AsNoTracking().FirstOrDefault(x =>
                x.Id == series.CloudDeviceRegistrationId);
            // The lease must belong to the registration of the very device that sent the bill; a
            // missing registration is treated the same as a different one.
            if (registration is null || registration.DeviceId != command.DeviceId)
            {
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NumberNotOwnedByDevice,
                    "That numbering lease belongs to a different installation.");
            }
            if (series.SeriesType != VoucherType.SalesInvoice || series.FinancialYearId != year.Id)
            {
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SeriesMismatch,
                    "That numbering lease is not a sales-invoice series for this financial year.");
            }

            // ValidateShape checks the number against the lease's prefix, suffix and padding and
            // outputs the accepted value that is recorded after storing.
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.InvoiceNumber,
                series.Prefix,
                series.Suffix,
                series.PadWidth,
                out accepted);
            if (shape != CloudPostingRefusal.None)
            {
                return CloudSalesReplayOutcome.Refuse(shape, "The invoice number was not issued by this installation's series.");
            }
        }

        // Numbers are unique per financial year, so the same number in a different year does not
        // collide.
        if (db.SalesInvoices.Any(x =>
                x.FinancialYearId == year.Id && x.InvoiceNumber == command.InvoiceNumber))
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "That invoice number already exists here for a different bill.");
        }
        // A voided number gets the same refusal code as a used one but a NUMBER_VOIDED prefix on
        // its text.
        if (MobileDocumentNumberVoids.IsVoid(db, VoucherType.SalesInvoice, year.Id, command.InvoiceNumber))
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");
        }

        var party = db.Parties.FirstOrDefault(x => x.SyncId == command.PartySyncId);
        if (party is null)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "This customer has not arrived here yet.");
        }
        // A party that is only a supplier is refused as malformed, not as unknown.
        if (party.PartyType is not (PartyType.Customer or PartyType.Both))
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "The party named by a sales invoice is not a customer.");
        }

        var built = BuildReplayInvoice(db, command, year, billDate, firmGstin);
        if (built.Refusal != CloudPostingRefusal.None) return built;
        var inv = built.Invoice!;
        // The sender's printed total is kept aside, and ComputeTotals then recomputes the
        // invoice's totals from the built lines.
        var expectedGrandTotal = command.GrandTotal!.Value;
        ComputeTotals(inv);
        // Both figures pass through Rounding.Money before comparing, so only differences that
        // survive money rounding cause a refusal.
        if (Rounding.Money(inv.GrandTotal) != Rounding.Money(expectedGrandTotal))
        {
            // The stored lines must add up to the document tax and the printed
            // total, or any later report that follows the lines disagrees with it.
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.TotalsDisagree,
                "The stored lines do not add up to the total on the printed bill.");
        }

        try
        {
            // Saving first makes the invoice row exist before stock and ledger posting run against
            // it; the second save stores those entries and the series acceptance.
            db.SalesInvoices.Add(inv);
            db.SaveChanges();
            PostSalesStock(db, inv);
            PostSalesLedger(db, inv, party);
            if (series is not null)
            {
                // The series was read untracked above, so it is fetched again as a tracked entity
                // so that RecordAccepted's change is saved.
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id),
                    accepted);
            }
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            // A storage failure is reported as a refusal that lets the bill be offered again.
            // Rolling back the owning transaction is left to its caller.
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This bill could not be stored as sent; it will be offered again.");
        }

        return new CloudSalesReplayOutcome(CloudPostingRefusal.None, null, inv);
    }

    private static CloudSalesReplayOutcome? OpeningPositionCheck(BillingDbContext db,
        Meltedex.Billing.Contracts.SalesInvoiceCommandV1 command)
    {
        // Any Active cutover counts; a missing one means replays under
        // this admission are not yet allowed.
        var cutover = db.CloudCutovers.AsNoTracking().FirstOrDefault(x =>
            x.State == CloudCutoverState.Active);
        if (cutover is null)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.CutoverNotActive,
                "This firm's opening position has not been established yet.");
        }
        if (cutover.CloudFirmId != command.CloudFirmId)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.FirmMismatch,
                "The bill names a different cloud firm.");
        }
        return null;
    }

    private static CloudSalesReplayOutcome? ReplicationFirmCheck(
        BillingDbContext db,
        Guid cloudFirmId)
    {
        // SingleOrDefault throws if more than one link is in the Linked state; no link at all is
        // refused the same way as a different firm.
        var link = db.CloudFirmLinks.AsNoTracking().SingleOrDefault(x =>
            x.LinkState == CloudFirmLinkState.Linked);
        if (link is null || link.CloudFirmId != cloudFirmId)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.FirmMismatch,
                "The replicated bill names a different cloud firm.");
        }

        return null;
    }

    /// <summary>
    /// Turns a sender's payment-account snapshot into stored text. Null stays null. An oversized
    /// value, a literal "-" or one that PaymentAccounts cannot read becomes "-". A readable value
    /// is rewritten through SnapshotJson, so formatting differences in the sender's text are not
    /// stored.
    /// </summary>
    internal static string? ReplayedPaymentAccount(string? json)
    {
        if (json is null) return null;
        // Refuse an oversized record rather than copying an unbounded sender
        // value into the local database. The stored text is the canonical form
        // so we never echo arbitrary whitespace or key order back.
        if (json.Length > 2048 || json == "-")
        {
            return "-";
        }
        var account = PaymentAccounts.FromSnapshot(json);
        return account is null ? "-" : PaymentAccounts.SnapshotJson(account);
    }
}
