/*
 * The register of input-tax credit to reverse when stock leaves other than by sale: one entry per
 * stock adjustment, with its approval or rejection and the journal that posted it, and the
 * purchase lines (or estimate) its figures were drawn from.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class ItcReversalEntry : TransactionalEntity
{
    public int Id { get; set; }
    public int? CompanyId { get; set; }
    public string? GstRegistration { get; set; }
    /// <summary>The stock movement that took the goods out.</summary>
    public int? StockAdjustmentId { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int? BatchId { get; set; }
    public decimal Quantity { get; set; }
    public StockAdjustmentReason Reason { get; set; }
    public DateTime AdjustmentDate { get; set; }
    public ItcAvailedStatus AvailedStatus { get; set; }
    public bool IsEstimated { get; set; }
    public decimal TaxableBasis { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public ItcReversalStatus Status { get; set; }
    /// <summary>The GSTR-3B period the reversal is reported in, as MMYYYY.</summary>
    public string? ReturnPeriod { get; set; }
    public string? Notes { get; set; }
    public int? JournalVoucherId { get; set; }
    public DateTime? PostedDate { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? RejectedBy { get; set; }
    public DateTime? RejectedAt { get; set; }
    public string? RejectionReason { get; set; }
    /// <summary>The entry this one corrects, for a correcting entry.</summary>
    public int? CorrectsEntryId { get; set; }
    public List<ItcReversalAllocation> Allocations { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>The share of an entry drawn from one purchase line, or estimated when none bore it.</summary>
public class ItcReversalAllocation
{
    public int Id { get; set; }
    public int ItcReversalEntryId { get; set; }
    public ItcReversalEntry? Entry { get; set; }
    public int? PurchaseInvoiceLineId { get; set; }
    public ItcReversalSourceType SourceType { get; set; }
    public bool IsEstimated { get; set; }
    public decimal Quantity { get; set; }
    public decimal TaxableBasis { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public DateTime CreatedAt { get; set; }
}
