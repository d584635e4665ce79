/*
 * Re-posts a transferred customer receipt inside the caller's work and reports it as a replay
 * outcome, and declares the outcomes for purchase and sales replays along with the priced line of
 * a pending sale. The receipt path looks up the stored voucher by its sync id and posts it. When
 * posting returns a replacement command, that command is written into the matching wire move, so
 * later steps use it instead of the uploaded one.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    private sealed partial class aqe
    {
        internal CloudSettlementReplayOutcome ReplayTransferredReceipt(SettlementVoucherCommandV1 receiptCommand)
        {
            // Without the voucher service, the receipt is refused as Malformed before any lookup
            // or posting.
            if (nho.nhn.nhm._vouchers == null)
            {
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "This installation cannot re-record receipts.");
            }
            ReceiptVoucher receipt = transfers[receiptCommand.VoucherSyncId];
            Result<TransferredReceipt> posted = nho.nhn.nhm._vouchers.PostTransferredReceiptInCurrentTransaction(nho.nhn.db, receipt, newCustomer, nho.inv, nho.nhn.fy);
            if (!posted.Success)
            {
                // Any posting failure becomes a Malformed refusal that carries the poster's error
                // text as its detail.
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, posted.Error);
            }
            SettlementVoucherCommandV1? replacement = posted.Value.Command;
            if (replacement != null)
            {
                int index = nho.wireMoves.FindIndex(m => m.ReceiptSyncId == receiptCommand.VoucherSyncId);
                // The with expression copies the record with only Replacement changed, and writing
                // it back at the same index keeps the list order.
                nho.wireMoves[index] = nho.wireMoves[index] with { Replacement = replacement };
            }
            // Success carries no refusal detail, only the id of the posted voucher.
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, posted.Value.Voucher.Id);
        }
    }

    private sealed class PeriodQueryScope
    {
        public DateTime from;
        public DateTime to;
        public BillingDbContext db = null!;
    }

    private sealed class FoldedAmountScope
    {
        public string folded = null!;
        public string t = null!;
        public decimal amount;
    }

    private enum PurchaseReplayAdmission
    {
        CloudUpload = 0,
        TrustedDesktopReplica = 1
    }

    private enum SalesReplayAdmission
    {
        CloudUpload = 0,
        TrustedDesktopReplica = 1
    }
}

public sealed record CloudPurchaseReplayOutcome(CloudPostingRefusal Refusal, string? Detail = null, PurchaseInvoice? Invoice = null)
{
    public static CloudPurchaseReplayOutcome Refuse(CloudPostingRefusal refusal, string detail)
    {
        // A refused purchase outcome never holds an invoice.
        return new CloudPurchaseReplayOutcome(refusal, detail, null);
    }
}

public sealed record CloudSalesReplayOutcome(CloudPostingRefusal Refusal, string? Detail = null, SalesInvoice? Invoice = null)
{
    /// <summary>
    /// Posted needs both conditions, so an outcome made through Refuse, whose Invoice is null,
    /// never counts as posted.
    /// </summary>
    public bool Posted => Refusal == CloudPostingRefusal.None && Invoice != null;

    public static CloudSalesReplayOutcome Refuse(CloudPostingRefusal refusal, string detail)
    {
        return new CloudSalesReplayOutcome(refusal, detail, null);
    }
}

internal record PendingSalesLine(
    Item Item,
    decimal Qty,
    int? BatchId,
    Meltedex.Billing.Core.SalePriceTaxMode Mode,
    decimal Rate,
    decimal DiscountPercent,
    LineTax Tax,
    int AppliedTaxSlabId,
    string AppliedTaxSlabName,
    decimal Mrp,
    decimal DisplayQty,
    string DisplayUnit,
    decimal DisplayRate,
    decimal DisplayMrp,
    decimal DisplayFactor,
    string BatchNumber,
    DateTime? BatchExpiry,
    int? ClientLineId = default(int?),
    IReadOnlyList<SerialPieceInput>? Serials = null);
