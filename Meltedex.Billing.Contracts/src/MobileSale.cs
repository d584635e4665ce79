namespace Meltedex.Billing.Contracts;

// The Billing.Mobile sale-bundle posting API (preview / post). Tax rates are
// not sent: Billing computes the tax breakup from the active sales profile rates.
// Amounts are the optional-decimal-string DecimalText, and DateOnly travels as
// ISO `YYYY-MM-DD`. `Preview` computes nothing client-side.
// Sale-from-Sales-Order: when ConvertedSalesOrderSyncId is present the lines are
// taken from the confirmed sales order and the order is marked Invoiced.
// ExpectedSalesOrderRevision, when present alongside the SO SyncId, guards the
// conversion against a stale sales order. Absent => no revision check.
public sealed record MobileSaleRequest(
    Guid PartySyncId,
    IReadOnlyList<MobileSaleLineRequest> Lines,
    // ISO date ("YYYY-MM-DD") so the client controls the invoice date.
    DateOnly? InvoiceDate = null,
    DecimalText? BillDiscount = null,
    string PaymentMode = "Cash",
    bool IsCredit = false,
    DecimalText? PaidNowAmount = null,
    string? PlaceOfSupplyStateCode = null,
    string? Narration = null,
    // Optional, free-form.
    string? CustomerPhone = null,
    // Multi-tender payment entry. The client sends one row per tender leg when
    // splitting Cash/UPI/Card/Cheque/BankTransfer. Null = payment derived from
    // PaymentMode, IsCredit and PaidNowAmount; not null = explicit rows
    // authoritative.
    IReadOnlyList<MobileSalePaymentRequest>? Payments = null,
    // Sale-from-Sales-Order. When present, the sale is built from the sales
    // order and ConvertedSalesOrderSyncId is persisted on the sale.
    Guid? ConvertedSalesOrderSyncId = null,
    // Optimistic-concurrency token for the SO->Sale conversion.
    // Null => no check.
    long? ExpectedSalesOrderRevision = null);

// One leg of a multi-tender payment. PaymentMode is the canonical label
// (Cash / UPI / Card / Cheque / BankTransfer / Credit); the service maps it to
// its payment-mode code internally. Amount is a decimal-string (rupees).
public sealed record MobileSalePaymentRequest(
    string PaymentMode,
    DecimalText Amount);

// Server-computed preview of a posted sale — the authoritative tax breakup for the
// estimate screen. INFORMATIONAL: the client may display these values but must
// not post them; Preview persists nothing.
public sealed record MobileSalePreviewLine(
    int LineIndex,
    Guid ItemSyncId,
    string ItemName,
    string BatchNumber,
    // ISO YYYY-MM-DD on the wire.
    DateOnly? BatchExpiry,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText Mrp,
    DecimalText Taxable,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess,
    DecimalText LineTotal);
