/*
 * Replicates a firm's cloud change feed onto this machine. Each pass first retries stored deferred
 * changes, then reads the persisted pull position, asks the transport for 200 changes after it,
 * validates the page and applies its changes one by one. Every change commits in its own database
 * transaction together with its receipt or deferred row and the cursor advance, so a failure stops
 * the pass at that sequence while earlier changes stay committed. DecideAsync sorts each change
 * into one of four cases: already present, a conflict, this machine's own command coming back, or
 * new work for the command applier. Failures go to a per-sequence failure table with staff-facing
 * text, and are marked resolved once their sequence applies or a later pass reaches the feed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Pulls the firm's cloud change feed and REPLICATES it onto this PC, so a
/// second PC configured against the same firm holds the SAME data as the
/// firm's other machines.
///
/// <para>Each change is applied in sequence order, in one local transaction
/// together with its applied-event receipt and the advance of this PC's pull
/// cursor, so business data and position commit together. The command payload
/// is handed on as received (<c>System.Text.Json.JsonElement</c> raw text).</para>
///
/// <para>A change this build does not understand is stored verbatim as a
/// deferred fact and replayed at the start of a later pass once it can be
/// applied. Any other failure is recorded against its sequence and the cursor
/// does not advance.</para>
/// </summary>
public sealed class CloudInboundSyncService
{
    /// <summary>
    /// Each database step opens its own context from this factory, so each change, replay and audit
    /// write is its own unit of work.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ICloudChangePullTransport _transport;
    private readonly CloudInboundCommandApplier _applier;
    private readonly IInboundReplicationScope _scope;
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Admits one pass at a time on this instance, so two passes never apply overlapping pages from
    /// the same cursor read; ApplyOne's in-transaction cursor check covers any other writer.
    /// </summary>
    private readonly SemaphoreSlim _pass = new(1, 1);

    /// <summary>
    /// The cancellation command types this service understands and their voucher
    /// domain; consulted only to classify an incoming cancellation against a
    /// locally recorded intent, never to author one.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, VoucherType> Cancellations =
        new Dictionary<string, VoucherType>(StringComparer.Ordinal)
        {
            ["sales-invoice.cancel.v1"] = VoucherType.SalesInvoice,
            ["purchase-invoice.cancel.v1"] = VoucherType.Purchase,
            ["sales-return.cancel.v1"] = VoucherType.CreditNote,
            ["purchase-return.cancel.v1"] = VoucherType.DebitNote,
            ["receipt-voucher.cancel.v1"] = VoucherType.Receipt,
            ["payment-voucher.cancel.v1"] = VoucherType.Payment,
            ["journal-voucher.cancel.v1"] = VoucherType.Journal,
            ["expense.cancel.v1"] = VoucherType.Expense,
            ["expense.payment-cancel.v1"] = VoucherType.ExpensePayment,
        };

    public CloudInboundSyncService(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        IDeviceIdentityProvider identity,
        ICloudChangePullTransport transport,
        CloudInboundCommandApplier applier,
        IInboundReplicationScope scope,
        IBusinessClock clock)
    {
        _factory = factory;
        _links = links;
        _identity = identity;
        _transport = transport;
        _applier = applier;
        _scope = scope;
        _clock = clock;
    }

    /// <summary>Runs one pull pass for the linked firm: replay deferred rows,
    /// then fetch and apply one page from this PC's single persisted
    /// replication position.</summary>
    public async Task<CloudInboundSyncReport> PullOnceAsync(CancellationToken cancellationToken = default)
    {
        // Awaited before the try, so a cancellation while waiting throws without reaching the
        // finally, which would otherwise release a slot this pass never held.
        await _pass.WaitAsync(cancellationToken);
        try
        {
            // With no firm link there is nothing to pull: the report carries zero counts and the
            // Unconfigured failure, and no failure row is written because no firm or device is
            // known.
            var binding = _links.Current();
            if (binding is null)
            {
                return new CloudInboundSyncReport(0, 0, 0, 0, false, CloudApiFailure.Unconfigured,
                    "transport.unconfigured", 0, 0);
            }

            // The feed is per (cloud firm, device).
            Guid deviceId;
            // Only IO, invalid-operation and platform errors become the device-unavailable report;
            // any other exception from the identity provider leaves the method, with the slot
            // still released by the finally.
            try { deviceId = _identity.GetOrCreate().DeviceId; }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or System.PlatformNotSupportedException)
            {
                return new CloudInboundSyncReport(0, 0, 0, 0, false, CloudApiFailure.Unconfigured, "pull.device-unavailable", 0, 0);
            }

            // Replay FIRST: a deferred row sits at a sequence this PC is
            // already past, so it would never be redelivered from the feed.
            var replayed = await ReplayDeferredAsync(binding.CloudFirmId, deviceId, cancellationToken);

            // Read without tracking and outside any transaction; it only chooses where to pull
            // from, while ApplyOne and StepOverReservedAsync re-read the cursor under their own
            // transactions before moving it.
            var after = await Cursor(binding.CloudFirmId, deviceId, cancellationToken);
            // A page that reports more waiting is left for the next pass rather than looped here.
            var pulled = await _transport.PullAsync(after, 200, cancellationToken);
            if (!pulled.Delivered || pulled.Page is null)
            {
                // A cloud that no longer holds this PC's cursor is genuine
                // divergence and is recorded.
                var cursorAhead = pulled.ErrorCode == "cursor_ahead"
                    || pulled.Failure is CloudApiFailure.NotFound or CloudApiFailure.Refused;
                if (cursorAhead)
                {
                    // Recorded at the cursor's own sequence with an empty operation id, which
                    // marks it page-level so RecordPullProgress resolves it once a later pass
                    // reaches the feed.
                    await RecordFailure(binding.CloudFirmId, deviceId, after, Guid.Empty,
                        pulled.ErrorCode ?? "pull.protocol", cancellationToken);
                }
                // Every undelivered page returns the unchanged cursor and zero counts; only the
                // cases above leave a failure row, so a plain transport failure is simply retried
                // by the next pass.
                return new CloudInboundSyncReport(0, 0, 0, after, false, pulled.Failure, pulled.ErrorCode, 0, 0);
            }

            // The whole page is judged against the position it was requested after, before
            // anything is written; on failure the first unread sequence, after + 1, carries the
            // page-level failure.
            var valid = CloudChangePageValidator.Validate(pulled.Page, after);
            if (!valid.Success)
            {
                // Cursor never advances and NOTHING is applied from a broken
                // page, so the next pass re-reads the same gap.
                await RecordFailure(binding.CloudFirmId, deviceId, after + 1, Guid.Empty, valid.Error, cancellationToken);
                // The report gives the page's event count with nothing applied, plus the protocol
                // failure and the validator's error code.
                return new CloudInboundSyncReport(pulled.Page.Events.Count, 0, 0, after, false,
                    CloudApiFailure.Protocol, valid.Error, 0, 0);
            }

            // Starts at the requested position and follows the stored cursor as reserved blocks
            // and changes commit, so an empty page still reports where the cursor stands.
            long cursor = after;
            // Example: with cursor 41 and a page reserving through 45, the stored cursor first
            // moves to 45, so ApplyOne then accepts only 46 as the page's first change.
            if (pulled.Page.ReservedThrough is { } reserved)
            {
                // A reserved sequence carries no fact, so the cursor steps
                // over it without a business row.
                if (!await StepOverReservedAsync(binding.CloudFirmId, deviceId, after, reserved, cancellationToken))
                {
                    // The stored cursor moved after this pass read it, so nothing from this page
                    // is applied and the next pass starts from the new position.
                    return new CloudInboundSyncReport(pulled.Page.Events.Count, 0, 0, after, false,
                        CloudApiFailure.Protocol, "pull.sequence-race", 0, 0);
                }
                cursor = reserved;
            }
            // Tallies for the report; deferred changes advance the cursor like applied ones but
            // are counted apart.
            int applied = 0, present = 0, deferred = 0;
            foreach (var item in pulled.Page.Events)
            {
                // Example: a page of 42 to 60 where 45 fails leaves 42 to 44 committed, reports
                // cursor 44 and records the failure at 45.
                var result = await ApplyOne(binding.CloudFirmId, deviceId, item, cancellationToken);
                if (!result.Success)
                {
                    // The failure is recorded against its sequence and the
                    // cursor does not advance.
                    await RecordFailure(binding.CloudFirmId, deviceId, item.Sequence, item.OperationId, result.Code, cancellationToken);
                    // Passes true because changes from the failed sequence on are still waiting;
                    // the call also resolves page-level failures now that the feed was reached.
                    await RecordPullProgress(binding.CloudFirmId, deviceId, true, cancellationToken);
                    // The failure code travels in the report while the transport failure stays
                    // None, since the feed itself was read.
                    return new CloudInboundSyncReport(pulled.Page.Events.Count, applied, present, cursor,
                        pulled.Page.HasMore, CloudApiFailure.None, result.Code, deferred, replayed);
                }
                cursor = item.Sequence;
                // Any successful outcome other than Applied or Deferred is tallied as already
                // present.
                if (result.Outcome is CloudInboundApplyOutcome.Applied) applied++;
                else if (result.Outcome is CloudInboundApplyOutcome.Deferred) deferred++;
                else present++;
            }

            // A clean page stores its own has-more flag, so the cursor row shows whether another
            // pass is due.
            await RecordPullProgress(binding.CloudFirmId, deviceId, pulled.Page.HasMore, cancellationToken);
            return new CloudInboundSyncReport(pulled.Page.Events.Count, applied, present, cursor,
                pulled.Page.HasMore, CloudApiFailure.None, null, deferred, replayed);
        }
        finally
        {
            // Runs on every return and exception path once the slot was acquired.
            _pass.Release();
        }
    }

    private async Task<long> Cursor(Guid firmId, Guid deviceId, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Yields 0 when no row exists for this firm and device, so a new device pulls from the
        // start; more than one row throws.
        return await db.CloudPullCursors.AsNoTracking()
            .Where(x => x.CloudFirmId == firmId && x.DeviceId == deviceId)
            .Select(x => x.LastAppliedSequence)
            .SingleOrDefaultAsync(cancellationToken);
    }

    private async Task<CloudInboundApplyResult> ApplyOne(Guid firmId, Guid deviceId, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // A fresh context per change keeps entities tracked for an earlier change out of this
        // change's SaveChanges.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Everything below, from the sequence check to the receipt and cursor row, commits or
        // rolls back together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // Loaded tracked so AdvanceCursorAsync updates the same row this check read.
            var cursor = await db.CloudPullCursors
                .SingleOrDefaultAsync(x => x.CloudFirmId == firmId && x.DeviceId == deviceId, cancellationToken);
            // Example: a stored cursor of 41 accepts only sequence 42; with no cursor row, the
            // only accepted sequence is 1.
            var expected = (cursor?.LastAppliedSequence ?? 0L) + 1;
            // The cursor was re-read inside this transaction (a concurrent pull
            // may have moved it), so a mismatch is a sequence race, never a skip.
            if (item.Sequence != expected)
            {
                return await Rollback(Conflict("pull.sequence-race"), transaction, cancellationToken);
            }

            // Types outside the replicated set never reach the applier; they are parked and the
            // feed moves on.
            if (!CloudReplicatedCommandTypes.All.Contains(item.CommandType))
            {
                // A command type this build does not apply yet is stored
                // verbatim (operation id + sequence + raw payload + payload
                // sha) and replayed once this PC understands it, so the feed
                // does not stop behind it.
                if (!await db.CloudInboundDeferredEvents.AnyAsync(x => x.OperationId == item.OperationId, cancellationToken))
                {
                    // Added only when no deferred row already holds this operation id, so a change
                    // pulled twice is parked once; the raw payload text lets replay rebuild it
                    // unchanged.
                    db.CloudInboundDeferredEvents.Add(new CloudInboundDeferredEvent
                    {
                        CloudFirmId = firmId,
                        Sequence = item.Sequence,
                        OperationId = item.OperationId,
                        OriginDeviceId = item.OriginDeviceId,
                        CommandType = item.CommandType,
                        AggregateType = item.AggregateType,
                        AggregateId = item.AggregateId,
                        PayloadSha256 = item.PayloadSha256,
                        PayloadJson = item.Payload.GetRawText(),
                        AppliedAtUtc = item.AppliedAtUtc.UtcDateTime,
                        CreatedAt = _clock.UtcNow,
                    });
                }
                // The cursor moves past a parked change just as for an applied one;
                // ReplayDeferredAsync is what later applies it.
                cursor = await AdvanceCursorAsync(db, cursor, firmId, deviceId, item.Sequence, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                // No applied receipt is written for a parked change; replay adds it when the
                // change finally applies.
                return new CloudInboundApplyResult(CloudInboundApplyOutcome.Deferred, "deferred-for-update");
            }

            CloudInboundApplyResult outcome;
            // The scope stays open across the decision, the applier's writes and the save, and is
            // disposed before the commit.
            using (_scope.Begin())
            {
                bool alreadyReceived;
                (outcome, alreadyReceived) = await DecideAsync(db, firmId, item, cancellationToken);
                // A FIRST application records the receipt in the SAME
                // transaction as the business row, so a crash can never leave
                // applied-but-unrecorded or recorded-but-unapplied.
                if (!outcome.Success)
                {
                    // Rolling back discards anything the applier wrote, so neither business rows
                    // nor the cursor move for a failed decision.
                    return await Rollback(outcome, transaction, cancellationToken);
                }
                // A change that already has a receipt gets no second one, keeping the
                // one-receipt-per-operation lookup in DecideAsync valid.
                if (!alreadyReceived)
                {
                    db.CloudInboundAppliedEvents.Add(new CloudInboundAppliedEvent
                    {
                        CloudFirmId = firmId,
                        Sequence = item.Sequence,
                        OperationId = item.OperationId,
                        OriginDeviceId = item.OriginDeviceId,
                        CommandType = item.CommandType,
                        PayloadSha256 = item.PayloadSha256,
                        AppliedAtUtc = item.AppliedAtUtc.UtcDateTime,
                        CreatedAt = _clock.UtcNow,
                    });
                }
                // Runs for already-present changes too, so a redelivered change still moves the
                // cursor past it.
                cursor = await AdvanceCursorAsync(db, cursor, firmId, deviceId, item.Sequence, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            // The decision's outcome tells the caller whether to count the change as applied or
            // present.
            return outcome;
        }
        catch (Exception exception) when (exception is DbUpdateException or InvalidOperationException)
        {
            // Store and query errors, including a SingleOrDefault that finds more than one row,
            // are reported as a missing dependency with the store-failed code.
            await transaction.RollbackAsync(cancellationToken);
            return new CloudInboundApplyResult(CloudInboundApplyOutcome.DependencyMissing, "inbound.store-failed");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure, such as a payload that will not deserialize, becomes a rejection;
            // cancellation is not caught, and disposing the uncommitted transaction rolls it back.
            await transaction.RollbackAsync(cancellationToken);
            return new CloudInboundApplyResult(CloudInboundApplyOutcome.Rejected, "inbound.apply-failed");
        }
    }

    /// <summary>Classifies an authenticated, hash-verified row before mutation.</summary>
    private async Task<(CloudInboundApplyResult Outcome, bool AlreadyReceived)> DecideAsync(
        BillingDbContext db, Guid firmId, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // Looked up by operation id alone, with the firm compared afterwards, so a receipt held
        // under another firm turns the change into a conflict.
        var received = await db.CloudInboundAppliedEvents.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == item.OperationId, cancellationToken);
        CloudInboundApplyResult outcome;
        // An operation already recorded applied is present when it matches the
        // recorded sequence, type and hash, and a conflict otherwise.
        if (received is not null)
        {
            // Example: a receipt at sequence 42 with the same type and hash makes a redelivered 42
            // present; the same operation at 43, or with another hash, is a conflict.
            outcome = received.CloudFirmId == firmId && received.Sequence == item.Sequence
                && received.CommandType == item.CommandType && received.PayloadSha256 == item.PayloadSha256
                ? Present() : Conflict("inbound.receipt-conflict");
        }
        else
        {
            // With no receipt, an outbox row holding this operation id means this machine authored
            // the change.
            var local = await db.CloudSyncOutboxMessages.AsNoTracking()
                .SingleOrDefaultAsync(x => x.OperationId == item.OperationId, cancellationToken);
            if (local is not null)
            {
                // This PC's own command coming back.
                if (local.CommandType is "itc-reversal.confirm.v1" or "itc-reversal.reject.v1" or "itc-reversal.correct.v1"
                    && local.CommandType == item.CommandType && local.PayloadSha256 == item.PayloadSha256)
                {
                    // Reconciliation commands still go through the applier,
                    // which settles the local outbox row.
                    outcome = await _applier.ApplyAsync(db, item, cancellationToken);
                }
                else if (local.CommandType == item.CommandType && local.PayloadSha256 == item.PayloadSha256
                    && await LocalFactExists(db, item, cancellationToken) == true)
                {
                    // Present only when LocalFactExists returns true; null, meaning the type
                    // cannot be judged, falls through to the later checks and ends as a conflict.
                    outcome = Present();
                }
                // A cancellation that crossed with THIS PC's own cancellation
                // of the same document: the document is cancelled, exactly as
                // this PC asked, so the local outbox row settles.
                else if (local.CommandType == item.CommandType
                    && SameCancellation(item.CommandType, local.PayloadJson, item.Payload)
                    && await LocalFactExists(db, item, cancellationToken) == true)
                {
                    // The settled outbox row and the audit line are only tracked here; the
                    // caller's SaveChanges writes them with the receipt and cursor.
                    await SettleOwnCancellationAsync(db, local.Id, item, cancellationToken);
                    outcome = Present();
                }
                else
                {
                    // Reached when the local row differs in type or hash from the cloud's, or its
                    // fact cannot be confirmed locally.
                    outcome = Conflict("inbound.outbox-conflict");
                }
            }
            else
            {
                // A change from another machine goes to the applier, which writes its business
                // rows into this same context and transaction.
                outcome = await _applier.ApplyAsync(db, item, cancellationToken);
                if (outcome.Outcome == CloudInboundApplyOutcome.Applied
                    && CloudLateLockedEntry.TryReadAcknowledgement(item.LateLockedCode, out var lateLockedDate))
                {
                    // Runs only for an applied change whose late-locked code reads as an
                    // acknowledgement, and writes through the same context so it commits with the
                    // change.
                    await CloudLateLockedEntry.RecordIfLockedAsync(
                        db, item.CommandType, item.Payload.GetRawText(), item.AggregateId, item.OperationId,
                        item.OriginDeviceId, item.AppliedAtUtc, _clock.Now, Environment.MachineName,
                        cancellationToken, lateLockedDate);
                }
            }
        }
        // The flag lets callers skip adding a second receipt for an operation already received.
        return (outcome, received is not null);
    }

    /// <summary>Steps the pull cursor over a reserved sequence block that
    /// carries no fact, only while the cursor still stands where this pass
    /// read it.</summary>
    private async Task<bool> StepOverReservedAsync(Guid firmId, Guid deviceId, long from, long reserved, CancellationToken cancellationToken)
    {
        // Its own transaction keeps the compare and the move against the same read of the cursor.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var currentCursor = await db.CloudPullCursors
            .SingleOrDefaultAsync(x => x.CloudFirmId == firmId && x.DeviceId == deviceId, cancellationToken);
        // Example: this pass read 41 and the page reserves through 45; if the stored cursor is now
        // 43, the step is refused and the uncommitted transaction rolls back on disposal.
        if ((currentCursor?.LastAppliedSequence ?? 0L) != from)
        {
            return false;
        }
        // Also resolves any open failure recorded at the reserved end sequence.
        await AdvanceCursorAsync(db, currentCursor, firmId, deviceId, reserved, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    /// <summary>Whether the local fact a command creates or changes already
    /// exists; null for command types it cannot judge.</summary>
    internal static async Task<bool?> LocalFactExists(
        BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // Each creation type is judged from its decoded payload; when decoding fails, control
        // falls through to the aggregate-id switch below.
        if (item.CommandType == "sales-invoice.create.v1")
        {
            var raw = item.Payload;
            if (CloudSalesInvoiceCommand.TryDeserialize(raw.GetRawText(), out var sale))
                return await db.SalesInvoices.AnyAsync(x => x.CloudDocumentSyncId == sale.InvoiceSyncId, cancellationToken);
        }

        if (item.CommandType == "opening-document.create.v1")
        {
            var raw = item.Payload;
            if (CloudOpeningPositionCommand.TryDeserializeDocument(raw.GetRawText(), out var document))
            {
                // Opening documents are looked up among sales invoices when their type is
                // SalesInvoice, and among purchase invoices for every other type.
                return document.DocumentType == (int)VoucherType.SalesInvoice
                    ? await db.SalesInvoices.AnyAsync(x => x.CloudDocumentSyncId == document.DocumentSyncId, cancellationToken)
                    : await db.PurchaseInvoices.AnyAsync(x => x.CloudDocumentSyncId == document.DocumentSyncId, cancellationToken);
            }
        }

        if (item.CommandType == "purchase-invoice.create.v1")
        {
            var raw = item.Payload;
            if (CloudPurchaseInvoiceCommand.TryDeserialize(raw.GetRawText(), out var purchase))
                return await db.PurchaseInvoices.AnyAsync(x => x.CloudDocumentSyncId == purchase.InvoiceSyncId, cancellationToken);
        }

        if (item.CommandType == "opening-stock.create.v1")
        {
            var raw = item.Payload;
            if (CloudOpeningPositionCommand.TryDeserializeStock(raw.GetRawText(), out var stock))
            {
                // Cast to nullable Guid to match the nullable sync-id column; any one existing
                // movement makes the whole command present, and an empty line list finds none.
                var movements = stock.Lines.Select(x => (Guid?)x.MovementSyncId).ToList();
                return await db.StockTransactions.AnyAsync(x => movements.Contains(x.CloudDocumentSyncId), cancellationToken);
            }
        }

        if (item.CommandType == "stock-count.create.v1")
        {
            var raw = item.Payload;
            if (CloudStockCountCommand.TryDeserialize(raw.GetRawText(), out var count))
            {
                var movements = count.Lines.Select(x => (Guid?)x.MovementSyncId).ToList();
                return await db.StockTransactions.AnyAsync(x => movements.Contains(x.CloudDocumentSyncId), cancellationToken);
            }
        }

        if (item.CommandType == "firm-profile.set.v1")
        {
            var raw = item.Payload;
            // Web defaults match camelCase names case-insensitively; malformed JSON throws
            // JsonException here, which ApplyOne's general catch turns into a rejection.
            var profile = JsonSerializer.Deserialize<FirmProfileV1>(raw.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Example: payload revision 7 is present when any company row holds revision 7 or
            // later, absent when all hold 6 or less; a JSON null payload gives false.
            return profile is not null
                && await db.Companies.AnyAsync(
                    companyRow => companyRow.ProfileRevision >= profile.Revision,
                    cancellationToken);
        }

        if (item.CommandType == "year-end.close.v1")
        {
            var raw = item.Payload;
            // The close counts as present when its closing journal, found by sync id, already
            // exists.
            var closed = JsonSerializer.Deserialize<YearEndClosedV1>(raw.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return closed is not null
                && await db.JournalVouchers.AnyAsync(journalRow => journalRow.CloudDocumentSyncId == closed.JournalSyncId, cancellationToken);
        }

        // An aggregate id that is not a Guid gives false, not null, for every remaining type,
        // including types the switch would call unjudgeable.
        if (!Guid.TryParse(item.AggregateId, out var syncId)) return false;
        // Maps each type to the table its aggregate lives in; cancel and replace types check the
        // document they act on, so they are present whenever it exists. Opening balances are
        // checked against this machine's own outbox for the same aggregate, and unlisted types
        // give null.
        return item.CommandType switch
        {
            "master.unit.delta.v1" => await db.Units.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.financial-year.delta.v1" => await db.FinancialYears.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.party.delta.v1" => await db.Parties.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.ledger.delta.v1" => await db.Ledgers.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.item-category.delta.v1" => await db.ItemCategories.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.item.delta.v1" => await db.Items.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "master.item-batch.delta.v1" => await db.ItemBatches.AnyAsync(x => x.SyncId == syncId, cancellationToken),
            "journal-voucher.create.v1" or "journal-voucher.cancel.v1" => await db.JournalVouchers.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "stock-adjustment.create.v1" => await db.StockTransactions.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            // The reconciliation commands carry no business fact a replayed
            // row must be checked against.
            "itc-reversal.reject.v1" or "itc-reversal.snapshot.v1" or "itc-reversal.confirm.v1" or "itc-reversal.correct.v1" => false,
            "opening-balance.set.v1" => await db.CloudSyncOutboxMessages.AnyAsync(
                x => x.CommandType == "opening-balance.set.v1" && x.AggregateId == item.AggregateId, cancellationToken),
            "receipt-voucher.create.v1" or "receipt-voucher.cancel.v1" => await db.ReceiptVouchers.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "payment-voucher.create.v1" or "payment-voucher.cancel.v1" => await db.PaymentVouchers.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "sales-invoice.replace.v1" or "sales-invoice.replace.v2" or "sales-invoice.cancel.v1" => await db.SalesInvoices.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "purchase-invoice.cancel.v1" or "purchase-invoice.replace.v1" => await db.PurchaseInvoices.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "sales-return.create.v1" or "sales-return.cancel.v1" => await db.CreditNotes.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "purchase-return.create.v1" or "purchase-return.cancel.v1" => await db.DebitNotes.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "expense.create.v1" or "expense.cancel.v1" => await db.ExpenseEntries.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "expense.payment-cancel.v1" or "expense.payment.v1" => await db.ExpensePayments.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "sales-order.snapshot.v1" => await db.SalesOrders.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "purchase-order.snapshot.v1" => await db.PurchaseOrders.AnyAsync(x => x.CloudDocumentSyncId == syncId, cancellationToken),
            "document-attachment.create.v1" => await db.DocumentAttachments.AnyAsync(x => x.CloudAttachmentId == syncId, cancellationToken),
            // Creation commands whose payload could not be read above.
            "stock-count.create.v1" or "purchase-invoice.create.v1" or "opening-document.create.v1"
                or "sales-invoice.create.v1" or "opening-stock.create.v1" => false,
            _ => null,
        };
    }

    /// <summary>Replays every stored deferred fact this build can now apply —
    /// rows whose sequence the feed has already moved past. Runs at the start
    /// of each pass; the first row that still fails is recorded and stops the
    /// replay.</summary>
    private async Task<int> ReplayDeferredAsync(Guid firmId, Guid deviceId, CancellationToken cancellationToken)
    {
        // Rows are listed in a short-lived context and each replayed in its own, so one failed
        // replay leaves no tracked entities behind for the next.
        List<CloudInboundDeferredEvent> rows;
        await using (var listDb = await _factory.CreateDbContextAsync(cancellationToken))
        {
            // All of this firm's parked rows are loaded in sequence order, then filtered in memory
            // to the types this build now replicates; the rest stay parked.
            rows = (await listDb.CloudInboundDeferredEvents.AsNoTracking()
                    .Where(x => x.CloudFirmId == firmId)
                    .OrderBy(x => x.Sequence)
                    .ToListAsync(cancellationToken))
                .Where(x => CloudReplicatedCommandTypes.All.Contains(x.CommandType))
                .ToList();
        }

        var replayed = 0;
        // Sequence order means an earlier parked change is always retried before a later one.
        foreach (var row in rows)
        {
            // SpecifyKind marks the stored time as UTC, so the offset is zero rather than the
            // local zone's; Clone detaches the payload element from its parsed document.
            var item = new SyncChangeEventResponse(
                row.Sequence,
                row.OperationId,
                row.OriginDeviceId,
                row.CommandType,
                row.AggregateType,
                row.AggregateId,
                new DateTimeOffset(DateTime.SpecifyKind(row.AppliedAtUtc, DateTimeKind.Utc)),
                row.PayloadSha256,
                JsonDocument.Parse(row.PayloadJson).RootElement.Clone(),
                null);

            // No sequence check here: the cursor already passed these rows when they were parked,
            // and replay never moves it.
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            CloudInboundApplyResult result;
            try
            {
                using (_scope.Begin())
                {
                    bool alreadyReceived;
                    (result, alreadyReceived) = await DecideAsync(db, firmId, item, cancellationToken);
                    if (result.Success)
                    {
                        // The deferred row becomes an applied receipt in the
                        // same transaction the apply completes in.
                        if (!alreadyReceived)
                        {
                            // The receipt takes the parked time directly, matching what was
                            // stored.
                            db.CloudInboundAppliedEvents.Add(new CloudInboundAppliedEvent
                            {
                                CloudFirmId = firmId,
                                Sequence = item.Sequence,
                                OperationId = item.OperationId,
                                OriginDeviceId = item.OriginDeviceId,
                                CommandType = item.CommandType,
                                PayloadSha256 = item.PayloadSha256,
                                AppliedAtUtc = row.AppliedAtUtc,
                                CreatedAt = _clock.UtcNow,
                            });
                        }
                        // Re-fetched by id in this tracked context so the removal belongs to the
                        // transaction doing the apply; a row already gone makes SingleAsync throw,
                        // which is reported as store-failed.
                        db.CloudInboundDeferredEvents.Remove(
                            await db.CloudInboundDeferredEvents.SingleAsync(x => x.Id == row.Id, cancellationToken));
                        // Resolves the failure recorded at this sequence, because the cursor
                        // advance that normally does so happened when the row was parked.
                        await ResolveFailureAsync(db, firmId, deviceId, row.Sequence, cancellationToken);
                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
            }
            catch (Exception exception) when (exception is DbUpdateException or InvalidOperationException)
            {
                result = new CloudInboundApplyResult(CloudInboundApplyOutcome.DependencyMissing, "inbound.store-failed");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                result = new CloudInboundApplyResult(CloudInboundApplyOutcome.Rejected, "inbound.apply-failed");
            }

            // Rolling back discards whatever the applier wrote before the decision failed.
            if (!result.Success)
            {
                await transaction.RollbackAsync(cancellationToken);
                await RecordFailure(firmId, deviceId, row.Sequence, row.OperationId, result.Code, cancellationToken);
                // Stopping at the first failure keeps later parked rows from applying ahead of an
                // earlier one; the count covers only committed replays.
                break;
            }
            await transaction.CommitAsync(cancellationToken);
            replayed++;
        }
        return replayed;
    }

    /// <summary>A cancellation that crossed with this PC's own cancellation
    /// of the same document: the same business body once the originating
    /// device and the free-text reason are set aside. Cancellation commands
    /// only; a creation with a different body is still a conflict.</summary>
    internal static bool SameCancellation(string commandType, string localPayload, JsonElement incoming)
    {
        // Only the cancellation types in the map can match; every other type returns false before
        // any parsing.
        if (!Cancellations.ContainsKey(commandType)) return false;
        try
        {
            // Both sides must parse to JSON objects, so an array or scalar payload never matches.
            if (System.Text.Json.Nodes.JsonNode.Parse(localPayload) is not System.Text.Json.Nodes.JsonObject left
                || System.Text.Json.Nodes.JsonNode.Parse(incoming.GetRawText()) is not
                System.Text.Json.Nodes.JsonObject right)
            {
                return false;
            }
            foreach (var body in new[] { left, right })
            {
                // Names are copied with ToList before removal, because removing from a JsonObject
                // while enumerating it would throw.
                foreach (var name in body
                             .Select(x => x.Key)
                             .Where(x => x.Equals("deviceId", StringComparison.OrdinalIgnoreCase)
                                 || x.Equals("reason", StringComparison.OrdinalIgnoreCase))
                             .ToList())
                {
                    body.Remove(name);
                }
            }
            // Example: local {id: D, reason: "duplicate", deviceId: A} and incoming {id: D,
            // Reason: "typo", DeviceId: B} both reduce to {id: D} and match; any other differing
            // field makes them differ.
            return System.Text.Json.Nodes.JsonNode.DeepEquals(left, right);
        }
        catch (JsonException)
        {
            // Malformed JSON on either side counts as not the same cancellation.
            return false;
        }
    }

    /// <summary>Settles THIS PC's own cancel-crossing row: the document it
    /// asked to cancel is cancelled by the peer's identical command, so this
    /// machine's row is done — Completed, with an audit line recording what
    /// happened. Never downgrades a row that had already settled.</summary>
    private async Task SettleOwnCancellationAsync(BillingDbContext db, long outboxId, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // Throws if the outbox row vanished after DecideAsync read it, which ApplyOne reports as
        // store-failed.
        var own = await db.CloudSyncOutboxMessages.SingleAsync(x => x.Id == outboxId, cancellationToken);
        switch (own.Status)
        {
            // A row already completed or superseded keeps its status and times; the audit line
            // below is still added.
            case CloudSyncOutboxStatus.Acknowledged:
            case CloudSyncOutboxStatus.Superseded:
                break;
            default:
                // Clearing the next attempt time stops further retries of this row, and the error
                // code records why it completed.
                own.Status = CloudSyncOutboxStatus.Acknowledged;
                own.AcknowledgedAtUtc = _clock.UtcNow;
                own.NextAttemptAtUtc = null;
                own.LastErrorCode = "cancel.done-elsewhere";
                own.ModifiedAt = _clock.UtcNow;
                break;
        }
        // The peer's reason leads the audit line when it gave one; the
        // originating device's id, shortened, identifies the other PC.
        string? theirReason = null;
        // Only a string-valued reason property, matched case-insensitively, is taken; if several
        // match, the last wins.
        if (item.Payload.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in item.Payload.EnumerateObject())
            {
                if (p.Name.Equals("reason", StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.String)
                {
                    theirReason = p.Value.GetString();
                }
            }
        }
        // The N format is 32 hex digits without hyphens, so the first 8 give a short id such as
        // 3f2a9c01.
        var theirId = item.OriginDeviceId.ToString("N")[..8];
        var detail = "Also cancelled on another PC (" + theirId + "), same date; the cloud kept that cancellation.";
        if (!string.IsNullOrWhiteSpace(theirReason))
        {
            detail += " Its reason: " + theirReason.Trim();
        }
        // Added to the caller's context only, so it is saved with the receipt and cursor and
        // discarded if that transaction rolls back.
        db.AuditLogs.Add(new AuditLog
        {
            At = _clock.Now,
            Action = "Cancel",
            Entity = Cancellations[item.CommandType].ToString(),
            Reference = await DocumentNumberAsync(db, item, cancellationToken),
            Detail = detail,
            Machine = Environment.MachineName,
            CreatedAt = _clock.Now,
        });
    }

    /// <summary>Best-effort display number for the settled document.</summary>
    private static async Task<string?> DocumentNumberAsync(BillingDbContext db, SyncChangeEventResponse item, CancellationToken cancellationToken)
    {
        // Returns null, leaving the audit reference empty, when the aggregate id is not a Guid or
        // no matching document is stored.
        if (!Guid.TryParse(item.AggregateId, out var id)) return null;
        // Reached only for types in the Cancellations map, so the lookup cannot miss; voucher
        // types not listed give null.
        return Cancellations[item.CommandType] switch
        {
            VoucherType.SalesInvoice => await db.SalesInvoices.Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.Purchase => await db.PurchaseInvoices.Where(x => x.CloudDocumentSyncId == id).Select(x => x.InvoiceNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.CreditNote => await db.CreditNotes.Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.DebitNote => await db.DebitNotes.Where(x => x.CloudDocumentSyncId == id).Select(x => x.NoteNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.Receipt => await db.ReceiptVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.Payment => await db.PaymentVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.Journal => await db.JournalVouchers.Where(x => x.CloudDocumentSyncId == id).Select(x => x.VoucherNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.Expense => await db.ExpenseEntries.Where(x => x.CloudDocumentSyncId == id).Select(x => x.ExpenseNumber).FirstOrDefaultAsync(cancellationToken),
            VoucherType.ExpensePayment => await db.ExpensePayments.Where(x => x.CloudDocumentSyncId == id).Select(x => x.PaymentNumber).FirstOrDefaultAsync(cancellationToken),
            _ => null,
        };
    }

    /// <summary>Advances this PC's single cloud replication position (the
    /// "PullCursor") to <paramref name="sequence"/> and resolves any parked
    /// failure for that sequence. Runs INSIDE the same transaction as the
    /// applied change, so business data and position commit together.</summary>
    private async Task<CloudPullCursor> AdvanceCursorAsync(BillingDbContext db, CloudPullCursor? cursor, Guid firmId, Guid deviceId, long sequence, CancellationToken cancellationToken)
    {
        // With no row yet, the cursor is created here, so a device's first applied, deferred or
        // reserved change also creates its position.
        if (cursor is null)
        {
            cursor = new CloudPullCursor
            {
                CloudFirmId = firmId,
                DeviceId = deviceId,
                CreatedAt = _clock.UtcNow,
            };
            db.CloudPullCursors.Add(cursor);
        }
        // Tracked only; the caller's SaveChanges persists it with the change it accompanies.
        cursor.LastAppliedSequence = sequence;
        cursor.LastAdvancedAtUtc = _clock.UtcNow;
        cursor.ModifiedAt = _clock.UtcNow;

        // A change that applies at a failed sequence clears that failure in the same save.
        await ResolveFailureAsync(db, firmId, deviceId, sequence, cancellationToken);
        return cursor;
    }

    /// <summary>Marks the unresolved failure recorded for the advanced
    /// sequence as resolved ("only after the sequence applies").</summary>
    private async Task ResolveFailureAsync(BillingDbContext db, Guid firmId, Guid deviceId, long sequence, CancellationToken cancellationToken)
    {
        // Only the first open failure is resolved; RecordFailure keeps at most one open row per
        // firm, device and sequence by updating an existing one.
        var failure = await db.CloudInboundFailures
            .FirstOrDefaultAsync(x => x.CloudFirmId == firmId && x.DeviceId == deviceId && x.Sequence == sequence && x.ResolvedAtUtc == null, cancellationToken);
        if (failure is not null) failure.ResolvedAtUtc = _clock.UtcNow;
    }

    /// <summary>Best-effort pull audit. A failure here must not mask or reverse
    /// the outcome of the pull it describes.</summary>
    private async Task RecordPullProgress(Guid cloudFirmId, Guid deviceId, bool hasMore, CancellationToken cancellationToken)
    {
        try
        {
            // Own context and save, outside the change transactions, so an error here cannot undo
            // applied changes.
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            var cursor = await db.CloudPullCursors
                .SingleOrDefaultAsync(x => x.CloudFirmId == cloudFirmId && x.DeviceId == deviceId, cancellationToken);
            // Creates a position at sequence 0 when none exists, for example when the first change
            // failed before anything applied.
            if (cursor is null)
            {
                cursor = new CloudPullCursor
                {
                    CloudFirmId = cloudFirmId,
                    DeviceId = deviceId,
                    LastAppliedSequence = 0,
                    LastAdvancedAtUtc = _clock.UtcNow,
                    CreatedAt = _clock.UtcNow,
                };
                db.CloudPullCursors.Add(cursor);
            }

            // Records when this device last pulled and whether its last page said more was
            // waiting.
            cursor.LastPullAtUtc = _clock.UtcNow;
            cursor.LastPageHadMore = hasMore;
            cursor.ModifiedAt = _clock.UtcNow;

            // A pass that reached the feed resolves the page-level failures,
            // those recorded without an operation.
            var pageFailures = await db.CloudInboundFailures
                .Where(x => x.CloudFirmId == cloudFirmId && x.DeviceId == deviceId
                    && x.ResolvedAtUtc == null && x.OperationId == Guid.Empty)
                .ToListAsync(cancellationToken);
            // Page-level failures are those with an empty operation id, such as cursor-ahead and
            // invalid-page rows; per-change failures stay open until their sequence applies.
            foreach (var recovered in pageFailures)
            {
                recovered.ResolvedAtUtc = _clock.UtcNow;
            }
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }

    /// <summary>Best-effort pull-failure audit; never masks the failure it records.</summary>
    private async Task RecordFailure(Guid firmId, Guid deviceId, long sequence, Guid operationId, string? code, CancellationToken cancellationToken)
    {
        try
        {
            // Own context, so the failure row is written even though the change's transaction
            // rolled back.
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            // Sanitized once and used for both the stored code and the staff-facing detail.
            var safe = CloudSyncErrorCodes.Sanitize(code);
            // Finding the open failure at this sequence lets repeated passes that stop at the same
            // place update one row instead of adding more.
            var existing = await db.CloudInboundFailures.FirstOrDefaultAsync(x => x.CloudFirmId == firmId && x.DeviceId == deviceId && x.Sequence == sequence && x.ResolvedAtUtc == null, cancellationToken);
            if (existing is null)
            {
                db.CloudInboundFailures.Add(new CloudInboundFailure
                {
                    CloudFirmId = firmId,
                    DeviceId = deviceId,
                    Sequence = sequence,
                    OperationId = operationId,
                    Code = safe,
                    Detail = Detail(safe),
                    FailedAtUtc = _clock.UtcNow,
                    CreatedAt = _clock.UtcNow,
                });
            }
            else
            {
                // The operation id stays as first recorded; code, detail and time reflect the
                // latest failure.
                existing.Code = safe;
                existing.Detail = Detail(safe);
                existing.FailedAtUtc = _clock.UtcNow;
            }
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Example: inbound.receipt-conflict and inbound.outbox-conflict contain "conflict" and get the
    /// stopped-replication text, while pull.sequence-race does not and gets the not-applied-yet
    /// text.
    /// </summary>
    private static string Detail(string? code) => code switch
    {
        "cursor_ahead" => "This PC is further along the cloud's list of changes than the cloud itself. Nothing on this PC is lost.",
        "pull.sequence-gap" => "The cloud change feed is not contiguous. No local data was skipped.",
        "pull.payload-hash-mismatch" => "A cloud change failed its integrity check.",
        _ when code!.Contains("conflict", StringComparison.Ordinal) => "Cloud and local books disagree at this change. Automatic replication stopped.",
        _ => "This cloud change could not be applied yet. Local billing remains available.",
    };

    /// <summary>
    /// Rolls back and passes the result through, so each failure return in ApplyOne is a single
    /// statement.
    /// </summary>
    private static async Task<CloudInboundApplyResult> Rollback(CloudInboundApplyResult result, IDbContextTransaction transaction, CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Outcome for a change whose fact this machine already holds; the cursor still advances over
    /// it.
    /// </summary>
    private static CloudInboundApplyResult Present() => new(CloudInboundApplyOutcome.AlreadyPresent, "already-present");

    /// <summary>
    /// Detail picks its text from the code given here, not from the Conflict outcome.
    /// </summary>
    private static CloudInboundApplyResult Conflict(string code) => new(CloudInboundApplyOutcome.Conflict, code);
}
