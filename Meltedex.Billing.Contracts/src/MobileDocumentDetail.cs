/*
 * Declares immutable records that together describe one posted voucher: MobileDocumentDetail holds
 * the header, amounts and lines, and may carry one of four seed records that point back to the
 * original voucher and list the batches or counted denominations for a correction or return.
 * Parameters after the purchase correction seed have defaults, so a caller sets only the print,
 * address, correction text or party flag values it has. The sales seeds reuse
 * MobileReturnBatchOption, the purchase seeds reuse MobilePurchaseBatchOption, and the correction
 * and sales return seeds share MobileCorrectionDenomination lists. As records they compare by
 * value member by member, but the IReadOnlyList members compare by reference, so two details with
 * equal but separately built line lists are not equal.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// One posted voucher's full detail, downloaded on demand
/// (NOT in the full-sync pull). The app reconstructs the immutable
/// print model and renders through the SAME A4 / thermal canvas as the
/// desktop — never a separate mobile design.
///
/// Voucher-scoped (<see cref="MobileDocumentHeader" />): the snapshot is ONE
/// movement, so the seed states that one voucher only. A posted sales document
/// always carries <see cref="CorrectionSeed" />; a sales return carries
/// <see cref="ReturnSeed" />. Server-prepared lines and taxes — the phone
/// never computes statutory columns.
/// </summary>
public sealed record MobileDocumentDetail(
    Guid SyncId,
    string DocumentType,
    string DocumentNumber,
    DateOnly DocumentDate,
    string PartyName,
    Guid? PartySyncId,
    string PartyGstin,
    string PlaceOfSupplyStateCode,
    string TaxType,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText BillDiscount,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText SettledAmount,
    DecimalText OutstandingAmount,
    string Status,
    string PaymentMode,
    bool IsCredit,
    string Narration,
    IReadOnlyList<MobileDocumentLine> Lines,
    bool IsOpeningDocument,
    MobileSalesCorrectionSeed CorrectionSeed,
    MobilePurchaseCorrectionSeed PurchaseCorrectionSeed,
    MobileSalesReturnSeed ReturnSeed = null,
    MobilePurchaseReturnSeed PurchaseReturnSeed = null,
    string FirmGstinSnapshot = null,
    int? GstSchemeSnapshot = null,
    // Ledger-print contract: the numbers-only build ships
    // PrintPayloadVersion = 0 and a null PaymentAccount.
    int PrintPayloadVersion = 0,
    string BillingAddress = null,
    string CustomerPhone = null,
    string ShippingAddress = null,
    MobilePaymentAccount PaymentAccount = null,
    bool PrintsNoAccount = false,
    string CorrectionHeadline = null,
    string CorrectionSentence = null,
    string ReplacedByNumber = null,
    // SaleFromLand/Stock delivery notes ride the SALES contract.
    bool IsSystemParty = false)
{
    /// <summary>
    /// Accepts only the first 24 values and chains to the primary constructor, which C# requires of
    /// any extra constructor on a record with a primary constructor. It passes false for
    /// IsOpeningDocument and typed nulls for both correction seeds, and leaves every later
    /// parameter at its default: both return seeds and FirmGstinSnapshot, GstSchemeSnapshot,
    /// BillingAddress, CustomerPhone, ShippingAddress, PaymentAccount, CorrectionHeadline,
    /// CorrectionSentence and ReplacedByNumber null, PrintPayloadVersion 0, and PrintsNoAccount and
    /// IsSystemParty false. So a detail built this way has CorrectionSeed and
    /// PurchaseCorrectionSeed null whatever its DocumentType says.
    /// </summary>
    public MobileDocumentDetail(
        Guid syncId,
        string documentType,
        string documentNumber,
        DateOnly documentDate,
        string partyName,
        Guid? partySyncId,
        string partyGstin,
        string placeOfSupplyStateCode,
        string taxType,
        DecimalText totalTaxable,
        DecimalText totalCgst,
        DecimalText totalSgst,
        DecimalText totalIgst,
        DecimalText totalCess,
        DecimalText billDiscount,
        DecimalText roundOff,
        DecimalText grandTotal,
        DecimalText settledAmount,
        DecimalText outstandingAmount,
        string status,
        string paymentMode,
        bool isCredit,
        string narration,
        IReadOnlyList<MobileDocumentLine> lines)
        : this(
            syncId,
            documentType,
            documentNumber,
            documentDate,
            partyName,
            partySyncId,
            partyGstin,
            placeOfSupplyStateCode,
            taxType,
            totalTaxable,
            totalCgst,
            totalSgst,
            totalIgst,
            totalCess,
            billDiscount,
            roundOff,
            grandTotal,
            settledAmount,
            outstandingAmount,
            status,
            paymentMode,
            isCredit,
            narration,
            lines,
            false,
            (MobileSalesCorrectionSeed)null,
            (MobilePurchaseCorrectionSeed)null)
    {
    }
}

/// <summary>
/// Downloaded on demand with the detail, never stored on
/// the document card. Carries the ORIGINAL references, NOT an editable copy:
/// a posted invoice is never editable — the allocated selection panel
/// is display + reverse only.
/// </summary>
public sealed record MobileSalesCorrectionSeed(
    Guid OriginalDocumentSyncId,
    Guid? OriginalTenderSyncId,
    Guid? OriginalVoucherGroupSyncId,
    DecimalText GrandTotal,
    DecimalText SettledAmount,
    DecimalText OutstandingAmount,
    IReadOnlyList<MobileReturnBatchOption> AllocatedBatches,
    IReadOnlyList<MobileCorrectionDenomination> Denominations);

/// <summary>
/// The purchase selection panel + the counted denomination
/// standing context.
/// </summary>
public sealed record MobilePurchaseCorrectionSeed(
    Guid OriginalDocumentSyncId,
    Guid? OriginalVoucherGroupSyncId,
    IReadOnlyList<MobilePurchaseBatchOption> PurchaseBatches,
    IReadOnlyList<MobileCorrectionDenomination> Denominations);

/// <summary>
/// The expiring-first return panel: every returnable batch
/// of the original sale plus the counted denomination standing context.
/// </summary>
public sealed record MobileSalesReturnSeed(
    Guid OriginalDocumentSyncId,
    Guid? OriginalTenderSyncId,
    Guid? OriginalVoucherGroupSyncId,
    Guid PartySyncId,
    string PartyName,
    IReadOnlyList<MobileReturnBatchOption> Batches,
    IReadOnlyList<MobileCorrectionDenomination> Denominations);

/// <summary>
/// The purchase-return selection panel.
/// </summary>
public sealed record MobilePurchaseReturnSeed(
    Guid OriginalDocumentSyncId,
    Guid? OriginalVoucherGroupSyncId,
    Guid PartySyncId,
    string PartyName,
    IReadOnlyList<MobilePurchaseBatchOption> Batches);
