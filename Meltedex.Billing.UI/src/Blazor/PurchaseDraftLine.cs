namespace Meltedex.Billing.UI.Blazor;

/// <summary>One line of a reviewable purchase draft.</summary>
public sealed record PurchaseDraftLine(string? ItemReference, decimal Quantity, decimal Rate);
