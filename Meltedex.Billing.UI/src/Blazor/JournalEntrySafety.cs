namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Helps a journal detail page decide how to handle "back" and the reset/discard confirm:
/// warn only when something was actually entered.
/// </summary>
public static class JournalEntrySafety
{
    /// <summary>True when the user has entered anything worth losing: a ledger, a non-zero
    /// debit or credit, or a non-blank narration.</summary>
    public static bool HasContent(int ledgerId, decimal debit, decimal credit, string? narration)
        => ledgerId > 0
           || debit != 0
           || credit != 0
           || !string.IsNullOrWhiteSpace(narration);

    /// <summary>True when the entry has a ledger plus an amount on exactly one side.</summary>
    public static bool IsComplete(int ledgerId, decimal debit, decimal credit)
        => ledgerId > 0 && (debit > 0 ^ credit > 0);
}
