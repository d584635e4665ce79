/*
 * Shapes a lookup's answer. Each DocumentHit carries one matched document's kind, id, number,
 * date, party, amount, optional challan and supplier bill numbers, and a match quality.
 * DocumentLookup keeps the hits together with the filter they came from. Any and IsSingle are
 * worked out from the hit count alone, so three hits give Any true and IsSingle false. Rejected
 * always returns no hits and a null fallback key, so Any is false. A caller can tell a refusal
 * from an empty search only by whether RejectedReason is non-null.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>How well a hit matched the understood filter.</summary>
public enum DocumentMatchQuality
{
    /// <summary>The whole number matched.</summary>
    Exact,
    /// <summary>The words matched only part of the number.</summary>
    NumberPartial,
    /// <summary>Found by its delivery challan number.</summary>
    Challan,
    /// <summary>Found by the supplier's own bill number.</summary>
    SupplierBill,
    /// <summary>Found by the party, the amount or the period.</summary>
    PartyAmountDate,
}

/// <summary>One matching document, reported back to the conversation.</summary>
public sealed record DocumentHit(
    DocumentKind Kind,
    int Id,
    string Number,
    DateTime Date,
    string Party,
    decimal Amount,
    string? ChallanNumber,
    string? SupplierBillNumber,
    DocumentMatchQuality Quality);

/// <summary>
/// What a lookup found, and what it understood from the words that produced
/// it. Both halves matter to the caller: the hits drive the choice, and the
/// understanding is what keeps "I couldn't find one" honest — the user can
/// be told WHICH part of what they said could not be matched.
/// </summary>
/// <param name="FallbackNavigationKey">Where to send the user when the
/// lookup cannot answer, if anywhere.</param>
/// <param name="RejectedReason">Why the lookup was refused, if it was.</param>
public sealed record DocumentLookup(
    IReadOnlyList<DocumentHit> Hits,
    DocumentFilter Understood,
    string? FallbackNavigationKey,
    string? RejectedReason = null)
{
    /// <summary>True when the search found at least one document.</summary>
    public bool Any => Hits.Count > 0;

    /// <summary>True when exactly one document remains after the understood
    /// filter.</summary>
    public bool IsSingle => Hits.Count == 1;

    /// <summary>A rejected lookup: no hits, with the reason it was refused.</summary>
    public static DocumentLookup Rejected(DocumentFilter filter, string reason) =>
        new(Array.Empty<DocumentHit>(), filter, FallbackNavigationKey: null, RejectedReason: reason);
}
