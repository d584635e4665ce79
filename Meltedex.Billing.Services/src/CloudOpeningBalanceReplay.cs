/*
 * Writes a received opening balance to its ledger, and to the party tied to that ledger, inside
 * the caller's open transaction. The command is validated first, then the cloud firm, then the
 * ledger it names. A value already in place counts as success. Otherwise the stored value must
 * equal the command's previous value before the new one is saved.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The writer of a received opening-balance command.
///
/// A balance arrives under its own command id, so <c>Ledger.SyncId</c> identifies it. But a balance can be
/// edited on more than one device: two different values can arrive, and the later must not silently pose as
/// the earlier. So the command carries the previous value, and a receiver at any other value stops rather
/// than guesses.
/// </summary>
internal static class CloudOpeningBalanceReplay
{
    internal static CloudSettlementReplayOutcome Apply(
        BillingDbContext db,
        OpeningBalanceCommandV1 command,
        bool cloudUpload)
    {
        // This throws rather than opening its own transaction, because the save below must commit
        // or roll back together with the caller's receipt.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "A replicated opening balance must be applied inside its receipt transaction.");
        var value = CloudOpeningPositionCommand.ValidateBalance(command);
        if (!value.Success) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, value.Error);
        // Another firm's books are nobody's opening balance, and the error says that.
        var ours = cloudUpload
            ? db.CloudCutovers.AsNoTracking()
                .Any(x => x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking()
                .Any(x => x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId);
        // cloudUpload decides which record proves the firm: an Active cutover or a Linked firm
        // link, each with its own refusal reason.
        if (!ours) return CloudSettlementReplayOutcome.Refuse(
            cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
            "These books are not active for the command's cloud firm.");
        // The ledger is found by SyncId; if it is absent, the refusal is MasterUnknown.
        var ledger = db.Ledgers.FirstOrDefault(x => x.SyncId == command.LedgerSyncId);
        if (ledger is null) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
            "This account has not arrived here yet.");
        var type = (BalanceType)command.Type;
        // Amount and type are compared together as one signed value.
        var current = CloudOpeningPositionCommand.Signed(ledger.OpeningBalance, ledger.OpeningBalanceType);
        // A repeat of a value already stored returns success without writing, so receiving it
        // twice is harmless.
        if (current == CloudOpeningPositionCommand.Signed(command.Amount!.Value, type))
            return new(CloudPostingRefusal.None, null, ledger.Id);
        // Example: stored 500 with type A, and the command sends previous 500 A with new 700, so
        // 700 is written; had another device stored 600 first, 600 ≠ 500 and the command is
        // refused.
        var replaces = CloudOpeningPositionCommand.Signed(command.PreviousAmount!.Value, (BalanceType)command.PreviousType!);
        if (current != replaces) return CloudSettlementReplayOutcome.Refuse(
            CloudPostingRefusal.OpeningBalanceChangedElsewhere,
            $"The opening balance of {ledger.Name} was changed on another device first.");
        try
        {
            ledger.OpeningBalance = command.Amount.Value;
            ledger.OpeningBalanceType = type;
            ledger.ModifiedAt = DateTime.Now;
            // The party that points to this ledger gets the same amount and type, so the two stay
            // equal.
            var party = db.Parties.FirstOrDefault(x => x.LedgerId == ledger.Id);
            if (party is not null)
            {
                party.OpeningBalance = command.Amount.Value;
                party.OpeningBalanceType = type;
                party.ModifiedAt = DateTime.Now;
            }
            db.SaveChanges();
            return new(CloudPostingRefusal.None, null, ledger.Id);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // A failed save returns NotStored instead of throwing, and leaves the transaction to
            // the caller.
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This opening balance could not be stored as sent; it will be offered again.");
        }
    }
}
