/*
 * Holds the criteria for finding a stored document as optional, init-only values, where an unset
 * value means that field does not narrow the search. Take defaults to 8 and Period defaults to
 * None. HasAnyCriterion is true only when one identifying value is set: a non-blank document,
 * supplier bill or challan number or party text, a positive Amount, or a Period other than None.
 * Kind, From, To and Take never count toward it. For example, a filter with Kind set and Take of 1
 * gives false, and so does one with only Amount of 0.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// The criteria an AI asks the deterministic layer to find a document
/// with. The AI understands a user's WORDING; this type carries what it
/// understood, in terms of the database's fields.
///
/// <para>A filter is a question, not an instruction: "the bill from that
/// supplier" may match nothing, one document, or several. What it does
/// with the answer belongs to its caller, not to the question.</para>
/// </summary>
public sealed record DocumentFilter
{
    /// <summary>The document kind the user named, if they named one.</summary>
    public DocumentKind? Kind { get; init; }

    /// <summary>The in-house document number, as the user gave it.</summary>
    public string? DocumentNumber { get; init; }

    /// <summary>The supplier's own bill number — printed on their invoice.</summary>
    public string? SupplierBillNumber { get; init; }

    /// <summary>The delivery challan number, when that is what they quote.</summary>
    public string? ChallanNumber { get; init; }

    /// <summary>A customer or supplier name.</summary>
    public string? PartyText { get; init; }

    /// <summary>An amount the user quoted for the document.</summary>
    public decimal? Amount { get; init; }

    /// <summary>A relative window — "last week", "this year" — in which
    /// the document is dated.</summary>
    public RelativePeriod Period { get; init; } = RelativePeriod.None;

    /// <summary>The start of an absolute date range.</summary>
    public DateTime? From { get; init; }

    /// <summary>The end of the absolute date range. See <see cref="From"/>.</summary>
    public DateTime? To { get; init; }

    /// <summary>How many matches to take at most.</summary>
    public int Take { get; init; } = 8;

    /// <summary>True when there is at least ONE criterion that says which
    /// document is being asked for — not just how many to show. A filter of
    /// "the latest bill" has none.</summary>
    public bool HasAnyCriterion =>
        !(string.IsNullOrWhiteSpace(DocumentNumber)
        && string.IsNullOrWhiteSpace(SupplierBillNumber)
        && string.IsNullOrWhiteSpace(ChallanNumber)
        && string.IsNullOrWhiteSpace(PartyText)
        && (Amount is not > 0)
        && Period == RelativePeriod.None);
}

/// <summary>
/// A relative period named in the user's words.
/// </summary>
public enum RelativePeriod
{
    /// <summary>No period in the words — no date window on the search.</summary>
    None,

    /// <summary>
    /// Every value from here down counts as a criterion in HasAnyCriterion by itself, even when all
    /// string fields are blank and Amount is unset.
    /// </summary>
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    /// <summary>
    /// These are plain names. Nothing in this enum fixes which calendar dates either financial year
    /// covers.
    /// </summary>
    ThisFinancialYear,
    LastFinancialYear,
    /// <summary>The range the user gave, From to To.</summary>
    Custom,
}
