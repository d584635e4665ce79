/*
 * Carries the receipts of a sales bill across a customer correction. ApplyReceiptMoves first
 * checks that every receipt against the original bill is named exactly once and is still posted,
 * then releases or transfers each one in the given order, and the first failed check returns a
 * refusal outcome. A released receipt only loses its settlement rows. A transferred receipt has
 * its Parties row locked, its ledger reversed, is marked cancelled and saved, and only then is
 * re-recorded through the caller's post delegate. settlementsOfOriginal belongs to the caller and
 * is trimmed in place, and LocalReceiptIdentity keys receipts that have no pushed id.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Data;
using Meltedex.Billing.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>Applies the receipt moves that come with a customer change on a sales bill:
    /// a released receipt loses its links to the bill and stays with its customer as an
    /// advance; a transferred receipt is reversed, cancelled and re-recorded through
    /// <paramref name="post"/> for the corrected bill's customer. The first move that
    /// cannot be applied refuses the whole change.</summary>
    internal CloudSalesReplayOutcome ApplyReceiptMoves(
        BillingDbContext db,
        SalesInvoice original,
        SalesInvoice replacement,
        List<InvoiceSettlement> settlementsOfOriginal,
        IReadOnlyList<ReceiptMoveV1> moves,
        DateTime on,
        Func<SettlementVoucherCommandV1, CloudSettlementReplayOutcome> post)
    {
        // Only receipts can follow the bill to another customer; a return allocated to it cannot.
        if (settlementsOfOriginal.Any(s => s.SettledByType != VoucherType.Receipt))
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                "A return is allocated to this bill, so its customer cannot change.");
        // Each receipt may be named once.
        if (moves.Select(m => m.ReceiptSyncId).Distinct().Count() != moves.Count)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "A receipt is named twice.");
        // The local receipts behind the document's own settlements; each one's identity is
        // its pushed id where one exists, and an id derived from its row everywhere else.
        var receiptIds = settlementsOfOriginal.Select(s => s.SettledById).Distinct().ToList();
        // Party is loaded so the release audit can name the receipt's customer.
        var linked = db.ReceiptVouchers.Include(v => v.Party)
            .Where(v => receiptIds.Contains(v.Id)).ToList();
        // ToDictionary throws if two loaded receipts share an identity, so keys must be unique.
        var byIdentity = linked.ToDictionary(
            r => r.CloudDocumentSyncId ?? LocalReceiptIdentity(r.Id));
        // Move ids are already distinct, so equal counts plus every move found means the match is
        // one to one; for example, three receipts on the bill and two moves fails the count.
        if (byIdentity.Count != moves.Count || moves.Any(m => !byIdentity.ContainsKey(m.ReceiptSyncId)))
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                "Money In against this bill changed while it was being corrected. " +
                "Check the receipts and save again.");
        // A refusal returns at once, and transfers before it have already been saved by
        // SaveChanges.
        for (var i = 0; i < moves.Count; i++)
        {
            var move = moves[i];
            var receipt = byIdentity[move.ReceiptSyncId];
            // Only a posted receipt can be moved; a cancelled one is refused by its voucher
            // number.
            if (receipt.Status != InvoiceStatus.Active)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                    $"{receipt.VoucherNumber} was already cancelled.");
            // A receipt may hold more than one settlement row against this bill; all of them move
            // together.
            var links = settlementsOfOriginal.Where(s => s.SettledById == receipt.Id).ToList();

            // Kind is compared as an exact, case-sensitive string, so only release and transfer
            // are accepted.
            if (move.Kind == "release")
            {
                // Only the links to this bill go; the receipt stays with its customer as an advance.
                db.InvoiceSettlements.RemoveRange(links);
                // Removing the rows from the shared list keeps the caller's view in step with the
                // deleted rows.
                foreach (var link in links) settlementsOfOriginal.Remove(link);
                _audit.Add(db, "Release", "Receipt", receipt.VoucherNumber,
                    $"no longer against {original.InvoiceNumber}; stays with {receipt.Party?.Name ?? "customer"} as advance");
                continue;
            }
            if (move.Kind != "transfer")
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                    "Unknown receipt move.");
            if (move.Replacement is null)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                    "A transferred receipt must carry its replacement.");
            // This queries the database rather than the list, so it finds any receipt settlement
            // for this receipt that is not against this sale bill.
            if (db.InvoiceSettlements.Any(s => s.SettledByType == VoucherType.Receipt
                && s.SettledById == receipt.Id
                && !(s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == original.Id)))
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                    $"{receipt.VoucherNumber} also pays other bills, so it cannot move to the new customer.");
            // The receipt moves whole: any part of it held as an advance blocks the transfer.
            var settled = links.Sum(s => s.Amount);
            // The tolerance is half a hundredth; for example, a 1000.00 receipt whose links sum to
            // 600.00 leaves 400.00 as an advance and is refused.
            if (Math.Abs(settled - receipt.Amount) > 0.005m)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                    $"Part of {receipt.VoucherNumber} is an advance, so it cannot move to the new customer.");
            // The re-recorded receipt must carry the same amount.
            if (Math.Abs(move.Replacement.Amount!.Value - receipt.Amount) > 0.005m)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.TotalsDisagree,
                    "The re-recorded receipt must be for the same amount.");
            // Replacements with an empty CloudFirmId skip the allocation check.
            if (move.Replacement.CloudFirmId != Guid.Empty)
            {
                // A cloud-originated receipt must be allocated to the corrected bill alone.
                if (move.Replacement.Allocations.Count != 1
                    || move.Replacement.Allocations[0].InvoiceSyncId != replacement.CloudDocumentSyncId)
                    return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                        "The re-recorded receipt must be allocated to the corrected bill alone.");
            }
            // A no-op write on the customer's row takes the write lock before the ledger changes.
            Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlInterpolated(db.Database, $"UPDATE Parties SET Id = Id WHERE LedgerId = {receipt.AgainstLedgerId}");
            // ReverseLedger is given the receipt's financial year and the date on, and runs before
            // the row is cancelled.
            ReverseLedger(db, VoucherType.Receipt, receipt.Id, receipt.VoucherNumber, receipt.FinancialYearId, on);
            db.InvoiceSettlements.RemoveRange(links);
            foreach (var link in links) settlementsOfOriginal.Remove(link);
            // Cancelling keeps the row, so a later attempt to move it fails the posted check.
            receipt.Status = InvoiceStatus.Cancelled;
            receipt.ModifiedAt = _clock.Now;
            receipt.ModifiedBy = _session.CurrentUser?.Username ?? "Cloud sync";
            // The cancellation and the removed links are saved before post runs, so the replay
            // sees the old receipt already cancelled.
            db.SaveChanges();
            var replay = post(move.Replacement);
            // A refused replay returns the delegate's refusal code and its detail, or a default
            // message.
            if (replay.Refusal != CloudPostingRefusal.None)
                return CloudSalesReplayOutcome.Refuse(replay.Refusal,
                    replay.Detail ?? "The re-recorded receipt was refused.");
            _audit.Add(db, "Transfer", "Receipt", receipt.VoucherNumber,
                $"re-recorded as {move.Replacement.VoucherNumber} for the corrected bill's customer");
        }
        // Success carries no refusal and returns the corrected bill.
        return new CloudSalesReplayOutcome(CloudPostingRefusal.None, null, replacement);
    }

    /// <summary>The stable non-null identity of a receipt that has never been pushed: a
    /// property of the ROW, so every push of the same document names the same LocalId.
    /// The fixed marker bytes ("LOCA") keep it apart from ordinary UUIDs.</summary>
    internal static Guid LocalReceiptIdentity(int receiptId)
    {
        // The receipt id fills the first four bytes in machine byte order, bytes 8 to 11 hold the
        // fixed marker, and every other byte stays zero.
        Span<byte> b = stackalloc byte[16];
        BitConverter.TryWriteBytes(b, receiptId);
        b[8] = 0x4C; b[9] = 0x4F; b[10] = 0x43; b[11] = 0x41;
        // The same receipt id always yields the same Guid, so repeated pushes match.
        return new Guid(b);
    }

    /// <summary>
    /// Reservation starts null until a value is assigned.
    /// </summary>
    internal sealed class CloudSalesCommandDeferral
    {
        public CloudSalesNumberReservation Reservation { get; set; }
    }

    internal sealed class CloudPurchaseCommandDeferral
    {
        public CloudPurchaseNumberReservation Reservation { get; set; }
    }
}
