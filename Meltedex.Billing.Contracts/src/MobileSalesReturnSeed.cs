using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Seed payload for the mobile SalesReturn "seed-from-invoice" flow. It
/// carries the original invoice's identity, the party and its tax details,
/// the GST settings, the bill discount, the outstanding amount, whether the
/// invoice is already fully returned, and the lines to seed the new return with.
/// </summary>
public sealed record MobileSalesReturnSeed(
    Guid OriginalInvoiceSyncId,
    string OriginalInvoiceNumber,
    DateOnly OriginalInvoiceDate,
    Guid PartySyncId,
    string PartyName,
    string PartyGstin,
    string PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    int CompositionCategory,
    DecimalText BillDiscount,
    DecimalText OutstandingAmount,
    bool IsFullyReturned,
    IReadOnlyList<MobileSalesReturnSeedLine> Lines);
