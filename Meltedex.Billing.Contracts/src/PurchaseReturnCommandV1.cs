/*
 * Defines immutable positional records for a purchase return. The command holds the header
 * identifiers, GST settings, totals and two lists: allocations and lines. A separate cancel record
 * refers back to a note through the same NoteSyncId, CloudFirmId and DeviceId fields.
 * FirmGstinSnapshot is the only optional parameter and defaults to null when omitted.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts
{
    // --- NotePurchaseReturn v1 ---------------------------------------------------------------

    public sealed record PurchaseReturnCommandV1(
        Guid NoteSyncId,
        Guid CloudFirmId,
        Guid DeviceId,
        Guid SeriesAssignmentId,
        string NoteNumber,
        DateOnly NoteDate,
        Guid FinancialYearSyncId,
        Guid PartySyncId,
        Guid OriginalInvoiceSyncId,
        int RefundMode,
        string PlaceOfSupplyStateCode,
        int TaxType,
        int GstScheme,
        bool IsInputTaxCreditEligible,
        string Narration,
        DecimalText TotalTaxable,
        DecimalText TotalCgst,
        DecimalText TotalSgst,
        DecimalText TotalIgst,
        DecimalText TotalCess,
        DecimalText RoundOff,
        DecimalText GrandTotal,
        IReadOnlyList<PurchaseReturnAllocationV1> Allocations,
        IReadOnlyList<PurchaseReturnLineV1> Lines,
        string FirmGstinSnapshot = null);

    /// <summary>
    /// Sets part of the return against one invoice, named by InvoiceSyncId, for the given Amount.
    /// The command's Allocations list holds one of these per invoice it reduces.
    /// </summary>
    public sealed record PurchaseReturnAllocationV1(
        Guid InvoiceSyncId,
        DecimalText Amount);

    /// <summary>
    /// Identifies the note to cancel by NoteSyncId and records when and why. It carries no totals
    /// or lines of its own.
    /// </summary>
    public sealed record PurchaseReturnCancelV1(
        Guid NoteSyncId,
        Guid CloudFirmId,
        Guid DeviceId,
        DateOnly CancelledOn,
        string Reason);
}
