/*
 * Returned after a supplier purchase invoice is posted, carrying its totals, the paid and
 * outstanding amounts and its input-tax-credit eligibility.
 */
using System;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record MobilePurchasePostedResponse(
    Guid DocumentSyncId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    string PartyName,
    string SupplierInvoiceNumber,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText AmountPaid,
    DecimalText AmountOutstanding,
    bool IsInputTaxCreditEligible,
    bool AlreadyApplied);
