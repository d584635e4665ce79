namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// What from where we asked for a money entry, handed to it when it opens.
/// Construction carries a party and an amount, so its screen knows them
/// from the first paint.
/// </summary>
public sealed record MoneyEntryPrefill(int LedgerId, decimal? SuggestedAmount = null, int? InvoiceId = null);
