/*
 * Holds what a printed payment shows, and the reference and narration may be null.
 */
namespace Meltedex.Billing.UI.Blazor;

public sealed record PaymentPrintInfo(string Number, DateTime Date, string Party, decimal Amount, string Mode, string? RefNo, string? Narration);
