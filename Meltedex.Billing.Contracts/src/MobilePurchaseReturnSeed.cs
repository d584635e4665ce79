/*
 * Declares a positional record that bundles one supplier invoice's return data, with its
 * returnable lines, into a single value.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts
{
    /// <summary>
    /// Record equality compares Lines by list reference rather than by contents, and a
    /// with-expression copy shares that same list.
    /// </summary>
    public sealed record MobilePurchaseReturnSeed(
        Guid OriginalInvoiceSyncId,
        string OriginalInvoiceNumber,
        DateOnly OriginalInvoiceDate,
        Guid PartySyncId,
        string PartyName,
        string? PartyGstin,
        string PlaceOfSupplyStateCode,
        int TaxType,
        int GstScheme,
        bool IsInputTaxCreditEligible,
        DecimalText OutstandingAmount,
        bool IsFullyReturned,
        IReadOnlyList<MobilePurchaseReturnSeedLine> Lines);
}
