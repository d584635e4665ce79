/*
 * Corrects a posted sales bill inside one database transaction: every refusal check runs first,
 * then the original's stock, batches, serials and ledger are reversed, the original is cancelled,
 * and the corrected bill is posted through PostNewSales. Money already received against the
 * original is then moved onto the corrected bill. If the corrected bill names a different
 * customer, the user's per-receipt answers decide what happens, and ReceiptMovesFor turns those
 * answers into wire moves. When cloud sync is active, the replacement and any receipt moves are
 * queued before the single SaveChanges and Commit. Audit entries are written only after the commit
 * succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>
    /// Replaces a posted bill with a corrected one. The original is cancelled and the corrected bill is saved under a
    /// new number. Payments received against the original move to the corrected bill. Nothing is deleted: the
    /// original keeps a link to its replacement.
    /// </summary>
    public Result<SalesInvoice> ReplaceSalesInvoice(int oldId, SalesInvoiceRequest req)
    {
        // Cheap checks that need no database run first. An empty line list is refused before a
        // context or transaction is opened.
        if (req.Lines.Count == 0)
        {
            return Result<SalesInvoice>.Fail("Add at least one item.");
        }
        var co = _session.CurrentCompany;
        var fy = _session.CurrentFinancialYear;
        if (co is null || fy is null)
        {
            return Result<SalesInvoice>.Fail("No active company / financial year.");
        }
        // The corrected bill's date is checked against the current financial year, the company's
        // books-lock date and today's date.
        var fyCheck = FyGuard.Check(fy, req.InvoiceDate, co.BooksLockedUpto, _clock.Today);
        if (!fyCheck.Success)
        {
            return Result<SalesInvoice>.Fail(fyCheck.Error!);
        }

        // Every return inside this try leaves through these using blocks without Commit, so
        // nothing done in the transaction is kept.
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var old = db.SalesInvoices.FirstOrDefault(i => i.Id == oldId);
            if (old is null)
            {
                return Result<SalesInvoice>.Fail("Original bill not found.");
            }

            // When cloud sync is active, a bill from the opening position cannot be corrected.
            var cloud = _cloud.IsActive(db);
            // The cloud state is read once and reused below to choose deferral and queueing, so
            // those steps stay consistent with this check.
            if (cloud && old.IsOpeningDocument)
            {
                return Result<SalesInvoice>.Fail(
                    "This bill came from the opening position and cannot be corrected in the cloud.\n" +
                    "Use a Sales Return instead.\n" +
                    "यह बिल शुरुआती हिसाब का है — इसके बजाय वापसी बनाएँ।");
            }
            if (old.Status != InvoiceStatus.Active)
            {
                return Result<SalesInvoice>.Fail("Only a posted bill can be corrected.\nरद्द बिल सुधार नहीं सकते।");
            }

            // This lock check uses the original's date, while FyGuard above checked the new date;
            // both must pass.
            var locked = LockedMessage(old.InvoiceDate);
            if (locked is not null)
            {
                return Result<SalesInvoice>.Fail(locked);
            }

            // Only a bill of the current month can be corrected. GST for an earlier month may already be filed.
            var today = _clock.Today;
            // Only year and month are compared, so a bill dated on the last day of the previous
            // month is refused from the first day of this one.
            if (old.InvoiceDate.Year != today.Year || old.InvoiceDate.Month != today.Month)
            {
                return Result<SalesInvoice>.Fail(
                    "This bill is from an earlier month — its GST may already be filed.\n" +
                    "Correct it with a Sales Return (credit note) instead.\n" +
                    "पुराने महीने का बिल — GST भर चुकी होगी, वापसी (Sales Return) से सुधारें।");
            }

            // The corrected bill must stay in the same period as the original.
            if (!CloudCorrectionPeriod.SamePeriod(old.InvoiceDate, req.InvoiceDate))
            {
                return Result<SalesInvoice>.Fail(
                    "The corrected bill must carry a date in the same month as the original.\n" +
                    "सुधरे बिल की तारीख उसी महीने की होनी चाहिए।");
            }

            // A corrected bill may not cross a GST scheme boundary.
            {
                // A scheme error is returned when the GST scheme or composition category recorded
                // on the original does not hold across both dates.
                var schemeError = GstSchemePeriodPolicy.CorrectionError(
                    co, old.InvoiceDate, req.InvoiceDate, old.GstSchemeSnapshot, old.CompositionCategorySnapshot);
                if (schemeError != null)
                {
                    return Result<SalesInvoice>.Fail(schemeError);
                }
            }

            // If a return has already been made against this bill, the books must not change underneath it.
            if (db.CreditNotes.Any(n => n.AgainstSalesInvoiceId == oldId && n.Status == InvoiceStatus.Active))
            {
                return Result<SalesInvoice>.Fail(
                    "This bill has a return against it — cancel that return first (Return List).\n" +
                    "पहले इस बिल की वापसी रद्द करें।");
            }

            // Give the original's stock back, so that the corrected bill can take its own.
            ReverseStock(db, VoucherType.SalesInvoice, oldId, true, req.InvoiceDate);
            // Batch quantities are taken from the original's lines and mirrored back. The query is
            // materialised with ToList before the tuple projection.
            _batches.MirrorCancel(
                db,
                db.SalesInvoiceItems.Where(l => l.SalesInvoiceId == oldId)
                    .Select(l => new { l.BatchId, l.Quantity })
                    .ToList()
                    .Select(l => (l.BatchId, l.Quantity)),
                true);
            // Serial reversal can refuse. Stock and batch reversals made just above are then
            // dropped along with the uncommitted transaction.
            var serialReversal = ReverseSaleSerials(db, old, req.InvoiceDate);
            if (!serialReversal.Success)
            {
                return Result<SalesInvoice>.Fail(serialReversal.Error!);
            }
            // All reversals are dated with the corrected bill's date, not the original's.
            ReverseLedger(db, VoucherType.SalesInvoice, oldId, old.InvoiceNumber, old.FinancialYearId, req.InvoiceDate);

            // The original is cancelled before the corrected bill is posted, so it no longer
            // counts as a live posted bill when PostNewSales runs.
            old.Status = InvoiceStatus.Cancelled;
            old.ModifiedAt = _clock.Now;
            old.ModifiedBy = _session.CurrentUser?.Username;

            if (string.IsNullOrWhiteSpace(req.Narration))
            {
                req.Narration = "Corrected bill · replaces " + old.InvoiceNumber;
            }
            // The corrected bill keeps the payment accounts that the original had.
            if (string.IsNullOrWhiteSpace(req.PaymentAccountId) && string.IsNullOrWhiteSpace(req.KeepPaymentAccountJson))
            {
                req.KeepPaymentAccountJson = old.PaymentAccountJson;
            }
            req.UpiLedgerId ??= BillMoneyAccounts.KeptUpiAccount(db, oldId);

            // A deferral object exists only under cloud sync, and its Reservation is used again
            // when queueing at the end.
            var cloudDeferral = cloud ? new CloudSalesCommandDeferral() : null;
            var posted = PostNewSales(
                db, req, co, fy, cloudDeferral);
            if (!posted.Success)
            {
                return posted;   // the transaction is disposed — the original is untouched
            }
            var inv = posted.Value!;
            // The original's firm GSTIN is kept when it had one, so the correction carries the
            // same seller identity.
            inv.FirmGstinSnapshot = old.FirmGstinSnapshot ?? inv.FirmGstinSnapshot;
            // The link is set after posting because the corrected bill's Id is only known then.
            old.ReplacedByInvoiceId = inv.Id;

            // Money received against the original.
            var sourceSettlements = db.InvoiceSettlements.Where(s => s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == oldId).ToList();

            // Check whether someone recorded money against the original while this screen was open.
            {
                // The tolerance is half a paisa. With 1000.00 expected, a stored total of 1000.004
                // passes and 1000.01 refuses the save.
                if (req.ExpectedReceivedOnOriginal is { } expectedReceived &&
                    Math.Abs(sourceSettlements.Sum(s => s.Amount) - expectedReceived) > 0.005m)
                {
                    return Result<SalesInvoice>.Fail(
                        "A payment was recorded against this bill on another device while it was being corrected.\n" +
                        "Check the amounts and save again.");
                }
            }

            // Receipts were recorded against the old customer. If the correction names a different customer, the user
            // decides what happens to each receipt.
            System.Collections.Generic.List<Contracts.ReceiptMoveV1>? wireMoves = null;
            // With the same customer, no answers are needed and the settlements are simply
            // repointed further down.
            if (sourceSettlements.Count > 0 && inv.PartyId != old.PartyId)
            {
                if (req.ReceiptMoves is not { Count: > 0 } decisions)
                {
                    return Result<SalesInvoice>.Fail(
                        "Money In is already recorded against this bill for its customer, so the customer cannot be changed.\n" +
                        "Say who paid each receipt, or keep the same customer.");
                }
                var newCustomer = db.Parties.First(p => p.Id == inv.PartyId);
                // ReceiptMovesFor fills transfers, keyed by receipt reference, and the callback
                // below reads it back by the command's VoucherSyncId.
                var transfers = new Dictionary<Guid, ReceiptVoucher>();
                var moves = ReceiptMovesFor(db, decisions, sourceSettlements, transfers);
                if (!moves.Success)
                {
                    return Result<SalesInvoice>.Fail(moves.Error!);
                }
                wireMoves = moves.Value!;
                // The callback runs for each transferred receipt and re-posts it for the new
                // customer inside this same transaction.
                CloudSalesReplayOutcome moveOutcome = ApplyReceiptMoves(
                    db,
                    old,
                    inv,
                    sourceSettlements,
                    wireMoves,
                    req.InvoiceDate,
                    receiptCommand =>
                    {
                        if (_vouchers is null)
                        {
                            return CloudSettlementReplayOutcome.Refuse(
                                CloudPostingRefusal.Malformed,
                                "This installation cannot re-record receipts.");
                        }
                        // Record the transferred receipt again, this time for the new customer.
                        ReceiptVoucher receipt = transfers[receiptCommand.VoucherSyncId];
                        Result<TransferredReceipt> posted = _vouchers.PostTransferredReceiptInCurrentTransaction(
                            db, receipt, newCustomer, inv, fy);
                        if (!posted.Success)
                        {
                            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, posted.Error!);
                        }
                        TransferredReceipt result = posted.Value!;
                        // When the re-posted receipt yields a cloud command, it overwrites the
                        // Replacement that ReceiptMovesFor built, so the queued move describes the
                        // receipt actually posted.
                        if (result.Command is { } cloudCommand)
                        {
                            // The move now carries the command for the receipt that replaces the transferred one.
                            int at = wireMoves.FindIndex(m => m.ReceiptSyncId == receiptCommand.VoucherSyncId);
                            wireMoves[at] = wireMoves[at] with { Replacement = cloudCommand };
                        }
                        return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, result.Voucher.Id);
                    });
                if (moveOutcome.Refusal is not CloudPostingRefusal.None)
                {
                    return Result<SalesInvoice>.Fail(moveOutcome.Detail ?? "The receipts linked to this bill could not be moved.");
                }
            }

            // The received money must fit within what remains due on the corrected bill. With
            // GrandTotal 1180 and PaidNowAmount 180, up to 1000.005 is accepted and 1000.01 is
            // refused.
            if (sourceSettlements.Sum(s => s.Amount) > inv.GrandTotal - inv.PaidNowAmount + 0.005m)
            {
                return Result<SalesInvoice>.Fail(
                    "More money is already received against this bill than the corrected amount.\n" +
                    "सुधरे बिल से ज़्यादा पैसा मिल चुका है — पहले वसूली जाँचें।");
            }

            // Money received against the original now sits on the corrected bill.
            foreach (InvoiceSettlement s in sourceSettlements)
            {
                // The existing settlement rows are repointed rather than copied, so each receipt
                // keeps a single link.
                s.InvoiceId = inv.Id;
            }

            if (cloud)
            {
                // The V2 queue call is used only when receipt moves were built for a customer
                // change. Otherwise the plain replacement is queued.
                Result queued = wireMoves is null
                    ? _cloud.EnqueueReplacement(db, old, inv, co, fy, cloudDeferral!.Reservation)
                    : _cloud.EnqueueReplacementV2(db, old, inv, co, fy, cloudDeferral!.Reservation, wireMoves);
                if (!queued.Success)
                {
                    return Result<SalesInvoice>.Fail(queued.Error!);
                }
            }

            // The paid-earlier text is worked out before saving but logged only after Commit, so
            // it is recorded only for a correction that was kept.
            string? paidEarlier = PaidEarlierChange(db, old, req.PaidEarlierParts);
            db.SaveChanges();
            tx.Commit();
            // Audit entries follow Commit, so a failed save never leaves an audit line.
            _audit.Log("Correct", "SalesInvoice", inv.InvoiceNumber, $"replaces {old.InvoiceNumber} · ₹{inv.GrandTotal:N2}");
            if (paidEarlier is not null)
            {
                // A second entry records what was marked as paid earlier on the original.
                _audit.Log("Correct", "SalesInvoice", inv.InvoiceNumber, "paid earlier on " + old.InvoiceNumber + ": " + paidEarlier);
            }
            return posted;
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict becomes a retry message. Any other exception is rolled back
            // and rethrown wrapped, with the cause kept as the inner exception.
            tx.Rollback();
            return Result<SalesInvoice>.Fail("A record was changed by another user. Please retry.");
        }
        catch (Exception ex)
        {
            tx.Rollback();
            throw new InvalidOperationException("Sales bill correction failed.", ex);
        }
    }

    /// <summary>
    /// Turns the user's receipt answers into wire moves. A receipt that stays with the original is released. Any
    /// other receipt is transferred and remembered in <paramref name="transfers"/>.
    /// </summary>
    private static Result<System.Collections.Generic.List<Contracts.ReceiptMoveV1>> ReceiptMovesFor(
        BillingDbContext db, List<ReceiptMoveInput> decisions, List<InvoiceSettlement> settlements,
        System.Collections.Generic.Dictionary<Guid, ReceiptVoucher> transfers)
    {
        // Each receipt may be answered once. For example, answers for receipts 7, 9 and 7 give two
        // distinct ids against three answers and are refused.
        if (decisions.Select(d => d.ReceiptId).Distinct().Count() != decisions.Count)
        {
            return Result<System.Collections.Generic.List<Contracts.ReceiptMoveV1>>.Fail("A receipt was answered twice.");
        }
        var moves = new System.Collections.Generic.List<Contracts.ReceiptMoveV1>();
        foreach (var decision in decisions)
        {
            // A decision is accepted only if some settlement of this bill is a receipt voucher
            // with that id. This catches receipts unlinked after the user answered.
            if (settlements.All(s => s.SettledByType != VoucherType.Receipt || s.SettledById != decision.ReceiptId))
            {
                return Result<System.Collections.Generic.List<Contracts.ReceiptMoveV1>>.Fail(
                    "A receipt in the answers is not linked to this bill any more. Check the receipts and save again.");
            }
            // Payment parts are loaded with the receipt because a transferred receipt is re-posted
            // from this object later.
            var receipt = db.ReceiptVouchers.Include(v => v.PaymentParts).First(v => v.Id == decision.ReceiptId);
            // The receipt's identity is its cloud id if it has one. Otherwise the identity is derived from its local id.
            Guid receiptReference = receipt.CloudDocumentSyncId ?? LocalReceiptIdentity(receipt.Id);
            // A receipt that stays with the original is only released. It is not added to
            // transfers, so the callback never re-posts it.
            if (decision.Kind == ReceiptMoveKind.Keep)
            {
                moves.Add(new Contracts.ReceiptMoveV1(receiptReference, "release"));
                continue;
            }
            transfers[receiptReference] = receipt;
            // The transfer's Replacement carries the receipt reference, voucher type, date, amount
            // and payment mode, with empty ids, text, parts and allocations. It can be overwritten
            // in ReplaceSalesInvoice once the receipt is re-posted.
            moves.Add(new Contracts.ReceiptMoveV1(
                receiptReference,
                "transfer",
                Replacement: new Contracts.SettlementVoucherCommandV1(
                    receiptReference,   // a local receipt: its own id is the move's identity
                    Guid.Empty,
                    Guid.Empty,
                    Guid.Empty,
                    (int)VoucherType.Receipt,
                    "",
                    DateOnly.FromDateTime(receipt.VoucherDate),
                    Guid.Empty,
                    Guid.Empty,
                    null,
                    new Contracts.DecimalText(receipt.Amount),
                    (int)receipt.PaymentMode,
                    null,
                    null,
                    Array.Empty<Contracts.SettlementPaymentPartV1>(),
                    Array.Empty<Contracts.SettlementAllocationV1>())));
        }
        // Moves are returned in the order the decisions were given.
        return Result<System.Collections.Generic.List<Contracts.ReceiptMoveV1>>.Ok(moves);
    }
}
