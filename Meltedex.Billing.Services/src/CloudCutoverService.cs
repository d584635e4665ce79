/*
 * Turns the local books into a cut-off statement and queues it as sync commands. Capture reads
 * stock, batch, ledger, party and open-bill positions, feeds them in a fixed order into one
 * content hash, and gathers mismatches from cross-checks between them. Enqueue takes the handoff
 * lock, runs Capture under the same snapshot id and refuses an inconsistent plan. Inside one
 * database transaction and a write-gate scope, it then writes a begin command, paged stock, batch,
 * ledger, party and document commands, and a complete command into the outbox. Every failed exit
 * releases the lock, while success leaves it held for the caller to release through Finish.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class CloudCutoverService
{
    /// <summary>
    /// Page size used when none is given; Enqueue clamps any requested size to between 1 and 500.
    /// </summary>
    public const int DefaultPageRows = 200;

    /// <summary>
    /// Sets how far back a settled bill still counts as returnable, and so still crosses in the
    /// document pages. With 180 days and an as-of day D, the earliest returnable day is D minus 180
    /// days. A bill dated exactly on that day still qualifies because DocumentPage compares with
    /// &gt;=, and the time of day is dropped by .Date.
    /// </summary>
    public sealed record ReturnPolicy(int ReturnWindowDays = 180)
    {
        public DateTime EarliestReturnableDate(DateTime asOf)
            => asOf.Date.AddDays(-ReturnWindowDays);
    }

    /// <summary>
    /// Web defaults give camelCase property names. The same options serialize both the outbox
    /// payloads and the rows fed to RowsHash, so a page checksum is computed over the same JSON
    /// shape the rows travel in.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudSyncOutboxService _outbox;
    private readonly CloudFirmLinkService _links;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IExecutionContext _context;
    private readonly IBusinessClock _clock;
    /// <summary>
    /// The handoff lock. Enqueue acquires it, and on success leaves it held, so it outlives this
    /// object's method calls.
    /// </summary>
    private readonly CloudCutoverLock _window;
    private readonly ICutoverWriteGate _writeGate;
    /// <summary>
    /// Shared by Capture and Enqueue, so both walks over the documents apply the same 180-day
    /// window.
    /// </summary>
    private readonly ReturnPolicy _returnPolicy = new(180);

    public CloudCutoverService(
        IDbContextFactory<BillingDbContext> factory,
        CloudSyncOutboxService outbox,
        CloudFirmLinkService links,
        IDeviceIdentityProvider identity,
        IExecutionContext context,
        IBusinessClock clock,
        CloudCutoverLock window,
        ICutoverWriteGate writeGate)
    {
        _factory = factory;
        _outbox = outbox;
        _links = links;
        _identity = identity;
        _context = context;
        _clock = clock;
        _window = window;
        _writeGate = writeGate;
    }

    /// <summary>The reconciliation path reads the lock without sending anything:
    /// the device must answer "are you still mid-handoff?" before it agrees to
    /// resume posting, and that question is asked after a restart has discarded
    /// every in-memory flag.</summary>
    public CloudCutoverLockState Window()
        => _window.Current();

    /// <summary>
    /// Passes the snapshot id to Release, unlike Abandon, which forces the release whichever
    /// handoff holds the lock.
    /// </summary>
    public Result Finish(Guid snapshotId) => _window.Release(snapshotId);

    /// <summary>Clears the window regardless of which handoff holds it. Only for
    /// an operator who has walked away from an upload that will never finish.</summary>
    public Result Abandon() => _window.Release(Guid.Empty, force: true);

    /// <summary>Captures the cut-off positions. Exposed so the operator sees the
    /// figures they are about to commit to before anything is sent.</summary>
    public Result<CloudCutoverPlan> Capture(Guid? snapshotId = null)
    {
        // Both preconditions are checked before a database context is created, so an unlinked firm
        // or a missing financial year costs no query.
        var binding = _links.Current();
        if (binding is null)
            return Result<CloudCutoverPlan>.Fail("Link this firm to the cloud first.");
        if (_context.CurrentFinancialYear is null)
            return Result<CloudCutoverPlan>.Fail("Open a financial year before the cutover.");

        using var db = _factory.CreateDbContext();
        // A single serial-tracked item blocks the whole capture; nothing below this point is read
        // or hashed.
        if (db.Items.Any(i => i.SerialTracking != SerialTracking.None))
            return Result<CloudCutoverPlan>.Fail(
                "This shop counts some items by serial number or IMEI, which " +
                "does not sync to Meltedex Cloud yet.");

        // Mismatches are collected rather than returned early, so one capture shows the operator
        // every problem at once.
        var diagnostics = new List<string>();

        // Batches are read after stock because each item's batch total is compared with the stock
        // position just computed.
        var stock = StockPositions(db, diagnostics);
        var batches = BatchPositions(db, stock, diagnostics);
        var ledger = LedgerPositions(db, diagnostics);
        var parties = PartyPositions(db);

        // Every list is already sorted by local ID, and the categories are appended in a fixed
        // order: stock, batches, ledger, parties, then documents. Unchanged books therefore
        // produce the same hash on a retry.
        using var fingerprint = new CutoverAggregateHash.Builder();
        foreach (var row in stock) fingerprint.AppendStock(row);
        foreach (var row in batches) fingerprint.AppendBatch(row);
        foreach (var row in ledger) fingerprint.AppendLedger(row);
        foreach (var row in parties) fingerprint.AppendParty(row);
        // Documents are streamed into the hash page by page and not kept. Only the handed-over and
        // skipped counts come back, and the page number and identities are ignored because nothing
        // is written here.
        var documents = ForEachDocumentPage(db, _returnPolicy, _clock.UtcNow,
            DefaultPageRows, (rows, _, _) =>
            {
                foreach (var row in rows) fingerprint.AppendDocument(row);
            });

        // Runs only after both the ledger and party lists exist, since it compares one against the
        // other.
        CrossCheckPartyTotals(ledger, parties, diagnostics);

        // Each ledger row carries both sides with one of them zero. Ledgers of +500 and -500
        // therefore sum to debits 500 and credits 500, which balance once rounded as money.
        var debits = ledger.Sum(x => x.Debit!.Value);
        var credits = ledger.Sum(x => x.Credit!.Value);
        if (Rounding.Money(debits) != Rounding.Money(credits))
            diagnostics.Add(
                $"The opening journal does not balance: debits {Rounding.Money(debits)} " +
                $"vs credits {Rounding.Money(credits)}.");

        // When Enqueue supplies the snapshot id, the plan, the lock and every queued command share
        // it; a standalone preview gets a fresh one.
        return Result<CloudCutoverPlan>.Ok(new CloudCutoverPlan(
            SnapshotId: snapshotId ?? Guid.NewGuid(),
            AsOfUtc: _clock.UtcNow,
            ItemCount: stock.Count,
            BatchRows: batches.Count,
            LedgerRows: ledger.Count,
            PartyRows: parties.Count,
            OpenDocumentCount: documents.RowCount,
            TotalDebit: debits,
            TotalCredit: credits,
            documents.SkippedCount,
            ContentHash: fingerprint.Finish(),
            Diagnostics: diagnostics));
    }

    /// <summary>
    /// Writes the statement into this device's local outbox as an ordered,
    /// paged, idempotent command stream in ONE transaction. Nothing is queued
    /// unless the captured statement passes its own checks first.
    /// </summary>
    public Result<CloudCutoverPlan> Enqueue(Guid? snapshotId = null, int pageRows = DefaultPageRows)
    {
        // Checked again here because the cloud firm id is needed to take the lock before Capture
        // runs.
        var binding = _links.Current();
        if (binding is null)
            return Result<CloudCutoverPlan>.Fail("Link this firm to the cloud first.");

        // The whole conversion happens inside one window. Taken before anything is
        // captured, because the conversion is exactly what must not interleave with
        // replay, retry, or a checkpoint landing part way through it.
        var snapshot = snapshotId ?? Guid.NewGuid();
        // The lock records the current user's name as owner, falling back to "unknown" when nobody
        // is signed in.
        var locked = _window.Acquire(snapshot, binding.CloudFirmId,
            owner: _context.CurrentUser?.Username ?? "unknown");
        // No release on this exit: the lock was not acquired by this call.
        if (!locked.Success) return Result<CloudCutoverPlan>.Fail(locked.Error!);

        // Released deliberately on EVERY failed exit, not from a `finally` around the
        // whole method: on success the window has to outlive this call so the handoff
        // ticket can be signed against a lock that still excludes the outbox. The caller
        // releases it once that ticket exists. See CloudCutoverLock.
        var captured = Capture(snapshot);
        // Capture's own failure message is passed through unchanged.
        if (!captured.Success) { _window.Release(snapshot); return captured; }
        var plan = captured.Value!;
        // A statement that contradicts itself is never queued.
        if (!plan.IsConsistent)
        {
            _window.Release(snapshot);
            return Result<CloudCutoverPlan>.Fail(
                "The books did not pass their own checks, so nothing was queued: " +
                string.Join(" ", plan.Diagnostics));
        }

        // Only these three exception types are caught; for them the lock is released before the
        // failure is returned.
        Guid deviceId;
        try { deviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                       or PlatformNotSupportedException)
        {
            _window.Release(snapshot);
            return Result<CloudCutoverPlan>.Fail("This installation's device identity could not be read.");
        }

        // For example, 0 becomes 1 and 1000 becomes 500. The clamped value drives every page split
        // and the expected document page count below.
        pageRows = Math.Clamp(pageRows, 1, 500);

        // A context separate from the one Capture used, so the commands below are built from a
        // fresh read inside the transaction.
        using var db = _factory.CreateDbContext();
        // One transaction across the whole statement: a failure before this
        // commits leaves no half-enqueued conversion behind.
        using var tx = db.Database.BeginTransaction();
        // The conversion is the one privileged write the cutover window permits.
        // Everything enqueued below is exactly what would otherwise be blocked,
        // so the window cannot be allowed to stop the very command it opened.
        using (_writeGate.AllowCutoverWrites())
        {
            // The positions are read a second time without diagnostics. The Begin counts come from
            // this read, while the content hash, the document count and the totals come from the
            // plan.
            var stock = StockPositions(db, diagnostics: null);
            var batches = BatchPositions(db, stock, diagnostics: null);
            var ledger = LedgerPositions(db, diagnostics: null);
            var parties = PartyPositions(db);

            // The firm's configured GST scheme on the day the books open, carried on
            // the Begin payload. A firm whose scheme cannot be resolved for that day
            // is refused rather than converted under a guessed scheme.
            var company = _context.CurrentCompany;
            // With no current company, the scheme is sent as 0 without consulting the period
            // policy.
            int gstScheme;
            if (company is null)
            {
                gstScheme = 0;
            }
            else
            {
                // The scheme is resolved for the business clock's current day, not for the plan's
                // as-of time.
                var treatment = GstSchemePeriodPolicy.OnDate(company, _clock.Today, out var gstError);
                if (treatment is null)
                {
                    // The uncommitted transaction is rolled back when its using scope disposes it,
                    // so nothing queued so far survives.
                    _window.Release(snapshot);
                    return Result<CloudCutoverPlan>.Fail(gstError!);
                }
                gstScheme = (int)treatment.Value.GstScheme;
            }

            // AsOfUtc is wrapped with a zero offset, so the plan's time is taken to be UTC.
            var begin = new CutoverBeginPayload(
                SnapshotId: plan.SnapshotId,
                CloudFirmId: binding.CloudFirmId,
                DeviceId: deviceId,
                AsOfUtc: new DateTimeOffset(plan.AsOfUtc, TimeSpan.Zero),
                SourceDatabaseId: SourceDatabaseId(db),
                SnapshotVersion: 2,
                FinancialYearSyncId: _context.CurrentFinancialYear!.SyncId,
                GstScheme: gstScheme,
                ItemCount: stock.Count,
                BatchCount: batches.Count,
                LedgerCount: ledger.Count,
                PartyCount: parties.Count,
                OpenDocumentCount: plan.OpenDocumentCount,
                ContentHash: plan.ContentHash);
            // Begin and Complete both use page 0; the command type, which is part of the operation
            // id, keeps them apart.
            Enqueue(db, deviceId, "cutover.begin", plan.SnapshotId, 0, begin);

            // Each category is numbered from 1 on its own. An empty category produces no command
            // and reports 0 pages.
            var stockPages = EnqueuePages(db, deviceId, "cutover.stock.page",
                plan.SnapshotId, stock, pageRows);
            var batchPages = EnqueuePages(db, deviceId, "cutover.batch.page",
                plan.SnapshotId, batches, pageRows);
            var ledgerPages = EnqueuePages(db, deviceId, "cutover.ledger.page",
                plan.SnapshotId, ledger, pageRows);
            var partyPages = EnqueuePages(db, deviceId, "cutover.party.page",
                plan.SnapshotId, parties, pageRows);

            // Ceiling division. For 450 documents at 200 per page, (450 + 199) / 200 = 3, so page
            // 3 carries IsFinalPage. Zero documents give 0 expected pages.
            var expectedDocumentPages = plan.OpenDocumentCount == 0
                ? 0 : (plan.OpenDocumentCount + pageRows - 1) / pageRows;
            var documentPages = 0;
            Result? identityFailure = null;
            // The walk uses the plan's as-of time, so the return window matches the instant
            // recorded on the plan.
            ForEachDocumentPage(db, _returnPolicy, plan.AsOfUtc, pageRows,
                (rows, identities, pageNumber) =>
                {
                    // After the first identity failure, later pages are still read by the walk but
                    // are neither queued nor saved.
                    if (identityFailure is { Success: false }) return;
                    // Pages are numbered consecutively from 1, so the last number seen is also the
                    // page count reported on Complete.
                    documentPages = pageNumber;
                    var page = new CutoverPagePayload<CutoverDocumentRow>(
                        plan.SnapshotId, pageNumber,
                        IsFinalPage: pageNumber == expectedDocumentPages,
                        Checksum: RowsHash(rows),
                        Rows: rows);
                    // The page is queued before its invoices are stamped; both land in the same
                    // SaveChanges below.
                    Enqueue(db, deviceId, "cutover.document.page",
                        plan.SnapshotId, pageNumber, page);
                    // Stamps each invoice on this page with its cloud document id through tracked
                    // entities.
                    identityFailure = PersistDocumentIdentities(db, identities);
                    if (!identityFailure.Success) return;
                    // Persist and detach each page before materializing the
                    // next one. Otherwise a large book accumulates its full
                    // document graph behind one "paged" transaction.
                    db.SaveChanges();
                    // The entries are copied with ToList before their state is changed, since
                    // detaching alters the tracker being enumerated. Only invoice entities are
                    // detached.
                    foreach (var entry in db.ChangeTracker.Entries()
                                 .Where(x => x.Entity is SalesInvoice or PurchaseInvoice)
                                 .ToList())
                        entry.State = EntityState.Detached;
                });
            // The rollback discards the Begin command, every page queued so far and any identities
            // already saved in this transaction.
            if (identityFailure is { Success: false })
            {
                tx.Rollback();
                _window.Release(snapshot);
                return Result<CloudCutoverPlan>.Fail(identityFailure.Error!);
            }

            // The page counts come from this run, the totals from the plan, and the number series
            // from this device's active series for the current financial year.
            var complete = new CutoverCompletePayload(
                plan.SnapshotId,
                stockPages, batchPages, ledgerPages, partyPages, documentPages,
                new DecimalText(plan.TotalDebit),
                new DecimalText(plan.TotalCredit),
                NumberSeries(db, deviceId, _context.CurrentFinancialYear!.Id));
            Enqueue(db, deviceId, "cutover.complete", plan.SnapshotId, 0, complete);

            // The final save and the commit happen while the lock is still held, and the lock is
            // deliberately not released here.
            db.SaveChanges();
            tx.Commit();
            return Result<CloudCutoverPlan>.Ok(plan);
        }
    }

    /// <summary>
    /// Three decimal places with midpoint away from zero: 1.2345 becomes 1.235 and -1.2345 becomes
    /// -1.235.
    /// </summary>
    private static decimal Qty(decimal value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    private static List<CutoverStockRow> StockPositions(
        BillingDbContext db, List<string>? diagnostics)
    {
        // Every stock transaction is loaded into memory, then grouped by item on the client.
        var entries = db.StockTransactions.AsNoTracking()
            .Select(x => new { x.ItemId, x.TransactionType, x.QtyIn, x.QtyOut, x.ValueIn, x.ValueOut })
            .ToList();
        // Position is total quantity in minus total quantity out, and Value is value in minus
        // value out, per item.
        var byItem = entries
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => (
                Position: g.Sum(x => x.QtyIn) - g.Sum(x => x.QtyOut),
                Value: g.Sum(x => x.ValueIn) - g.Sum(x => x.ValueOut),
                // Whether the opening stock was already posted as a stock
                // transaction. If not, the item's own opening quantity and
                // value are added on top of its movements.
                OpeningApplied: g.Any(x => x.TransactionType == VoucherType.OpeningStock)));

        var items = db.Items.AsNoTracking()
            .Select(x => new { x.Id, x.SyncId, x.ItemName, x.IsService, x.CurrentStockQty,
                x.OpeningStockQty, x.OpeningStockValue })
            .ToList();

        var rows = new List<CutoverStockRow>();
        foreach (var item in items.OrderBy(x => x.Id))
        {
            if (item.IsService) continue;   // a service has no position to carry
            // An item with no movements gets the default tuple: position 0, value 0 and
            // OpeningApplied false. Its opening figures then supply its whole position.
            byItem.TryGetValue(item.Id, out var entry);
            // StockService.UnrecordedOpening combines the item's opening quantity with whether an
            // opening transaction exists, and the net movement is added on top.
            var quantity = StockService.UnrecordedOpening(item.OpeningStockQty, entry.OpeningApplied)
                           + entry.Position;
            // For example, an opening value of 1000 with no opening transaction, plus 500 in and
            // 200 out, gives 1300.
            var value = (entry.OpeningApplied ? 0m : item.OpeningStockValue) + entry.Value;
            // A mismatch with the cached quantity is only reported. The row below always carries
            // the quantity computed from movements.
            if (Qty(quantity) != Qty(item.CurrentStockQty))
                diagnostics?.Add(
                    $"'{item.ItemName}' has cached stock {Qty(item.CurrentStockQty)} but its " +
                    $"movements total {Qty(quantity)}.");
            // Quantity travels rounded to three places and value rounded as money.
            rows.Add(new CutoverStockRow(item.SyncId, new DecimalText(Qty(quantity)),
                new DecimalText(Rounding.Money(value))));
        }
        return rows;
    }

    private static List<CutoverBatchRow> BatchPositions(
        BillingDbContext db, List<CutoverStockRow> stock, List<string>? diagnostics)
    {
        // Keyed by item SyncId; ToDictionary throws if two stock rows share one.
        var stockByItem = stock.ToDictionary(x => x.ItemSyncId, x => x.Quantity.Value);

        // The inner join drops batches whose item is missing. The filter keeps only items that
        // track batches.
        var batches = db.ItemBatches.AsNoTracking()
            .Join(db.Items.AsNoTracking(), b => b.ItemId, i => i.Id,
                (batch, item) => new { batch, item })
            .Where(x => x.item.TrackBatches)
            .Select(x => new
            {
                x.batch.Id, x.batch.SyncId,
                ItemSyncId = x.item.SyncId, ItemName = x.item.ItemName,
                x.batch.Quantity, x.batch.ExpiryDate, x.batch.Mrp,
                ItemPurchaseRate = x.item.PurchaseRate
            })
            .ToList();

        foreach (var group in batches.GroupBy(x => x.ItemSyncId))
        {
            // Items absent from the stock list, such as services, are not checked.
            if (!stockByItem.TryGetValue(group.Key, out var position)) continue;
            var sum = group.Sum(x => x.Quantity);
            // For example, batches of 4 and 6 total 10; against a stock position of 9 this records
            // a diagnostic.
            if (Qty(sum) != Qty(position))
                diagnostics?.Add(
                    $"'{group.First().ItemName}' batch quantities total {Qty(sum)} " +
                    $"but its stock is {Qty(position)}.");
        }

        // Rows are sorted by batch ID for a stable hash. The expiry date is reduced to a date, and
        // the rate sent is the item's purchase rate, not a per-batch figure.
        return batches.OrderBy(x => x.Id)
            .Select(x => new CutoverBatchRow(x.SyncId, x.ItemSyncId, new DecimalText(Qty(x.Quantity)),
                x.ExpiryDate is null ? null : DateOnly.FromDateTime(x.ExpiryDate.Value),
                new DecimalText(x.Mrp), new DecimalText(x.ItemPurchaseRate)))
            .ToList();
    }

    private static List<CutoverLedgerRow> LedgerPositions(
        BillingDbContext db, List<string>? diagnostics)
    {
        // Each ledger's net movement is signed debit minus credit.
        var movements = db.LedgerTransactions.AsNoTracking()
            .Select(x => new { x.LedgerId, x.DebitAmount, x.CreditAmount })
            .ToList()
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key,
                g => g.Sum(x => x.DebitAmount) - g.Sum(x => x.CreditAmount));

        // The inner join drops ledgers whose group is missing.
        var ledgers = db.Ledgers.AsNoTracking()
            .Join(db.LedgerGroups.AsNoTracking(), l => l.LedgerGroupId, g => g.Id,
                (ledger, grp) => new
                {
                    ledger.Id, ledger.Name, ledger.IsSystem, ledger.IsPartyLedger,
                    ledger.OpeningBalance, ledger.OpeningBalanceType, GroupName = grp.Name
                })
            .ToList();

        // If several parties point at one ledger, the first one loaded wins.
        var partyByLedger = db.Parties.AsNoTracking()
            .Select(x => new { x.LedgerId, x.SyncId })
            .ToList()
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key, g => g.First().SyncId);

        var rows = new List<CutoverLedgerRow>();
        foreach (var l in ledgers.OrderBy(x => x.Id))
        {
            movements.TryGetValue(l.Id, out var moved);
            // For example, a credit opening of 300 with movements of debit 500 and credit 100
            // gives -300 + 400 = 100, which is sent as a debit of 100.
            var signed = (l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance) + moved;
            var balance = Rounding.Money(signed);
            // Balances that round to zero are not carried.
            if (balance == 0m) continue;

            Guid? partySyncId = null;
            if (l.IsPartyLedger && partyByLedger.TryGetValue(l.Id, out var firm))
                partySyncId = firm;
            // A party ledger without a party is left out of the rows and reported.
            if (l.IsPartyLedger && partySyncId is null)
            {
                diagnostics?.Add($"Ledger '{l.Name}' is marked as a party ledger but no party owns it.");
                continue;
            }

            // The positive side of a signed balance is its natural side.
            rows.Add(new CutoverLedgerRow(
                PartySyncId: partySyncId,
                SystemLedgerName: partySyncId is null && l.IsSystem ? l.Name : null,
                UserLedgerName: partySyncId is null && !l.IsSystem ? l.Name : null,
                UserLedgerGroupName: partySyncId is null && !l.IsSystem ? l.GroupName : null,
                Debit: new DecimalText(balance > 0 ? balance : 0m),
                Credit: new DecimalText(balance < 0 ? -balance : 0m)));
        }
        return rows;
    }

    private static List<CutoverPartyRow> PartyPositions(BillingDbContext db)
    {
        // Receivable is money owed BY the party, Payable money owed TO them.
        var sales = OutstandingByParty(db, VoucherType.SalesInvoice);
        var purchases = OutstandingByParty(db, VoucherType.Purchase);

        // Parties are sorted by local ID for a stable hash. A party with both sides at zero is
        // dropped.
        return db.Parties.AsNoTracking()
            .Select(x => new { x.Id, x.SyncId })
            .ToList()
            .OrderBy(x => x.Id)
            .Select(x => new CutoverPartyRow(
                x.SyncId,
                new DecimalText(sales.TryGetValue(x.Id, out var r) ? r : 0m),
                new DecimalText(purchases.TryGetValue(x.Id, out var p) ? p : 0m)))
            .Where(x => x.Receivable.Value != 0m || x.Payable.Value != 0m)
            .ToList();
    }

    private static void CrossCheckPartyTotals(
        List<CutoverLedgerRow> ledger, List<CutoverPartyRow> parties, List<string>? diagnostics)
    {
        // Each party's ledger net is signed debit minus credit, matching the sign of receivable
        // minus payable.
        var ledgerByParty = ledger
            .Where(x => x.PartySyncId.HasValue)
            .GroupBy(x => x.PartySyncId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit!.Value) - g.Sum(x => x.Credit!.Value));

        foreach (var party in parties)
        {
            ledgerByParty.TryGetValue(party.PartySyncId, out var recorded);
            // For example, a receivable of 1000 and a payable of 400 give 600, which must equal a
            // ledger debit of 600. Only parties with open bills are checked.
            var bills = Rounding.Money(party.Receivable.Value - party.Payable.Value);
            if (Rounding.Money(recorded) != bills)
                diagnostics?.Add(
                    $"A party's ledger balance ({Rounding.Money(recorded)}) does not match its open " +
                    $"bills ({bills}).");
        }
    }

    /// <summary>
    /// Walks the open sales/purchase bills one bounded page at a time,
    /// ordered by ID so the cursor is stable, and hands the qualifying rows
    /// to the caller in numbered batches of <paramref name="pageRows"/>.
    /// Returns how many rows were handed over and how many were skipped.
    /// </summary>
    private (int RowCount, int SkippedCount) ForEachDocumentPage(
        BillingDbContext db, ReturnPolicy policy, DateTime asOf, int pageRows,
        Action<List<CutoverDocumentRow>, IReadOnlyList<LocalDocumentIdentity>, int> onPage)
    {
        // The handed-over count and the page number run across both voucher types.
        var rows = 0;
        var skipped = 0;
        var pageNumber = 0;
        var captured = new List<CapturedDocument>();

        // Sales come first, then purchases. Leftover sales rows stay in the buffer, so one page
        // may mix the last sales bills with the first purchase bills.
        foreach (var type in new[] { VoucherType.SalesInvoice, VoucherType.Purchase })
        {
            // Restarts at 0 for each type because sales and purchase IDs are separate sequences.
            var fromId = 0;
            bool more;
            do
            {
                var page = DocumentPage(db, type, fromId, pageRows, policy, asOf);
                skipped += page.Skipped;
                fromId = page.LastId;
                captured.AddRange(page.Rows);
                // Once a batch is full, hand it over now rather than holding
                // every eligible document in memory.
                while (captured.Count >= pageRows)
                {
                    var batch = captured.Take(pageRows).ToList();
                    captured.RemoveRange(0, pageRows);
                    rows += batch.Count;
                    onPage(batch.Select(x => x.Row).ToList(),
                        batch.Select(x => x.Identity).ToList(), ++pageNumber);
                }
                // The loop ends for this type once DocumentPage finds no probe row beyond the
                // window.
                more = page.More;
            } while (more);
        }
        // A final partial page contains the residue, or the whole category
        // when it is smaller than a batch.
        if (captured.Count > 0)
        {
            rows += captured.Count;
            onPage(captured.Select(x => x.Row).ToList(),
                captured.Select(x => x.Identity).ToList(), ++pageNumber);
        }

        return (rows, skipped);
    }

    /// <summary>
    /// One bounded window over a single ledger. Returns:
    /// the rows that qualified, the highest ID passed (skipped rows
    /// count — otherwise a run of rejected documents would re-read the
    /// same window forever), and whether the ledger is exhausted.
    /// </summary>
    private (List<CapturedDocument> Rows, int LastId, bool More, int Skipped) DocumentPage(
        BillingDbContext db, VoucherType type, int fromId, int take,
        ReturnPolicy policy, DateTime asOf)
    {
        // Settlements for the whole voucher type are reloaded on every call.
        var earliestReturn = policy.EarliestReturnableDate(asOf);
        var settled = SettledAmounts(db, type);

        var skipped = 0;
        var rows = new List<CapturedDocument>();
        var lastId = fromId;
        var more = false;

        // Only active documents travel; opening documents are left out.
        List<DocumentHead> heads;
        // Purchase heads carry no payment account JSON.
        if (type == VoucherType.Purchase)
        {
            heads = db.PurchaseInvoices.AsNoTracking()
                .Where(x => x.Status == InvoiceStatus.Active && x.Id > fromId && !x.IsOpeningDocument)
                .OrderBy(x => x.Id)
                .Take(take + 1)
                .Select(x => new DocumentHead(x.Id, x.InvoiceNumber, x.InvoiceDate, x.PartyId,
                    x.GrandTotal, x.PaidNowAmount, x.GstSchemeSnapshot, x.FirmGstinSnapshot, null))
                .ToList();
        }
        else
        {
            heads = db.SalesInvoices.AsNoTracking()
                .Where(x => x.Status == InvoiceStatus.Active && x.Id > fromId && !x.IsOpeningDocument)
                .OrderBy(x => x.Id)
                .Take(take + 1)
                .Select(x => new DocumentHead(x.Id, x.InvoiceNumber, x.InvoiceDate, x.PartyId,
                    x.GrandTotal, x.PaidNowAmount, x.GstSchemeSnapshot, x.FirmGstinSnapshot,
                    x.PaymentAccountJson))
                .ToList();
        }

        // The query asked for one row more than the page size; finding it proves more rows exist
        // without a separate count.
        if (heads.Count > take)
        {
            // There is another batch behind this one. Resume from the last
            // row actually returned, not from this discarded probe row.
            more = true;
            heads = heads.Take(take).ToList();
        }
        foreach (var head in heads)
        {
            lastId = head.Id;
            settled.TryGetValue(head.Id, out var alreadyPaid);
            // For example, a grand total of 1000, 200 paid at billing and 300 settled later leave
            // a balance of 500.
            var balance = Rounding.Money(head.GrandTotal - head.PaidNowAmount - alreadyPaid);

            // Only the date part is compared, so a bill on the earliest returnable day counts as
            // open.
            var windowOpen = head.Date.Date >= earliestReturn;
            // An open or a recent document keeps crossing; a settled, old one does not.
            if (balance == 0m && !windowOpen) { skipped++; continue; }

            // One party lookup per document; the lookup does not increment the skipped count.
            var partySyncId = db.Parties.AsNoTracking()
                .Where(x => x.Id == head.PartyId)
                .Select(x => x.SyncId)
                .FirstOrDefault();
            // A document whose party has no cloud identity is left out.
            if (partySyncId == Guid.Empty)
                continue;

            var number = head.Number;
            // Derived from type, number and this exact local row, so a retried
            // cutover produces the same identity.
            var identity = DocumentIdentity(type, number, head.Id);
            rows.Add(new CapturedDocument(new CutoverDocumentRow(
                identity, (int)type, number, DateOnly.FromDateTime(head.Date),
                partySyncId, new DecimalText(head.GrandTotal),
                new DecimalText(Rounding.Money(head.PaidNowAmount + alreadyPaid)),
                new DecimalText(balance), windowOpen,
                Lines: DocumentLines(db, type, head.Id),
                // Carried so a compliance snapshot is reproduced rather than fixed at zero.
                GstSchemeSnapshot: (int)head.GstScheme,
                FirmGstinSnapshot: head.Gstin,
                PaymentAccountJson: head.PaymentAccountJson), new LocalDocumentIdentity(type, head.Id, identity)));
        }
        return (rows, lastId, more, skipped);
    }

    private static Result PersistDocumentIdentities(
        BillingDbContext db, IReadOnlyList<LocalDocumentIdentity> identities)
    {
        // Each page's identities are split by voucher type and keyed by local ID, so each table is
        // queried once.
        var sales = identities
            .Where(x => x.Type == VoucherType.SalesInvoice)
            .ToDictionary(x => x.LocalId, x => x.SyncId);
        var purchases = identities
            .Where(x => x.Type == VoucherType.Purchase)
            .ToDictionary(x => x.LocalId, x => x.SyncId);
        if (sales.Count > 0)
        {
            var ids = sales.Keys.ToList();
            // A tracked query, so the ids set below are written by the caller's SaveChanges.
            var invoices = db.SalesInvoices.Where(x => ids.Contains(x.Id)).ToList();
            // A count below the number requested means a selected row no longer matches the query;
            // the page fails rather than stamping only part of it.
            if (invoices.Count != sales.Count)
                return Result.Fail("A sales invoice selected for cutover disappeared before it could be identified.");
            foreach (var invoice in invoices)
            {
                var id = sales[invoice.Id];
                // Re-stamping with the same id is allowed, so a retried cutover with unchanged
                // inputs passes this check.
                if (invoice.CloudDocumentSyncId is { } existing && existing != id)
                    return Result.Fail(
                        $"Sales invoice {invoice.InvoiceNumber} already has a different cloud identity.");
                invoice.CloudDocumentSyncId = id;
            }
        }
        if (purchases.Count > 0)
        {
            var ids = purchases.Keys.ToList();
            var invoices = db.PurchaseInvoices.Where(x => ids.Contains(x.Id)).ToList();
            if (invoices.Count != purchases.Count)
                return Result.Fail("A purchase invoice selected for cutover disappeared before it could be identified.");
            foreach (var invoice in invoices)
            {
                var id = purchases[invoice.Id];
                if (invoice.CloudDocumentSyncId is { } existing && existing != id)
                    return Result.Fail(
                        $"Purchase invoice {invoice.InvoiceNumber} already has a different cloud identity.");
                invoice.CloudDocumentSyncId = id;
            }
        }
        return Result.Ok();
    }

    private static List<CutoverDocumentLine> DocumentLines(
        BillingDbContext db, VoucherType type, int documentId)
    {
        if (type == VoucherType.SalesInvoice)
        {
            // The inner join drops lines whose item is missing. A batch that is not found gives a
            // null batch id, and each batched line runs its own lookup.
            return db.SalesInvoiceItems.AsNoTracking()
                .Join(db.Items.AsNoTracking(), line => line.ItemId, item => item.Id,
                    (line, item) => new { line, item })
                .Where(x => x.line.SalesInvoiceId == documentId)
                .OrderBy(x => x.line.Id)
                .Select(x => new { x.line, ItemSyncId = x.item.SyncId })
                .ToList()
                .Select(x => new CutoverDocumentLine(x.ItemSyncId,
                    x.line.BatchId is null ? null :
                        db.ItemBatches.AsNoTracking().Where(b => b.Id == x.line.BatchId)
                            .Select(b => (Guid?)b.SyncId).FirstOrDefault(),
                    new DecimalText(x.line.Quantity), new DecimalText(x.line.Rate),
                    new DecimalText(x.line.Taxable), new DecimalText(x.line.CgstRate),
                    new DecimalText(x.line.SgstRate), new DecimalText(x.line.IgstRate),
                    new DecimalText(x.line.CessRate), new DecimalText(x.line.LineTotal)))
                .ToList();
        }
        // Purchase lines follow the same shape and ordering as sales lines.
        return db.PurchaseInvoiceItems.AsNoTracking()
            .Join(db.Items.AsNoTracking(), line => line.ItemId, item => item.Id,
                (line, item) => new { line, item })
            .Where(x => x.line.PurchaseInvoiceId == documentId)
            .OrderBy(x => x.line.Id)
            .Select(x => new { x.line, ItemSyncId = x.item.SyncId })
            .ToList()
            .Select(x => new CutoverDocumentLine(x.ItemSyncId,
                x.line.BatchId is null ? null :
                    db.ItemBatches.AsNoTracking().Where(b => b.Id == x.line.BatchId)
                        .Select(b => (Guid?)b.SyncId).FirstOrDefault(),
                new DecimalText(x.line.Quantity), new DecimalText(x.line.Rate),
                new DecimalText(x.line.Taxable), new DecimalText(x.line.CgstRate),
                new DecimalText(x.line.SgstRate), new DecimalText(x.line.IgstRate),
                new DecimalText(x.line.CessRate), new DecimalText(x.line.LineTotal)))
            .ToList();
    }

    /// <summary>
    /// Sums every settlement for each invoice of the given type.
    /// </summary>
    private static Dictionary<int, decimal> SettledAmounts(BillingDbContext db, VoucherType type)
        => db.InvoiceSettlements.AsNoTracking()
            .Where(x => x.InvoiceType == type)
            .Select(x => new { x.InvoiceId, x.Amount })
            .ToList()
            .GroupBy(x => x.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

    /// <summary>
    /// The key joins the numeric voucher type, the invoice number and the local ID with bars. The
    /// same three values therefore always produce the same key.
    /// </summary>
    public static Guid DocumentIdentity(VoucherType type, string number, int localId) =>
        CloudMasterBootstrapService.OperationIdFor(
            "cutover.document", Guid.Empty, $"{(int)type}|{number}|{localId}");

    /// <summary>
    /// Unlike DocumentPage, this covers every active bill, opening documents included.
    /// </summary>
    private static Dictionary<int, decimal> OutstandingByParty(BillingDbContext db, VoucherType type)
    {
        var settled = db.InvoiceSettlements.AsNoTracking()
            .Where(x => x.InvoiceType == type)
            .Select(x => new { x.InvoiceId, x.Amount })
            .ToList()
            .GroupBy(x => x.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        var documents = type == VoucherType.Purchase
            ? db.PurchaseInvoices.AsNoTracking()
                .Where(x => x.Status == InvoiceStatus.Active)
                .Select(x => new { x.Id, x.PartyId, x.GrandTotal, x.PaidNowAmount })
                .ToList()
                .Select(x => (x.Id, x.PartyId, x.GrandTotal, x.PaidNowAmount))
                .ToList()
            : db.SalesInvoices.AsNoTracking()
                .Where(x => x.Status == InvoiceStatus.Active)
                .Select(x => new { x.Id, x.PartyId, x.GrandTotal, x.PaidNowAmount })
                .ToList()
                .Select(x => (x.Id, x.PartyId, x.GrandTotal, x.PaidNowAmount))
                .ToList();

        var outstanding = new Dictionary<int, decimal>();
        // Bills that round to zero are ignored. Any non-zero balance, including a negative one, is
        // added to that party's total.
        foreach (var (id, partyId, grandTotal, paidNow) in documents)
        {
            settled.TryGetValue(id, out var alreadyPaid);
            var balance = Rounding.Money(grandTotal - paidNow - alreadyPaid);
            if (balance == 0m) continue;
            outstanding[partyId] = outstanding.TryGetValue(partyId, out var current)
                ? current + balance : balance;
        }
        return outstanding;
    }

    private static List<CutoverNumberSeriesRow> NumberSeries(
        BillingDbContext db, Guid deviceId, int financialYearId)
    {
        // Only this device's active series for the given financial year are sent, each carrying
        // its next number.
        return db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.CloudDeviceRegistration.DeviceId == deviceId
                        && x.FinancialYearId == financialYearId && x.IsActive)
            .Select(x => new { x.AssignmentId, x.SeriesType, x.SeriesKey, x.Prefix,
                x.Suffix, x.PadWidth, x.NextNumber })
            .ToList()
            .Select(x => new CutoverNumberSeriesRow(x.AssignmentId, (int)x.SeriesType,
                x.SeriesKey, x.Prefix, x.Suffix, x.PadWidth, x.NextNumber))
            .ToList();
    }

    private int EnqueuePages<T>(BillingDbContext db, Guid deviceId, string commandType,
        Guid snapshotId, IReadOnlyList<T> rows, int pageRows)
    {
        var pages = 0;
        // For 450 rows at 200 per page, pages 1, 2 and 3 hold 200, 200 and 50 rows. Only the third
        // is final, since 400 + 200 >= 450. An empty list queues nothing.
        for (var offset = 0; offset < rows.Count; offset += pageRows)
        {
            var chunk = rows.Skip(offset).Take(pageRows).ToList();
            pages++;
            var final = offset + pageRows >= rows.Count;
            var payload = new CutoverPagePayload<T>(snapshotId, pages, final, RowsHash(chunk), chunk);
            Enqueue(db, deviceId, commandType, snapshotId, pages, payload);
        }
        return pages;
    }

    private void Enqueue(
        BillingDbContext db, Guid deviceId, string commandType, Guid snapshotId,
        int pageNumber, object payload)
    {
        // Serializing by runtime type keeps every field of the generic page payloads.
        var json = JsonSerializer.Serialize(payload, payload.GetType(), Json);
        // The operation id is derived from the command type, snapshot, page number and exact JSON,
        // so re-queuing identical content yields the same id.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            commandType, snapshotId, $"page:{pageNumber}|{json}");
        // AggregateId is the snapshot id as 32 hex digits without hyphens, then a colon and the
        // page number.
        _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId, deviceId, commandType, AggregateType: "CloudCutover",
            AggregateId: $"{snapshotId:N}:{pageNumber}", PayloadJson: json));
    }

    private static string SourceDatabaseId(BillingDbContext db)
    {
        var connection = db.Database.GetConnectionString() ?? string.Empty;
        // Falls back to "unknown" when the registry resolves no database from the connection
        // string.
        return CompanyRegistry.DatabaseOf(connection) ?? "unknown";
    }

    /// <summary>
    /// SHA-256 over the JSON of the rows, written as 64 uppercase hex characters.
    /// </summary>
    public static string RowsHash<T>(IReadOnlyList<T> rows) =>
        Hash(JsonSerializer.Serialize(rows, Json));

    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The fields of a bill head that a document row and its balance need.
    /// </summary>
    private sealed record DocumentHead(int Id, string Number, DateTime Date, int PartyId,
        decimal GrandTotal, decimal PaidNowAmount, GstScheme GstScheme, string? Gstin,
        string? PaymentAccountJson);

    /// <summary>
    /// Pairs a local invoice row with its derived cloud id so the id can be written back after the
    /// page is queued.
    /// </summary>
    private sealed record LocalDocumentIdentity(VoucherType Type, int LocalId, Guid SyncId);
    /// <summary>
    /// Keeps each row with its identity while rows wait in the page buffer.
    /// </summary>
    private sealed record CapturedDocument(CutoverDocumentRow Row, LocalDocumentIdentity Identity);
}
