/*
 * Carries everything a caller posts to create a sales invoice: party, date, place of supply,
 * discount, credit terms, payment tenders, printable contact details, return-after-payment data,
 * planner stamps and lines. It holds no logic. Every property is a plain get/set, so the defaults
 * below apply only when the caller omits a field.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Input for creating a sales invoice.
/// </summary>
public class SalesInvoiceRequest
{
    public int PartyId { get; set; }
    /// <summary>
    /// Defaults to the local machine's date at midnight, taken when the request object is
    /// constructed rather than when the invoice is saved.
    /// </summary>
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public string? PlaceOfSupplyStateCode { get; set; }
    public decimal BillDiscount { get; set; }
    public bool IsCredit { get; set; }
    public int? CreditDays { get; set; }

    // Multi-tender part set. Older clients post the legacy single PaymentMode + PaidNowAmount pair instead.
    public PaymentMode PaymentMode { get; set; }
    public decimal? PaidNowAmount { get; set; }
    public List<PaymentPartInput> PaymentParts { get; set; }
    public string? Narration { get; set; }
    /// <summary>Customer's WhatsApp/phone, printable on the invoice.</summary>
    public string? CustomerPhone { get; set; }
    /// <summary>Multi-line billing address printed on the invoice.</summary>
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }

    // Return-after-payment support: receipt moves and the tenders already paid on the original sale.
    public List<ReceiptMoveInput>? ReceiptMoves { get; set; }
    public List<PaymentPartInput>? PaidEarlierParts { get; set; }
    /// <summary>
    /// Defaults to false. Nothing here requires MissingMrpOverrideReason to be filled when this
    /// flag is set.
    /// </summary>
    public bool AllowMissingBatchMrp { get; set; }
    public string? MissingMrpOverrideReason { get; set; }

    // Plan-time safety stamps. Null (both) means no planner context and the stamp-compare is skipped.
    public string? ExpectedPlanSignature { get; set; }
    /// <summary>
    /// Nullable so that an absent stamp is distinct from a received amount of zero.
    /// </summary>
    public decimal? ExpectedReceivedOnOriginal { get; set; }

    // Change-mode only: the account the net is attributed to —
    // "bank:{ledgerId}" | "cash:{branchId}:{paymentMode}" | "upi:{ledgerId}" | null.
    public string? PaymentAccountId { get; set; }

    // Change-mode only: the original's other-account amounts exactly as they were tendered.
    public string? KeepPaymentAccountJson { get; set; }

    // The UPI ledger whose QR was scanned — null on every cash/own-account path.
    public int? UpiLedgerId { get; set; }

    /// <summary>
    /// Initialised to an empty list, so a request built in code has a non-null Lines collection
    /// unless one is explicitly assigned.
    /// </summary>
    public List<InvoiceLineInput> Lines { get; set; } = new();
}
