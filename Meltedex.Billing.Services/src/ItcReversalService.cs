/*
 * Declares two immutable records with value equality and no logic: a reversal row that carries
 * each enum next to its display label, and a per-period total that the tax form reads.
 */
using System;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// ViewModel-style projection for an ITC reversal register / alert row.
    /// </summary>
    public record ItcReversalRow(
        int Id,
        DateTime AdjustmentDate,
        string ItemName,
        decimal Quantity,
        StockAdjustmentReason Reason,
        string ReasonLabel,
        ItcReversalStatus Status,
        string StatusLabel,
        ItcAvailedStatus AvailedStatus,
        string AvailedLabel,
        bool IsEstimated,
        decimal TaxableBasis,
        decimal Cgst,
        decimal Sgst,
        decimal Igst,
        decimal Cess,
        decimal TotalReversal,
        string ReturnPeriod,
        DateTime? PostedDate,
        string? Notes,
        int JournalVoucherId);

    /// <summary>
    /// Totals for one ReturnPeriod, with EntryCount giving how many reversals went into it; Total
    /// is a stored field, not computed here from Cgst, Sgst, Igst and Cess.
    /// </summary>
    public record Table4B1Summary(
        string ReturnPeriod,
        decimal Cgst,
        decimal Sgst,
        decimal Igst,
        decimal Cess,
        decimal Total,
        int EntryCount);
}
