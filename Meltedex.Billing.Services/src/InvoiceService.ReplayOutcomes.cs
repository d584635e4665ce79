/*
 * Declares the outcomes for purchase and sales replays along with the priced line of a pending
 * sale. (The re-posting of a transferred customer receipt is the callback ReplaceSalesInvoice
 * hands to ApplyReceiptMoves.)
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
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
