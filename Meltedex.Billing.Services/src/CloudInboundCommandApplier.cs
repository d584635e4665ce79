/*
 * Dispatches each inbound sync event by its command-type string to a handler, and every handler
 * returns one of five outcomes (applied, already present, dependency missing, conflict, rejected)
 * with a code string. Master, profile, attachment, year-end and tax-credit reversal snapshot
 * handlers validate the payload and edit the local rows themselves. Document commands are checked
 * against the event envelope and then handed to a domain service; its refusal is mapped to an
 * outcome. Master rows carry a sync id and revision: a delta names the revision it expects and the
 * next one, replays of the current revision are compared for equality, and any other mismatch is a
 * conflict. All writes use the caller's DbContext, and only the barcode swap and the reversal
 * snapshot save on their own.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Applies Cloud master changes as local replicas inside the module transaction.</summary>
public sealed class CloudInboundCommandApplier
{
    /// <summary>
    /// Required, and invoked once per command, so each sales or purchase command gets the service
    /// instance the factory returns at that moment.
    /// </summary>
    private readonly Func<InvoiceService> _invoiceFactory;
    /// <summary>
    /// The optional factories stay null when the host does not supply them. Every command that
    /// needs one then returns Rejected with its "-invalid" code, the same code a malformed payload
    /// gets.
    /// </summary>
    private readonly Func<VoucherService>? _voucherFactory;
    private readonly Func<CreditNoteService>? _creditNoteFactory;
    private readonly Func<DebitNoteService>? _debitNoteFactory;
    /// <summary>
    /// The order replay services are held as instances rather than factories, so every order
    /// snapshot goes through the same object.
    /// </summary>
    private readonly SalesOrderReplayService? _orderReplay;
    private readonly PurchaseOrderReplayService? _purchaseOrderReplay;
    private readonly Func<StockService>? _stockFactory;
    private readonly Func<ExpenseService>? _expenseFactory;
    private readonly Func<ItcReversalService>? _itcReversalFactory;
    /// <summary>
    /// Supplies UtcNow for master-row CreatedAt, ledgers and the year-end journal, and local Now
    /// for attachment CreatedAt.
    /// </summary>
    private readonly IBusinessClock _clock;

    /// <summary>
    /// Only stores its arguments and checks none of them; a missing optional service shows up later
    /// as a rejected command.
    /// </summary>
    public CloudInboundCommandApplier(
        Func<InvoiceService> invoiceFactory,
        IBusinessClock clock,
        Func<VoucherService>? voucherFactory = null,
        Func<CreditNoteService>? creditNoteFactory = null,
        Func<DebitNoteService>? debitNoteFactory = null,
        SalesOrderReplayService? orderReplay = null,
        PurchaseOrderReplayService? purchaseOrderReplay = null,
        Func<StockService>? stockFactory = null,
        Func<ExpenseService>? expenseFactory = null,
        Func<ItcReversalService>? itcReversalFactory = null)
    {
        _invoiceFactory = invoiceFactory;
        _clock = clock;
        _voucherFactory = voucherFactory;
        _creditNoteFactory = creditNoteFactory;
        _debitNoteFactory = debitNoteFactory;
        _orderReplay = orderReplay;
        _purchaseOrderReplay = purchaseOrderReplay;
        _stockFactory = stockFactory;
        _expenseFactory = expenseFactory;
        _itcReversalFactory = itcReversalFactory;
    }

    /// <summary>
    /// The match is ordinal and exact on the full versioned string, so "sales-invoice.create.v2"
    /// falls to the default arm and is rejected as unsupported. The document handlers are
    /// synchronous and run inline. Only master, attachment, profile and year-end handlers await
    /// queries. The caller owns the DbContext and its transaction and must save or roll back after
    /// reading the outcome.
    /// </summary>
    public async Task<CloudInboundApplyResult> ApplyAsync(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
        => item.CommandType switch
        {
            "master.unit.delta.v1" => await Unit(db, item, cancellationToken),
            "master.financial-year.delta.v1" => await Year(db, item, cancellationToken),
            "master.party.delta.v1" => await Party(db, item, cancellationToken),
            "master.ledger.delta.v1" => await LedgerDelta(db, item, cancellationToken),
            "master.item-category.delta.v1" => await Category(db, item, cancellationToken),
            "master.item.delta.v1" => await Item(db, item, cancellationToken),
            "master.item-batch.delta.v1" => await Batch(db, item, cancellationToken),
            "sales-invoice.create.v1" => Sales(db, item),
            "sales-invoice.cancel.v1" => SalesCancel(db, item),
            "sales-invoice.replace.v1" => SalesReplace(db, item),
            "sales-invoice.replace.v2" => SalesReplaceV2(db, item),
            "purchase-invoice.create.v1" => Purchase(db, item),
            "purchase-invoice.cancel.v1" => PurchaseCancel(db, item),
            "purchase-invoice.replace.v1" => PurchaseReplace(db, item),
            "receipt-voucher.create.v1" => Settlement(db, item, VoucherType.Receipt),
            "payment-voucher.create.v1" => Settlement(db, item, VoucherType.Payment),
            "receipt-voucher.cancel.v1" => SettlementCancel(db, item, VoucherType.Receipt),
            "payment-voucher.cancel.v1" => SettlementCancel(db, item, VoucherType.Payment),
            "journal-voucher.create.v1" => Journal(db, item),
            "journal-voucher.cancel.v1" => JournalCancel(db, item),
            "sales-return.create.v1" => SalesReturn(db, item),
            "sales-return.cancel.v1" => SalesReturnCancel(db, item),
            "purchase-return.create.v1" => PurchaseReturn(db, item),
            "purchase-return.cancel.v1" => PurchaseReturnCancel(db, item),
            "sales-order.snapshot.v1" => SalesOrderSnapshot(db, item),
            "purchase-order.snapshot.v1" => PurchaseOrderSnapshot(db, item),
            "stock-adjustment.create.v1" => StockAdjustment(db, item),
            "itc-reversal.snapshot.v1" => ItcReversalSnapshot(db, item),
            "itc-reversal.confirm.v1" => ItcReversalConfirm(db, item),
            "itc-reversal.reject.v1" => ItcReversalReject(db, item),
            "itc-reversal.correct.v1" => ItcReversalCorrect(db, item),
            "stock-count.create.v1" => StockCount(db, item),
            "opening-stock.create.v1" => OpeningStock(db, item),
            "opening-balance.set.v1" => OpeningBalance(db, item),
            "opening-document.create.v1" => OpeningDocument(db, item),
            "expense.create.v1" => Expense(db, item),
            "expense.cancel.v1" => ExpenseCancel(db, item),
            "expense.payment.v1" => ExpensePayment(db, item),
            "expense.payment-cancel.v1" => ExpensePaymentCancel(db, item),
            "document-attachment.create.v1" => await Attachment(db, item, cancellationToken),
            "firm-profile.set.v1" => await Profile(db, item, cancellationToken),
            "year-end.close.v1" => await YearClosed(db, item, cancellationToken),
            _ => Reject("inbound.command-unsupported"),
        };

    /// <summary>
    /// Posts a year-end closing journal for a financial year and, when the revision moves forward,
    /// locks that year and passes the current flag to the following year.
    /// </summary>
    private async Task<CloudInboundApplyResult> YearClosed(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // Unlike master deltas, Revision may equal ExpectedRevision or exceed it by one. For
        // expected 4, revisions 4 and 5 pass and 6 is rejected. Lines must be non-negative with
        // known ledgers, and the rounded debit total must equal the rounded credit total. An empty
        // line list passes because both sums are zero.
        var payload = Payload<YearEndClosedV1>(item);
        if (payload is null || payload.FinancialYearSyncId == Guid.Empty
            || payload.JournalSyncId == Guid.Empty || string.IsNullOrWhiteSpace(payload.JournalNumber)
            || payload.JournalNumber.Length > 50 || payload.Lines is null || payload.ExpectedRevision < 0
            || payload.Revision < payload.ExpectedRevision
            || payload.Revision > payload.ExpectedRevision + 1
            || payload.Lines.Any(line => line.LedgerSyncId == Guid.Empty
                || line.Debit.Value < 0 || line.Credit.Value < 0)
            || Rounding.Money(payload.Lines.Sum(line => line.Debit.Value))
                != Rounding.Money(payload.Lines.Sum(line => line.Credit.Value))) return Reject("inbound.year-end-invalid");
        // When no firm link row exists, the firm check is skipped and the event is accepted for
        // any FirmId.
        var link = await db.CloudFirmLinks.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (link is not null && link.CloudFirmId != payload.FirmId) return Reject("inbound.year-end-other-firm");
        // Loaded tracked because its lock, current flag and revision may be changed below.
        var year = await db.FinancialYears.FirstOrDefaultAsync(
            x => x.SyncId == payload.FinancialYearSyncId, cancellationToken);
        if (year is null) return Missing("inbound.year-missing");
        // The journal must be dated on the year's last day; DateOnly.FromDateTime drops the stored
        // time of day before the comparison.
        if (payload.JournalDate != DateOnly.FromDateTime(year.EndDate))
            return Reject("inbound.year-end-invalid");
        // A journal already carrying this cloud sync id makes the whole command a replay, so the
        // year's flags and revision are left exactly as they are.
        if (await db.JournalVouchers.AnyAsync(
            x => x.CloudDocumentSyncId == payload.JournalSyncId, cancellationToken))
            return Present();
        // Every line's ledger is resolved before anything is posted, and the first unresolved
        // ledger returns dependency missing.
        var lines = new List<YearEndClosing.Line>();
        foreach (var line in payload.Lines)
        {
            var ledger = await db.Ledgers.FirstOrDefaultAsync(x => x.SyncId == line.LedgerSyncId, cancellationToken);
            // An unknown ledger is created as a system ledger only when the line names one that
            // YearEndClosing.SystemGroupOf maps to a group.
            if (ledger is null && line.SystemLedgerName is { } systemName
                && YearEndClosing.SystemGroupOf(systemName) is { } systemGroup)
                ledger = YearEndClosing.SystemLedger(db, systemName, systemGroup, _clock.UtcNow);
            if (ledger is null) return Missing("inbound.ledger-missing");
            lines.Add(new(ledger.Id, line.Debit.Value, line.Credit.Value));
        }
        // The journal is posted before the revision test below and is stamped with the clock time
        // and a fixed user label.
        YearEndClosing.Post(db, year, payload.JournalNumber, payload.JournalSyncId,
            lines, _clock.UtcNow, "Meltedex Cloud");
        // Year flags change only for a newer revision. With the year at 5, expected 5 and revision
        // 6 lock it; with the year at 6, the same payload skips this block; with the year at 4, it
        // is a revision conflict.
        if (year.SyncRevision < payload.Revision)
        {
            if (year.SyncRevision != payload.ExpectedRevision)
                return Conflict("inbound.year-revision-conflict");
            if (year.IsCurrent)
            {
                // The following year is chosen by FinancialYearRollover.Following from all years
                // of the same company. When there is none, the result is dependency missing and no
                // year's flags are changed.
                var following = FinancialYearRollover.Following(await db.FinancialYears
                    .Where(x => x.CompanyId == year.CompanyId).ToListAsync(cancellationToken), year);
                if (following is null) return Missing("inbound.year-missing");
                following.IsCurrent = true;
            }
            // The closed year always ends locked and no longer current, and its revision becomes
            // the payload's.
            year.IsLocked = true;
            year.IsCurrent = false;
            Advance(db, year, payload.Revision);
        }
        return Applied();
    }

    /// <summary>
    /// Applies the firm profile to the first company by Id, with a special path that lets an older
    /// event still deliver GST history.
    /// </summary>
    private async Task<CloudInboundApplyResult> Profile(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<FirmProfileV1>(item);
        // The device argument is the event's own origin id, so only the aggregate type
        // "FirmProfile" and an aggregate id equal to FirmId are actually tested.
        if (payload is null || !FirmProfileSync.IsValid(payload)
            || !EnvelopeNames(item, "FirmProfile", payload.FirmId, item.OriginDeviceId))
            return Reject("inbound.profile-invalid");
        var link = await db.CloudFirmLinks.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (link is not null && link.CloudFirmId != payload.FirmId)
            return Reject("inbound.profile-other-firm");
        // GST scheme periods are included because FirmGstHistorySync.Apply edits that collection.
        var company = await db.Companies.Include(x => x.GstSchemePeriods)
            .OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken);
        if (company is null) return Missing("inbound.company-missing");
        // An older revision is normally a replay. It still applies its GST history, Gstin and
        // StateCode when no firm-profile event with a higher sequence has been recorded for this
        // firm. For example, company revision 7, event revision 6 at sequence 100 and a recorded
        // profile event at sequence 120 gives Present.
        if (payload.Revision < company.ProfileRevision)
        {
            var checkpointStillOwnsGst = payload.GstHistory is not null
                && !await db.CloudInboundAppliedEvents.AnyAsync(x =>
                    x.CloudFirmId == payload.FirmId
                    && x.CommandType == "firm-profile.set.v1"
                    && x.Sequence > item.Sequence,
                    cancellationToken);
            if (checkpointStillOwnsGst)
            {
                // Legacy snapshots are staged before the history is overwritten. ProfileRevision
                // and the other profile fields are not touched on this path.
                FirmGstIdentity.StageLegacySnapshots(db, company);
                FirmGstHistorySync.Apply(company, payload.GstHistory!);
                company.Gstin = payload.Gstin;
                company.StateCode = payload.StateCode;
                return Applied();
            }
            return Present();
        }
        // An equal revision with different content is not treated as a conflict here; it falls
        // through and is applied again.
        if (payload.Revision == company.ProfileRevision
            && FirmProfileSync.Holds(company, payload)) return Present();
        // Snapshots are staged only when the payload carries GST history, because only then does
        // Apply replace it.
        if (payload.GstHistory is not null)
            FirmGstIdentity.StageLegacySnapshots(db, company);
        FirmProfileSync.Apply(company, payload);
        return Applied();
    }

    /// <summary>
    /// Records metadata for a file attached to a purchase invoice, expense, receipt or payment;
    /// only the stored name, type, size and hash are written.
    /// </summary>
    private async Task<CloudInboundApplyResult> Attachment(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<DocumentAttachmentCreateV1>(item);
        // Size must be from 1 byte up to 15 MiB (15 728 640 bytes). The content type must be in
        // AttachmentWire.ContentTypes, and the hash must pass AttachmentWire.IsSha256Hex.
        if (payload is null || !EnvelopeNames(item, "DocumentAttachment", payload.AttachmentId,
            item.OriginDeviceId) || payload.OwnerType is not ("PurchaseInvoice" or "Expense"
            or "Receipt" or "Payment") || payload.OwnerSyncId == Guid.Empty
            || !AttachmentWire.ContentTypes.Contains(payload.ContentType)
            || payload.SizeBytes <= 0 || payload.SizeBytes > 15 * 1024 * 1024
            || !AttachmentWire.IsSha256Hex(payload.Sha256))
            return Reject("inbound.attachment-invalid");
        // Idempotency is keyed only on the cloud attachment id, so a replay is Present even if it
        // names a different owner.
        if (await db.DocumentAttachments.AnyAsync(
            x => x.CloudAttachmentId == payload.AttachmentId, cancellationToken))
            return Present();
        // Owners are found by their cloud document sync id. The default arm reads payment
        // vouchers, which validation leaves reachable only for "Payment". SingleOrDefaultAsync
        // throws if two owners share the id.
        int? ownerId = payload.OwnerType switch
        {
            "PurchaseInvoice" => await db.PurchaseInvoices.Where(x => x.CloudDocumentSyncId == payload.OwnerSyncId)
                .Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken),
            "Expense" => await db.ExpenseEntries.Where(x => x.CloudDocumentSyncId == payload.OwnerSyncId)
                .Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken),
            "Receipt" => await db.ReceiptVouchers.Where(x => x.CloudDocumentSyncId == payload.OwnerSyncId)
                .Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken),
            _ => await db.PaymentVouchers.Where(x => x.CloudDocumentSyncId == payload.OwnerSyncId)
                .Select(x => (int?)x.Id).SingleOrDefaultAsync(cancellationToken),
        };
        if (ownerId is null) return Missing("inbound.attachment-owner-missing");
        // Backslashes become slashes so Path.GetFileName strips folders on any platform:
        // "C:\scans\bill 1.pdf" gives "bill 1.pdf". A blank result becomes "attachment", and names
        // over 200 characters keep their first 200.
        var rawName = Path.GetFileName((payload.FileName ?? string.Empty).Replace('\\', '/')).Trim();
        // The stored name is the attachment id as 32 hex digits without hyphens, plus an extension
        // picked from the content type. Any type other than PDF or PNG gets ".jpg". The hash is
        // upper-cased so stored values compare the same whatever case arrived.
        db.DocumentAttachments.Add(new DocumentAttachment
        {
            EntityType = payload.OwnerType,
            EntityId = ownerId.Value,
            OriginalFileName = string.IsNullOrWhiteSpace(rawName)
                ? "attachment" : (rawName.Length > 200 ? rawName[..200] : rawName),
            StoredFileName = payload.AttachmentId.ToString("N") + (payload.ContentType switch
            {
                "application/pdf" => ".pdf",
                "image/png" => ".png",
                _ => ".jpg",
            }),
            ContentType = payload.ContentType,
            SizeBytes = payload.SizeBytes,
            Sha256 = payload.Sha256.ToUpperInvariant(),
            Note = string.IsNullOrWhiteSpace(payload.Note) ? null : payload.Note.Trim(),
            CloudAttachmentId = payload.AttachmentId,
            CloudState = CloudAttachmentState.CloudOnly,
            CreatedAt = _clock.Now,
        });
        return Applied();
    }

    /// <summary>
    /// Unit delta; the other master handlers below follow the same create, replay and advance
    /// pattern.
    /// </summary>
    private async Task<CloudInboundApplyResult> Unit(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<UnitDeltaV1>(item);
        // Revision demands exactly expected + 1, so expected 2 with revision 4 is rejected before
        // any lookup.
        if (payload is null || payload.SyncId == Guid.Empty || !Revision(
            payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.Name))
            return Reject("inbound.unit-invalid");
        var row = await db.Units.FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            // A row is created only by the event with expected revision 0. A later delta for an
            // unseen row is dependency missing, so it waits until the creation has arrived.
            if (payload.ExpectedRevision != 0) return Missing("inbound.unit-missing");
            row = new UnitOfMeasure { Name = payload.Name, Symbol = payload.Symbol, CreatedAt = _clock.UtcNow };
            db.Units.Add(row); Adopt(db, row, payload.SyncId, payload.Revision);
            return Applied();
        }
        // A replay of the current revision is Present only when name and symbol match exactly. Row
        // revision 3 with payload expected 2, revision 3 and the same content gives Present.
        if (row.SyncRevision == payload.Revision) return row.Name == payload.Name
            && row.Symbol == payload.Symbol ? Present() : Conflict("inbound.unit-content-conflict");
        // Row at 3 with expected 3 and revision 4 updates. Expected 1 with revision 2 is a
        // conflict because a change was skipped or already superseded.
        if (row.SyncRevision != payload.ExpectedRevision) return Conflict("inbound.unit-revision-conflict");
        row.Name = payload.Name; row.Symbol = payload.Symbol; Advance(db, row, payload.Revision);
        return Applied();
    }

    private async Task<CloudInboundApplyResult> Category(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<ItemCategoryDeltaV1>(item);
        // The 200-character limit is measured before trimming, so surrounding spaces count toward
        // it.
        if (payload is null || payload.SyncId == Guid.Empty || !Revision(
            payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.Name)
            || payload.Name.Length > 200)
            return Reject("inbound.category-invalid");
        var row = await db.ItemCategories
            .FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.category-missing");
            row = new ItemCategory { Name = payload.Name.Trim(), CreatedAt = _clock.UtcNow };
            db.ItemCategories.Add(row);
            Adopt(db, row, payload.SyncId, payload.Revision);
            return Applied();
        }
        // Comparison uses the trimmed payload name, so a replay of " Tea " matches a stored "Tea".
        if (row.SyncRevision == payload.Revision)
            return row.Name == payload.Name.Trim()
                ? Present() : Conflict("inbound.category-content-conflict");
        if (row.SyncRevision != payload.ExpectedRevision)
            return Conflict("inbound.category-revision-conflict");
        row.Name = payload.Name.Trim();
        Advance(db, row, payload.Revision);
        return Applied();
    }

    private async Task<CloudInboundApplyResult> Year(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<FinancialYearDeltaV1>(item);
        if (payload is null || payload.SyncId == Guid.Empty || !Revision(
            payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.Label)
            || payload.EndDate < payload.StartDate) return Reject("inbound.year-invalid");
        // Years always belong to the first company by Id, and a missing company is dependency
        // missing even for an update.
        var company = await db.Companies.OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken);
        if (company is null) return Missing("inbound.company-missing");
        var row = await db.FinancialYears
            .FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.year-missing");
            // The new row falls through to the shared field assignment below instead of returning
            // here.
            row = new FinancialYear { CompanyId = company.Id, CreatedAt = _clock.UtcNow };
            db.FinancialYears.Add(row); Adopt(db, row, payload.SyncId, payload.Revision);
        }
        else if (row.SyncRevision == payload.Revision)
            return Same(row, payload) ? Present() : Conflict("inbound.year-content-conflict");
        else if (row.SyncRevision != payload.ExpectedRevision || row.CompanyId != company.Id)
            return Conflict("inbound.year-revision-conflict");
        row.Label = payload.Label;
        // Dates are stored as midnight DateTime values, matching the DateOnly comparison in Same.
        row.StartDate = payload.StartDate.ToDateTime(TimeOnly.MinValue);
        row.EndDate = payload.EndDate.ToDateTime(TimeOnly.MinValue);
        // The current and locked flags are copied as sent; other years' flags are not adjusted
        // here, unlike in YearClosed.
        row.IsCurrent = payload.IsCurrent; row.IsLocked = payload.IsLocked;
        Advance(db, row, payload.Revision);
        return Applied();
    }

    private async Task<CloudInboundApplyResult> Party(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<PartyDeltaV1>(item);
        if (payload is null || payload.SyncId == Guid.Empty || payload.LedgerSyncId == Guid.Empty
            || !Revision(payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.Name)
            || !Enum.IsDefined(typeof(PartyType), payload.PartyType)) return Reject("inbound.party-invalid");
        // Creating a party also creates its party ledger; updates only check that the existing
        // ledger still carries the payload's ledger sync id.
        var row = await db.Parties.FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.party-missing");
            // Suppliers go under "Sundry Creditors" and every other party type under "Sundry
            // Debtors". That group must already exist locally.
            var groupName = payload.PartyType == (int)PartyType.Supplier
                ? "Sundry Creditors" : "Sundry Debtors";
            var group = await db.LedgerGroups.FirstOrDefaultAsync(
                x => x.Name == groupName, cancellationToken);
            if (group is null) return Missing("inbound.ledger-group-missing");
            // The ledger name gets the first free numeric suffix: if "Main" and "Main (2)" exist,
            // it becomes "Main (3)". Only saved rows are seen by AnyAsync.
            var ledgerName = payload.Name; var suffix = 2;
            while (await db.Ledgers.AnyAsync(x => x.Name == ledgerName, cancellationToken))
            {
                ledgerName = $"{payload.Name} ({suffix})"; suffix++;
            }
            var ledger = new Ledger
            {
                Name = ledgerName, LedgerGroupId = group.Id, IsPartyLedger = true,
                IsSystem = payload.IsSystem, IsActive = true, CreatedAt = _clock.UtcNow,
            };
            // The ledger always starts at revision 1 under LedgerSyncId, whatever revision the
            // party delta carries. It is reached through the party's Ledger navigation rather than
            // added to Ledgers directly.
            Adopt(db, ledger, payload.LedgerSyncId, 1);
            row = new Party { Ledger = ledger, IsSystem = payload.IsSystem, CreatedAt = _clock.UtcNow };
            db.Parties.Add(row); Adopt(db, row, payload.SyncId, payload.Revision);
        }
        else
        {
            // The ledger identity is checked before the revision, so even an exact replay that
            // names a different ledger is a conflict.
            var ledger = await db.Ledgers.FindAsync([row.LedgerId], cancellationToken);
            if (ledger?.SyncId != payload.LedgerSyncId) return Conflict("inbound.party-ledger-conflict");
            if (row.SyncRevision == payload.Revision) return Same(row, payload)
                ? Present() : Conflict("inbound.party-content-conflict");
            if (row.SyncRevision != payload.ExpectedRevision) return Conflict("inbound.party-revision-conflict");
        }
        // Creation and update share this assignment, so a new party gets every field from the
        // payload.
        row.Name = payload.Name; row.PartyType = (PartyType)payload.PartyType;
        row.StateCode = payload.StateCode; row.Gstin = payload.Gstin; row.Phone = payload.Phone;
        row.Email = payload.Email; row.Address = payload.Address;
        // City is touched only when the body has the field, so a replay cannot
        // clear a value the replica already holds.
        if (payload.City is not null) row.City = payload.City;
        // CreditLimit is read with .Value; a missing credit limit has no guard in this method.
        row.CreditLimit = payload.CreditLimit.Value; row.CreditDays = payload.CreditDays;
        row.IsWholesale = payload.IsWholesale;
        // A delta never changes whether a party is a system party; a mismatch returns conflict
        // after the other fields have been assigned.
        if (row.IsSystem != payload.IsSystem) return Conflict("inbound.party-kind-conflict");
        row.IsActive = payload.IsActive;
        Advance(db, row, payload.Revision);
        return Applied();
    }

    private async Task<CloudInboundApplyResult> LedgerDelta(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<LedgerDeltaV1>(item);
        // IsPartyLedger must agree with whether PartySyncId is present, so a party ledger without
        // a party, or the reverse, is rejected.
        if (payload is null || payload.SyncId == Guid.Empty || !Revision(
            payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.Name)
            || string.IsNullOrWhiteSpace(payload.GroupName)
            || payload.IsPartyLedger != payload.PartySyncId.HasValue)
            return Reject("inbound.ledger-invalid");
        // The group is matched by exact name and must exist locally before any ledger delta can
        // apply.
        var group = await db.LedgerGroups.FirstOrDefaultAsync(
            x => x.Name == payload.GroupName, cancellationToken);
        if (group is null) return Missing("inbound.ledger-group-missing");
        var row = await db.Ledgers.FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.ledger-missing");
            // A system ledger already exists in every replica. A second row with the
            // same kernel identity is never a legitimate master update.
            if (payload.IsSystem) return Missing("inbound.system-ledger-missing");
            // The name check runs only on the creation path. An existing ledger renamed to a taken
            // name is not tested here.
            if (await db.Ledgers.AnyAsync(x => x.Name == payload.Name, cancellationToken))
                return Conflict("inbound.ledger-name-conflict");
            // A party ledger is never created here. The party's own ledger is adopted only when it
            // already carries this sync id, otherwise the result is conflict. FindAsync can return
            // a ledger the context is already tracking.
            if (payload.PartySyncId is { } partySyncId)
            {
                var party = await db.Parties.FirstOrDefaultAsync(
                    x => x.SyncId == partySyncId, cancellationToken);
                if (party is null) return Missing("inbound.party-missing");
                row = await db.Ledgers.FindAsync([party.LedgerId], cancellationToken);
                if (row is null) return Missing("inbound.party-ledger-missing");
                if (row.SyncId != payload.SyncId) return Conflict("inbound.party-ledger-conflict");
            }
            else
            {
                row = new Ledger { CreatedAt = _clock.UtcNow };
                db.Ledgers.Add(row);
                Adopt(db, row, payload.SyncId, payload.Revision);
            }
        }
        else
        {
            // The party link is checked before the revision, so a replay whose party does not
            // match also returns conflict.
            if (!await LedgerRelationshipMatches(db, row, payload, cancellationToken))
                return Conflict("inbound.ledger-party-conflict");
            if (row.SyncRevision == payload.Revision) return Same(row, group.Id, payload)
                ? Present() : Conflict("inbound.ledger-content-conflict");
            if (row.SyncRevision != payload.ExpectedRevision)
                return Conflict("inbound.ledger-revision-conflict");
        }
        // A system ledger accepts a delta only when its name, group, bank/cash flag and active
        // flag are unchanged, so only its revision moves.
        if (row.IsSystem && (row.Name != payload.Name || row.LedgerGroupId != group.Id
            || row.IsBankCash != payload.IsBankCash || row.IsActive != payload.IsActive))
            return Conflict("inbound.system-ledger-change");
        // The system and party-ledger flags are fixed once a ledger exists; no delta path
        // reassigns them.
        if (row.IsSystem != payload.IsSystem || row.IsPartyLedger != payload.IsPartyLedger)
            return Conflict("inbound.ledger-kind-conflict");
        row.Name = payload.Name; row.LedgerGroupId = group.Id;
        row.IsBankCash = payload.IsBankCash; row.IsActive = payload.IsActive;
        Advance(db, row, payload.Revision);
        return Applied();
    }

    /// <summary>
    /// A non-party payload matches only a ledger not flagged as a party ledger. A party payload
    /// matches only when that party's LedgerId is this row and the row is flagged. An unknown party
    /// yields null, which never equals row.Id.
    /// </summary>
    private static async Task<bool> LedgerRelationshipMatches(
        BillingDbContext db, Ledger row, LedgerDeltaV1 payload,
        CancellationToken cancellationToken)
    {
        if (payload.PartySyncId is not { } partySyncId)
            return !row.IsPartyLedger;
        var partyLedgerId = await db.Parties.AsNoTracking()
            .Where(x => x.SyncId == partySyncId)
            .Select(x => (int?)x.LedgerId)
            .FirstOrDefaultAsync(cancellationToken);
        return partyLedgerId == row.Id && row.IsPartyLedger;
    }

    /// <summary>
    /// Applies an item delta, including optional details, variant attributes and grouping with a
    /// variant source item.
    /// </summary>
    private async Task<CloudInboundApplyResult> Item(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<ItemDeltaV1>(item);
        if (payload is null || payload.SyncId == Guid.Empty || payload.PrimaryUnitSyncId == Guid.Empty
            || !Revision(payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.ItemName)
            || !Enum.IsDefined(typeof(SalePriceTaxMode), payload.SalePriceTaxMode)
            || (payload.Details is not null && !ItemDetailsSync.IsValid(payload.Details))
            || (payload.Variant is not null && !ItemVariantSync.IsValid(payload.Variant))
            || !ItemVariantSync.ValidSource(payload))
            return Reject("inbound.item-invalid");
        var unit = await db.Units.FirstOrDefaultAsync(x => x.SyncId == payload.PrimaryUnitSyncId, cancellationToken);
        if (unit is null) return Missing("inbound.unit-missing");
        // All slabs are loaded and filtered in memory by exact equality of the four rates. For
        // example, 9, 9, 0, 0 matches only a slab with those rates, and the lowest Id wins among
        // duplicates.
        var taxSlabs = await db.TaxSlabs.AsNoTracking().ToListAsync(cancellationToken);
        var slab = taxSlabs
            .Where(x => x.CgstRate == payload.CgstRate!.Value
                && x.SgstRate == payload.SgstRate!.Value
                && x.IgstRate == payload.IgstRate!.Value
                && x.CessRate == payload.CessRate!.Value)
            .OrderBy(x => x.Id)
            .FirstOrDefault();
        if (slab is null) return Missing("inbound.tax-slab-missing");
        // Establish and validate the grouping before saving the sold combination:
        // a later grouping failure must not commit a dangling dimension value.
        Item? sourceToGroup = null;
        if (payload.VariantSource is { } requestedSource)
        {
            // The source must exist, be groupable according to ItemVariantSync.CanGroupSource, and
            // have no item with the same combination. These checks run before any change to this
            // item.
            sourceToGroup = await db.Items.FirstOrDefaultAsync(
                x => x.SyncId == requestedSource.SyncId, cancellationToken);
            if (sourceToGroup is null) return Missing("inbound.variant-source-missing");
            if (!ItemVariantSync.CanGroupSource(sourceToGroup, requestedSource)
                || await ItemVariantSync.HasDuplicateAsync(
                    db, sourceToGroup.SyncId, requestedSource.Variant, cancellationToken))
                return Conflict("inbound.variant-source-conflict");
        }
        var row = await db.Items.FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.item-missing");
            row = new Item { CreatedAt = _clock.UtcNow }; db.Items.Add(row);
            Adopt(db, row, payload.SyncId, payload.Revision);
        }
        else if (row.SyncRevision == payload.Revision)
        {
            // A replay is Present only if base fields, wholesale tiers with category, and variant
            // attributes all match the payload; the last two are compared only when the payload
            // sends them.
            var sameBase = Same(row, unit.Id, slab.Id, payload);
            if (sameBase && payload.Details is not null)
            {
                var tiers = await db.WholesalePriceTiers.Where(x => x.ItemId == row.Id)
                    .ToListAsync(cancellationToken);
                sameBase = ItemDetailsSync.Matches(
                    row, tiers, ItemDetailsSync.CategorySyncIdOf(db, row), payload.Details);
            }
            return sameBase
                && (payload.Variant is null || ItemVariantSync.Matches(row, payload.Variant))
                ? Present() : Conflict("inbound.item-content-conflict");
        }
        else if (row.SyncRevision != payload.ExpectedRevision)
            return Conflict("inbound.item-revision-conflict");
        // Creation and update share this assignment. The numeric fields are read with .Value and
        // have no null guard in this method.
        row.ItemCode = payload.ItemCode; row.ItemName = payload.ItemName;
        row.PrimaryUnitId = unit.Id; row.TaxSlabId = slab.Id;
        row.HsnCode = payload.HsnCode; row.IsService = payload.IsService;
        row.PackName = payload.PackName; row.UnitsPerPack = payload.UnitsPerPack!.Value;
        row.PurchaseRate = payload.PurchaseRate!.Value; row.SaleRate = payload.SaleRate!.Value;
        row.SalePriceTaxMode = (SalePriceTaxMode)payload.SalePriceTaxMode;
        row.Mrp = payload.Mrp!.Value;
        row.WholesaleRate = payload.WholesaleRate!.Value; row.ReorderLevel = payload.ReorderLevel!.Value;
        row.TrackBatches = payload.TrackBatches; row.IsActive = payload.IsActive;
        if (payload.Details is { } details)
        {
            var resolved = await ItemDetailsSync.ResolveCategoryAsync(
                db, details, cancellationToken);
            // An unresolved category returns dependency missing after the base fields above have
            // already been set on the tracked row.
            if (!resolved.Resolved) return Missing("inbound.category-missing");
            // SQLite rejects cyclic barcode updates within one save batch.
            // Move the local holder aside first.
            var barcodeHolder = await ItemDetailsSync.BarcodeHolderAsync(
                db, row, details, cancellationToken);
            if (barcodeHolder is not null)
            {
                barcodeHolder.Barcode = null;
                // This save writes the cleared barcode into the caller's transaction before
                // ApplyAsync gives the barcode to this row.
                await db.SaveChangesAsync(cancellationToken);
            }
            await ItemDetailsSync.ApplyAsync(
                db, row, details, resolved.CategoryId, cancellationToken);
        }
        // The combination is checked again after details are applied, and a duplicate stops the
        // delta before the variant is written.
        if (payload.Variant is { } variant
            && await ItemVariantSync.HasDuplicateAsync(
                db, payload.SyncId, variant, cancellationToken))
            return Conflict("inbound.variant-combination-conflict");
        if (payload.VariantSource is { } source)
        {
            // A source that has no group yet gets the variant attributes and one extra local
            // revision, for example 4 becoming 5. A source already in a group is left untouched.
            if (!sourceToGroup!.VariantGroupId.HasValue)
            {
                ItemVariantSync.Apply(sourceToGroup, source.Variant);
                Advance(db, sourceToGroup, sourceToGroup.SyncRevision + 1);
            }
        }
        if (payload.Variant is { } savedVariant) ItemVariantSync.Apply(row, savedVariant);
        Advance(db, row, payload.Revision);
        return Applied();
    }

    private async Task<CloudInboundApplyResult> Batch(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        var payload = Payload<ItemBatchDeltaV1>(item);
        if (payload is null || payload.SyncId == Guid.Empty || payload.ItemSyncId == Guid.Empty
            || !Revision(payload.ExpectedRevision, payload.Revision) || string.IsNullOrWhiteSpace(payload.BatchNumber))
            return Reject("inbound.batch-invalid");
        // The parent item must exist, and a batch can never be moved to another item; moving one
        // is reported as a revision conflict.
        var parent = await db.Items.FirstOrDefaultAsync(x => x.SyncId == payload.ItemSyncId, cancellationToken);
        if (parent is null) return Missing("inbound.item-missing");
        var row = await db.ItemBatches.FirstOrDefaultAsync(x => x.SyncId == payload.SyncId, cancellationToken);
        if (row is null)
        {
            if (payload.ExpectedRevision != 0) return Missing("inbound.batch-missing");
            // New batches start with zero quantity; stock reaches them only through documents,
            // never through this delta.
            row = new ItemBatch { ItemId = parent.Id, Quantity = 0, CreatedAt = _clock.UtcNow };
            db.ItemBatches.Add(row); Adopt(db, row, payload.SyncId, payload.Revision);
        }
        else if (row.SyncRevision == payload.Revision) return Same(row, parent.Id, payload)
            ? Present() : Conflict("inbound.batch-content-conflict");
        else if (row.SyncRevision != payload.ExpectedRevision || row.ItemId != parent.Id)
            return Conflict("inbound.batch-revision-conflict");
        // Batch numbers are trimmed and upper-cased, so " ab12 " is stored as "AB12". Same applies
        // the same rule, so replays compare equal.
        row.BatchNumber = payload.BatchNumber.Trim().ToUpperInvariant();
        row.ExpiryDate = payload.ExpiryDate?.ToDateTime(TimeOnly.MinValue);
        row.Mrp = payload.Mrp!.Value;
        Advance(db, row, payload.Revision);
        return Applied();
    }

    /// <summary>
    /// Document handlers parse the payload, confirm the envelope names this document and device,
    /// and pass the command to a service that works inside the current transaction. Only the
    /// service's refusal is used. Sales creation uses the command's own TryDeserialize on the raw
    /// JSON text rather than Payload.
    /// </summary>
    private CloudInboundApplyResult Sales(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (!CloudSalesInvoiceCommand.TryDeserialize(item.Payload.GetRawText(), out var command))
            return Reject("inbound.sales-invalid");
        if (!EnvelopeNames(item, "SalesInvoice", command.InvoiceSyncId, command.DeviceId))
            return Reject("inbound.sales-envelope-invalid");
        return Replay(_invoiceFactory().ApplyReplicatedSalesInvoiceInCurrentTransaction(db, command).Refusal, "sales");
    }

    private CloudInboundApplyResult SalesReplace(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<SalesInvoiceReplaceV1>(item);
        // A missing payload and a payload without Replacement get the same invalid code.
        if (command?.Replacement is null) return Reject("inbound.sales-replace-invalid");
        if (!EnvelopeNames(item, "SalesInvoice", command.Replacement.InvoiceSyncId,
            command.Replacement.DeviceId))
            return Reject("inbound.sales-replace-envelope-invalid");
        return Replay(_invoiceFactory().ReplaceReplicatedSalesInvoiceInCurrentTransaction(db, command).Refusal, "sales-replace");
    }
    private CloudInboundApplyResult SalesReplaceV2(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<SalesInvoiceReplaceV2>(item);
        // Version 2 also needs ReceiptMoves. An empty list passes, a missing one is rejected, and
        // both versions report with the "sales-replace" codes.
        if (command?.Replacement is null || command.ReceiptMoves is null)
            return Reject("inbound.sales-replace-invalid");
        if (!EnvelopeNames(item, "SalesInvoice", command.Replacement.InvoiceSyncId,
            command.Replacement.DeviceId))
            return Reject("inbound.sales-replace-envelope-invalid");
        return Replay(_invoiceFactory()
            .ReplaceReplicatedSalesInvoiceInCurrentTransaction(db, command).Refusal,
            "sales-replace");
    }
    private CloudInboundApplyResult PurchaseReplace(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<PurchaseInvoiceReplaceV1>(item);
        if (command?.Replacement is null) return Reject("inbound.purchase-replace-invalid");
        if (!EnvelopeNames(item, "PurchaseInvoice", command.Replacement.InvoiceSyncId,
            command.Replacement.DeviceId))
            return Reject("inbound.purchase-replace-envelope-invalid");
        return Replay(_invoiceFactory().ReplaceReplicatedPurchaseInvoiceInCurrentTransaction(db, command).Refusal, "purchase-replace");
    }

    private CloudInboundApplyResult SalesCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        // A cancel names the invoice it cancels, and the envelope must carry that invoice's id,
        // not a separate cancellation id.
        var command = Payload<SalesInvoiceCancelV1>(item);
        if (command is null) return Reject("inbound.sales-cancel-invalid");
        if (!EnvelopeNames(item, "SalesInvoice", command.InvoiceSyncId, command.DeviceId))
            return Reject("inbound.sales-cancel-envelope-invalid");
        return Replay(_invoiceFactory().CancelReplicatedSalesInvoiceInCurrentTransaction(db, command).Refusal, "sales-cancel");
    }

    private CloudInboundApplyResult Purchase(BillingDbContext db, SyncChangeEventResponse item)
    {
        // Purchase creation mirrors sales creation, with its own command parser and the
        // "PurchaseInvoice" aggregate type.
        if (!CloudPurchaseInvoiceCommand.TryDeserialize(item.Payload.GetRawText(), out var command))
            return Reject("inbound.purchase-invalid");
        if (!EnvelopeNames(item, "PurchaseInvoice", command.InvoiceSyncId, command.DeviceId))
            return Reject("inbound.purchase-envelope-invalid");
        return Replay(_invoiceFactory().ApplyReplicatedPurchaseInvoiceInCurrentTransaction(db, command).Refusal, "purchase");
    }

    private CloudInboundApplyResult PurchaseCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<PurchaseInvoiceCancelV1>(item);
        if (command is null) return Reject("inbound.purchase-cancel-invalid");
        if (!EnvelopeNames(item, "PurchaseInvoice", command.InvoiceSyncId, command.DeviceId))
            return Reject("inbound.purchase-cancel-envelope-invalid");
        return Replay(_invoiceFactory().CancelReplicatedPurchaseInvoiceInCurrentTransaction(db, command).Refusal, "purchase-cancel");
    }

    private CloudInboundApplyResult Settlement(BillingDbContext db, SyncChangeEventResponse item, VoucherType type)
    {
        // A missing voucher service and an unparsable payload both return
        // "inbound.settlement-invalid".
        if (_voucherFactory is null || !CloudSettlementVoucherCommand.TryDeserialize(
            item.Payload.GetRawText(), out var command)) return Reject("inbound.settlement-invalid");
        // The voucher type picks both the expected aggregate name and the kind word in result
        // codes, for example "receipt-conflict" or "payment-conflict".
        var type2 = type == VoucherType.Receipt ? "ReceiptVoucher" : "PaymentVoucher";
        if (!EnvelopeNames(item, type2, command.VoucherSyncId, command.DeviceId))
            return Reject("inbound.settlement-envelope-invalid");
        return Replay(_voucherFactory().ApplyReplicatedSettlementInCurrentTransaction(db, command, type).Refusal, type == VoucherType.Receipt ? "receipt" : "payment");
    }

    private CloudInboundApplyResult SettlementCancel(BillingDbContext db, SyncChangeEventResponse item, VoucherType type)
    {
        var command = Payload<SettlementVoucherCancelV1>(item);
        // The voucher type only steers the envelope check and the service call; the cancel payload
        // has no type of its own.
        if (_voucherFactory is null || command is null) return Reject("inbound.settlement-cancel-invalid");
        var type2 = type == VoucherType.Receipt ? "ReceiptVoucher" : "PaymentVoucher";
        if (!EnvelopeNames(item, type2, command.VoucherSyncId, command.DeviceId))
            return Reject("inbound.settlement-cancel-envelope-invalid");
        return Replay(_voucherFactory().CancelReplicatedSettlementInCurrentTransaction(db, command, type).Refusal, type == VoucherType.Receipt ? "receipt-cancel" : "payment-cancel");
    }

    private CloudInboundApplyResult Journal(BillingDbContext db, SyncChangeEventResponse item)
    {
        // Journal creation reuses the voucher service and rejects the same way when that service
        // is missing.
        if (_voucherFactory is null || !CloudJournalVoucherCommand.TryDeserialize(
            item.Payload.GetRawText(), out var command)) return Reject("inbound.journal-invalid");
        if (!EnvelopeNames(item, "JournalVoucher", command.VoucherSyncId, command.DeviceId))
            return Reject("inbound.journal-envelope-invalid");
        return Replay(_voucherFactory().ApplyReplicatedJournalInCurrentTransaction(db, command).Refusal, "journal");
    }

    private CloudInboundApplyResult StockAdjustment(BillingDbContext db, SyncChangeEventResponse item)
    {
        // Stock adjustments, counts and opening stock all need the stock factory and reject when
        // it is missing.
        if (_stockFactory is null || !CloudStockAdjustmentCommand.TryDeserialize(
            item.Payload.GetRawText(), out var command))
            return Reject("inbound.stock-adjustment-invalid");
        if (!EnvelopeNames(item, "StockAdjustment", command.AdjustmentSyncId, command.DeviceId))
            return Reject("inbound.stock-adjustment-envelope-invalid");
        return Replay(_stockFactory().ApplyReplicatedAdjustmentInCurrentTransaction(db, command).Refusal, "stock-adjustment");
    }

    /// <summary>
    /// Writes the tax-credit reversal linked to an already replicated stock adjustment directly,
    /// with synchronous queries and its own save.
    /// </summary>
    private static CloudInboundApplyResult ItcReversalSnapshot(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<ItcReversalSnapshotV1>(item);
        // The aggregate id must equal AdjustmentSyncId, because the reversal is identified by the
        // stock adjustment it follows.
        if (command is null || !EnvelopeNames(item, "ItcReversal",
            command.AdjustmentSyncId, command.DeviceId) || command.Quantity.Value <= 0
            || command.Allocations is not { Count: > 0 } || !Enum.IsDefined(
                typeof(StockAdjustmentReason), command.ReasonCode)
            || !Enum.IsDefined(typeof(ItcAvailedStatus), command.AvailedStatus)
            || !FirmGstIdentity.IsSafeSnapshot(command.GstinSnapshot))
            return Reject("inbound.itc-reversal-invalid");
        // Allocation totals must equal the header exactly, with no rounding. Header quantity 10
        // with allocations 4 and 6 passes; 4 and 5 gives totals-invalid. The same holds for basis
        // and each tax amount.
        if (command.Allocations.Any(x => !Enum.IsDefined(
                typeof(ItcReversalSourceType), x.SourceType) || x.Quantity.Value <= 0
            || x.TaxableBasis.Value < 0 || x.Cgst.Value < 0 || x.Sgst.Value < 0
            || x.Igst.Value < 0 || x.Cess.Value < 0)
            || command.Allocations.Sum(x => x.Quantity.Value) != command.Quantity.Value
            || command.Allocations.Sum(x => x.TaxableBasis.Value) != command.TaxableBasis.Value
            || command.Allocations.Sum(x => x.Cgst.Value) != command.Cgst.Value
            || command.Allocations.Sum(x => x.Sgst.Value) != command.Sgst.Value
            || command.Allocations.Sum(x => x.Igst.Value) != command.Igst.Value
            || command.Allocations.Sum(x => x.Cess.Value) != command.Cess.Value)
            return Reject("inbound.itc-reversal-totals-invalid");
        // The matching stock movement must exist, belong to the named item and have QtyOut equal
        // to the reversal quantity.
        var movement = db.StockTransactions.SingleOrDefault(
            x => x.CloudDocumentSyncId == command.AdjustmentSyncId);
        var stockItem = db.Items.SingleOrDefault(x => x.SyncId == command.ItemSyncId);
        if (movement is null || stockItem is null) return Missing("inbound.itc-reversal-stock-missing");
        if (movement.ItemId != stockItem.Id || movement.QtyOut != command.Quantity.Value)
            return Conflict("inbound.itc-reversal-stock-conflict");
        // A batch is optional, but a named batch that is not found is dependency missing rather
        // than being dropped.
        var batchId = command.BatchSyncId is null ? (int?)null
            : db.ItemBatches.Where(x => x.SyncId == command.BatchSyncId)
                .Select(x => (int?)x.Id).SingleOrDefault();
        if (command.BatchSyncId is not null && batchId is null)
            return Missing("inbound.itc-reversal-batch-missing");
        // SingleOrDefault expects at most one company row.
        var company = db.Companies.SingleOrDefault();
        if (company is null) return Missing("inbound.itc-reversal-company-missing");
        var row = db.ItcReversals.Include(x => x.Allocations)
            .SingleOrDefault(x => x.StockAdjustmentId == movement.Id);
        // Only an unverified reversal can be replaced; a confirmed or rejected one returns
        // conflict instead of being overwritten.
        if (row is not null && row.Status != ItcReversalStatus.Pending)
            return Conflict("inbound.itc-reversal-already-decided");
        if (row is null)
        {
            row = new ItcReversalEntry
            {
                CompanyId = company.Id,
                StockAdjustmentId = movement.Id,
                ItemId = stockItem.Id,
                CreatedAt = DateTime.Now,
            };
            db.ItcReversals.Add(row);
        }
        else
        {
            // Existing allocations are removed and rebuilt from the payload, so the stored set
            // always equals the latest snapshot.
            db.ItcReversalAllocations.RemoveRange(row.Allocations);
            row.Allocations.Clear();
        }
        row.BatchId = batchId;
        row.GstRegistration = command.GstinSnapshot;
        row.AdjustmentDate = command.AdjustmentDate.ToDateTime(TimeOnly.MinValue);
        row.Reason = (StockAdjustmentReason)command.ReasonCode;
        row.AvailedStatus = (ItcAvailedStatus)command.AvailedStatus;
        row.IsEstimated = command.IsEstimated;
        row.Quantity = command.Quantity.Value;
        row.TaxableBasis = command.TaxableBasis.Value;
        row.CgstAmount = command.Cgst.Value;
        row.SgstAmount = command.Sgst.Value;
        row.IgstAmount = command.Igst.Value;
        row.CessAmount = command.Cess.Value;
        // Timestamps here come from local DateTime.Now rather than from the injected clock.
        row.ModifiedAt = DateTime.Now;
        foreach (var allocation in command.Allocations)
            row.Allocations.Add(new ItcReversalAllocation
            {
                SourceType = (ItcReversalSourceType)allocation.SourceType,
                IsEstimated = allocation.IsEstimated,
                Quantity = allocation.Quantity.Value,
                TaxableBasis = allocation.TaxableBasis.Value,
                CgstAmount = allocation.Cgst.Value,
                SgstAmount = allocation.Sgst.Value,
                IgstAmount = allocation.Igst.Value,
                CessAmount = allocation.Cess.Value,
                CreatedAt = DateTime.Now,
            });
        // Saves at once within the caller's transaction, while the other handlers leave saving to
        // the caller.
        db.SaveChanges();
        return Applied();
    }

    private CloudInboundApplyResult ItcReversalConfirm(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<ItcReversalConfirmV1>(item);
        if (_itcReversalFactory is null || command is null || !EnvelopeNames(item, "ItcReversal",
            command.ConfirmationSyncId, command.DeviceId)) return Reject("inbound.itc-confirm-invalid");
        // Confirm, reject and correct each use their own sync id as the aggregate id and pass the
        // same fixed false flag to the reversal service.
        return Replay(_itcReversalFactory().ApplyCloudConfirmationInCurrentTransaction(
            db, command, false).Refusal, "itc-confirm");
    }

    private CloudInboundApplyResult ItcReversalReject(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<ItcReversalRejectV1>(item);
        if (_itcReversalFactory is null || command is null || !EnvelopeNames(item, "ItcReversal",
            command.RejectionSyncId, command.DeviceId)) return Reject("inbound.itc-reject-invalid");
        return Replay(_itcReversalFactory().ApplyCloudRejectionInCurrentTransaction(
            db, command, false).Refusal, "itc-reject");
    }

    private CloudInboundApplyResult ItcReversalCorrect(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<ItcReversalCorrectV1>(item);
        if (_itcReversalFactory is null || command is null || !EnvelopeNames(item, "ItcReversal",
            command.CorrectionSyncId, command.DeviceId)) return Reject("inbound.itc-correct-invalid");
        return Replay(_itcReversalFactory().ApplyCloudCorrectionInCurrentTransaction(
            db, command, false).Refusal, "itc-correct");
    }

    private CloudInboundApplyResult StockCount(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (_stockFactory is null || !CloudStockCountCommand.TryDeserialize(
            item.Payload.GetRawText(), out var command))
            return Reject("inbound.stock-count-invalid");
        if (!EnvelopeNames(item, "StockCount", command.CountSyncId, command.DeviceId))
            return Reject("inbound.stock-count-envelope-invalid");
        return Replay(_stockFactory().ApplyReplicatedStockCountInCurrentTransaction(db, command).Refusal, "stock-count");
    }

    private CloudInboundApplyResult OpeningStock(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (_stockFactory is null || !CloudOpeningPositionCommand.TryDeserializeStock(
            item.Payload.GetRawText(), out var command))
            return Reject("inbound.opening-stock-invalid");
        if (!EnvelopeNames(item, "OpeningStock", command.OpeningSyncId, command.DeviceId))
            return Reject("inbound.opening-stock-envelope-invalid");
        // Opening stock uses the "OpeningStock" aggregate type and its OpeningSyncId.
        return Replay(_stockFactory().ApplyReplicatedOpeningStockInCurrentTransaction(db, command).Refusal, "opening-stock");
    }

    private static CloudInboundApplyResult OpeningBalance(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        if (!CloudOpeningPositionCommand.TryDeserializeBalance(item.Payload.GetRawText(), out var command))
            return Reject("inbound.opening-balance-invalid");
        if (!EnvelopeNames(item, "OpeningBalance", command.ChangeSyncId, command.DeviceId))
            return Reject("inbound.opening-balance-envelope-invalid");
        // No service is needed; cloudUpload: false proves the firm by its link, and the save stays
        // inside the module transaction.
        return Replay(CloudOpeningBalanceReplay.Apply(db, command, cloudUpload: false).Refusal, "opening-balance");
    }

    private static CloudInboundApplyResult OpeningDocument(
        BillingDbContext db, SyncChangeEventResponse item)
    {
        if (!CloudOpeningPositionCommand.TryDeserializeDocument(item.Payload.GetRawText(), out var command))
            return Reject("inbound.opening-document-invalid");
        if (!EnvelopeNames(item, "OpeningDocument", command.DocumentSyncId, command.DeviceId))
            return Reject("inbound.opening-document-envelope-invalid");
        // Opening documents follow the same static path as opening balances, with their own replay
        // class.
        return Replay(CloudOpeningDocumentReplay.Apply(db, command, cloudUpload: false).Refusal, "opening-document");
    }

    private CloudInboundApplyResult Expense(BillingDbContext db, SyncChangeEventResponse item)
    {
        // The expense service is checked before parsing, so an absent service is rejected even for
        // a well-formed payload.
        if (_expenseFactory is null) return Reject("inbound.expense-invalid");
        var command = Payload<ExpenseCreateCommandV1>(item);
        if (command is null) return Reject("inbound.expense-invalid");
        if (!EnvelopeNames(item, "ExpenseEntry", command.ExpenseSyncId, command.DeviceId))
            return Reject("inbound.expense-envelope-invalid");
        return Replay(_expenseFactory().ApplyReplicatedExpenseInCurrentTransaction(db, command).Refusal, "expense");
    }

    private CloudInboundApplyResult ExpenseCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (_expenseFactory is null) return Reject("inbound.expense-cancel-invalid");
        var command = Payload<ExpenseCancelCommandV1>(item);
        if (command is null) return Reject("inbound.expense-cancel-invalid");
        if (!EnvelopeNames(item, "ExpenseEntry", command.ExpenseSyncId, command.DeviceId))
            return Reject("inbound.expense-cancel-envelope-invalid");
        // The cancellation day comes from when the cloud applied the event, turned into a firm day
        // by CloudFirmDay.Of, not from the local clock.
        return Replay(_expenseFactory().ApplyReplicatedExpenseCancelInCurrentTransaction(
            db, command, CloudFirmDay.Of(item.AppliedAtUtc)).Refusal, "expense-cancel");
    }

    private CloudInboundApplyResult ExpensePayment(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (_expenseFactory is null) return Reject("inbound.expense-payment-invalid");
        var command = Payload<ExpensePaymentCommandV1>(item);
        if (command is null) return Reject("inbound.expense-payment-invalid");
        // Payments on an expense are their own aggregate, identified by PaymentSyncId.
        if (!EnvelopeNames(item, "ExpensePayment", command.PaymentSyncId, command.DeviceId))
            return Reject("inbound.expense-payment-envelope-invalid");
        return Replay(_expenseFactory().ApplyReplicatedExpensePaymentInCurrentTransaction(db, command).Refusal, "expense-payment");
    }

    private CloudInboundApplyResult ExpensePaymentCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        if (_expenseFactory is null) return Reject("inbound.expense-payment-cancel-invalid");
        var command = Payload<ExpensePaymentCancelCommandV1>(item);
        if (command is null) return Reject("inbound.expense-payment-cancel-invalid");
        if (!EnvelopeNames(item, "ExpensePayment", command.PaymentSyncId, command.DeviceId))
            return Reject("inbound.expense-payment-cancel-envelope-invalid");
        // Like the expense cancel, the payment cancel is dated from the event's applied time.
        return Replay(_expenseFactory().ApplyReplicatedExpensePaymentCancelInCurrentTransaction(
            db, command, CloudFirmDay.Of(item.AppliedAtUtc)).Refusal, "expense-payment-cancel");
    }
    private CloudInboundApplyResult JournalCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<JournalVoucherCancelV1>(item);
        if (_voucherFactory is null || command is null) return Reject("inbound.journal-cancel-invalid");
        if (!EnvelopeNames(item, "JournalVoucher", command.VoucherSyncId, command.DeviceId))
            return Reject("inbound.journal-cancel-envelope-invalid");
        // Journal cancel follows the same envelope rule as journal creation.
        return Replay(_voucherFactory().CancelReplicatedJournalInCurrentTransaction(db, command).Refusal, "journal-cancel");
    }

    private CloudInboundApplyResult SalesReturn(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<SalesReturnCommandV1>(item);
        if (_creditNoteFactory is null || command is null) return Reject("inbound.sales-return-invalid");
        // Sales returns are credit notes and purchase returns are debit notes, each identified by
        // NoteSyncId.
        if (!EnvelopeNames(item, "CreditNote", command.NoteSyncId, command.DeviceId))
            return Reject("inbound.sales-return-envelope-invalid");
        return Replay(_creditNoteFactory().ApplyReplicatedSalesReturnInCurrentTransaction(db, command).Refusal, "sales-return");
    }

    private CloudInboundApplyResult PurchaseReturn(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<PurchaseReturnCommandV1>(item);
        if (_debitNoteFactory is null || command is null) return Reject("inbound.purchase-return-invalid");
        if (!EnvelopeNames(item, "DebitNote", command.NoteSyncId, command.DeviceId))
            return Reject("inbound.purchase-return-envelope-invalid");
        return Replay(_debitNoteFactory().ApplyReplicatedPurchaseReturnInCurrentTransaction(db, command).Refusal, "purchase-return");
    }

    private CloudInboundApplyResult SalesReturnCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<SalesReturnCancelV1>(item);
        if (_creditNoteFactory is null || command is null) return Reject("inbound.sales-return-cancel-invalid");
        if (!EnvelopeNames(item, "CreditNote", command.NoteSyncId, command.DeviceId))
            return Reject("inbound.sales-return-cancel-envelope-invalid");
        return Replay(_creditNoteFactory().CancelReplicatedSalesReturnInCurrentTransaction(db, command).Refusal, "sales-return-cancel");
    }

    private CloudInboundApplyResult PurchaseReturnCancel(BillingDbContext db, SyncChangeEventResponse item)
    {
        var command = Payload<PurchaseReturnCancelV1>(item);
        if (_debitNoteFactory is null || command is null) return Reject("inbound.purchase-return-cancel-invalid");
        if (!EnvelopeNames(item, "DebitNote", command.NoteSyncId, command.DeviceId))
            return Reject("inbound.purchase-return-cancel-envelope-invalid");
        return Replay(_debitNoteFactory().CancelReplicatedPurchaseReturnInCurrentTransaction(db, command).Refusal, "purchase-return-cancel");
    }

    private CloudInboundApplyResult SalesOrderSnapshot(BillingDbContext db, SyncChangeEventResponse item)
    {
        var snapshot = Payload<SalesOrderSnapshotV1>(item);
        if (_orderReplay is null || snapshot is null) return Reject("inbound.sales-order-invalid");
        if (!EnvelopeNames(item, "SalesOrder", snapshot.OrderSyncId, snapshot.DeviceId))
            return Reject("inbound.sales-order-envelope-invalid");
        // Order snapshots are replayed whole by the held replay service; its refusal maps like any
        // document refusal.
        return Replay(_orderReplay.ReplayInbound(db, snapshot).Refusal, "sales-order");
    }

    private CloudInboundApplyResult PurchaseOrderSnapshot(BillingDbContext db, SyncChangeEventResponse item)
    {
        var snapshot = Payload<PurchaseOrderSnapshotV1>(item);
        if (_purchaseOrderReplay is null || snapshot is null) return Reject("inbound.purchase-order-invalid");
        if (!EnvelopeNames(item, "PurchaseOrder", snapshot.OrderSyncId, snapshot.DeviceId))
            return Reject("inbound.purchase-order-envelope-invalid");
        // Purchase order snapshots mirror sales orders with their own service and aggregate type.
        return Replay(_purchaseOrderReplay.ReplayInbound(db, snapshot).Refusal, "purchase-order");
    }
    /// <summary>
    /// Unknown batches, masters or unstored references become dependency missing, so the event can
    /// be retried later. Identity, number, stock and opening clashes become conflicts. For kind
    /// "sales", BatchUnknown gives "inbound.sales-dependency", NumberAlreadyUsed gives
    /// "inbound.sales-conflict", and any unlisted refusal gives "inbound.sales-rejected".
    /// </summary>
    private static CloudInboundApplyResult Replay(CloudPostingRefusal refusal, string kind) =>
        refusal switch
        {
            CloudPostingRefusal.None => Applied(),
            CloudPostingRefusal.BatchUnknown
                or CloudPostingRefusal.MasterUnknown
                or CloudPostingRefusal.NotStored => Missing("inbound." + kind + "-dependency"),
            CloudPostingRefusal.NumberAlreadyUsed
                or CloudPostingRefusal.BatchInsufficient
                or CloudPostingRefusal.DocumentIdentityAlreadyUsed
                or CloudPostingRefusal.SettlementExceedsDocument
                or CloudPostingRefusal.OpeningAlreadyEstablished
                or CloudPostingRefusal.OpeningBalanceChangedElsewhere
                => Conflict("inbound." + kind + "-conflict"),
            CloudPostingRefusal.RevisionConflict => Conflict("inbound." + kind + "-revision-conflict"),
            _ => Reject("inbound." + kind + "-rejected"),
        };

    /// <summary>
    /// Web defaults give case-insensitive, camel-case property matching and accept numbers written
    /// as strings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Malformed JSON and a JSON null literal both give null, which every caller treats as invalid.
    /// Other exception types are not caught.
    /// </summary>
    private static T? Payload<T>(SyncChangeEventResponse item) where T : class
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(item.Payload, Json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Four checks must all pass. The payload's device must be the event's origin, the document id
    /// must not be empty, the aggregate type must match exactly and case-sensitively, and the
    /// aggregate id must parse to the same Guid as the document id.
    /// </summary>
    private static bool EnvelopeNames(
        SyncChangeEventResponse item, string aggregateType, Guid documentSyncId, Guid deviceId)
        => deviceId == item.OriginDeviceId && documentSyncId != Guid.Empty
            && string.Equals(item.AggregateType, aggregateType, StringComparison.Ordinal)
            && Guid.TryParse(item.AggregateId, out var aggregateId)
            && aggregateId == documentSyncId;

    /// <summary>
    /// Expected 0 allows only revision 1. Excluding long.MaxValue keeps expected + 1 from
    /// overflowing.
    /// </summary>
    private static bool Revision(long expected, long revision) => expected is >= 0 and < long.MaxValue && revision == expected + 1;

    /// <summary>
    /// Sets the sync id and revision through the entry by property name, so any ISyncIdentified
    /// entity can be adopted the same way.
    /// </summary>
    private static void Adopt(BillingDbContext db, ISyncIdentified row, Guid syncId, long revision)
    {
        db.Entry(row).Property("SyncId").CurrentValue = syncId;
        Advance(db, row, revision);
    }

    /// <summary>
    /// Only the revision changes, and the caller's save decides when it is written.
    /// </summary>
    private static void Advance(BillingDbContext db, ISyncIdentified row, long revision) =>
        db.Entry(row).Property("SyncRevision").CurrentValue = revision;

    /// <summary>
    /// Only the date parts of the stored values are compared, matching how Year stores midnight.
    /// </summary>
    private static bool Same(FinancialYear x, FinancialYearDeltaV1 p) => x.Label == p.Label
        && DateOnly.FromDateTime(x.StartDate) == p.StartDate
        && DateOnly.FromDateTime(x.EndDate) == p.EndDate && x.IsCurrent == p.IsCurrent && x.IsLocked == p.IsLocked;

    /// <summary>
    /// City is ignored when the payload omits it, consistent with the update path leaving City
    /// alone.
    /// </summary>
    private static bool Same(Party x, PartyDeltaV1 p) => x.Name == p.Name && (int)x.PartyType == p.PartyType
        && x.StateCode == p.StateCode && x.Gstin == p.Gstin && x.Phone == p.Phone
        && x.Email == p.Email && x.Address == p.Address
        && (p.City is null || x.City == p.City)
        && x.CreditLimit == p.CreditLimit!.Value && x.CreditDays == p.CreditDays
        && x.IsWholesale == p.IsWholesale
        && x.IsSystem == p.IsSystem && x.IsActive == p.IsActive;

    private static bool Same(Ledger x, int groupId, LedgerDeltaV1 p) => x.Name == p.Name
        && x.LedgerGroupId == groupId && x.IsPartyLedger == p.IsPartyLedger
        && x.IsBankCash == p.IsBankCash && x.IsSystem == p.IsSystem && x.IsActive == p.IsActive;

    /// <summary>
    /// Only base fields are compared; details and variant attributes are matched separately in
    /// Item.
    /// </summary>
    private static bool Same(Item x, int unitId, int slabId, ItemDeltaV1 p) => x.ItemCode == p.ItemCode
        && x.ItemName == p.ItemName && x.PrimaryUnitId == unitId && x.TaxSlabId == slabId
        && x.HsnCode == p.HsnCode && x.IsService == p.IsService && x.PackName == p.PackName
        && x.UnitsPerPack == p.UnitsPerPack!.Value && x.PurchaseRate == p.PurchaseRate!.Value
        && x.SaleRate == p.SaleRate!.Value && (int)x.SalePriceTaxMode == p.SalePriceTaxMode
        && x.Mrp == p.Mrp!.Value && x.WholesaleRate == p.WholesaleRate!.Value
        && x.ReorderLevel == p.ReorderLevel!.Value && x.TrackBatches == p.TrackBatches
        && x.IsActive == p.IsActive;

    /// <summary>
    /// A missing expiry on either side is compared as its minimum date, so two missing expiries are
    /// equal.
    /// </summary>
    private static bool Same(ItemBatch x, int itemId, ItemBatchDeltaV1 p) => x.ItemId == itemId
        && x.BatchNumber == p.BatchNumber.Trim().ToUpperInvariant()
        && DateOnly.FromDateTime(x.ExpiryDate ?? DateTime.MinValue) == (p.ExpiryDate ?? DateOnly.MinValue)
        && x.Mrp == p.Mrp!.Value;

    /// <summary>
    /// Every handler ends through these helpers, so each outcome always pairs with a code: "ok" for
    /// applied and "already-present" for replays.
    /// </summary>
    private static CloudInboundApplyResult Applied() => new(CloudInboundApplyOutcome.Applied, "ok");
    private static CloudInboundApplyResult Present() => new(CloudInboundApplyOutcome.AlreadyPresent, "already-present");
    private static CloudInboundApplyResult Missing(string code) => new(CloudInboundApplyOutcome.DependencyMissing, code);
    private static CloudInboundApplyResult Conflict(string code) => new(CloudInboundApplyOutcome.Conflict, code);
    private static CloudInboundApplyResult Reject(string code) => new(CloudInboundApplyOutcome.Rejected, code);
}
