/*
 * Pairs a payment mode with an amount; lists of these make up a split payment.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// One tender of a multi-part payment on an invoice: which medium and how much.
/// </summary>
public class PaymentPartInput
{
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The tender's reference and note as a saved bill holds them, so a correction carries them on.
    /// </summary>
    public string? LedgerReference { get; set; }
    public string? Notes { get; set; }
}
