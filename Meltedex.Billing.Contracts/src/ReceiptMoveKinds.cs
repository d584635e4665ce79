/*
 * Two lowercase tokens naming non-GST receipt movements: a release or a transfer.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>The shared non-GST movement domains. Tokens remain URL-cased.</summary>
public static class ReceiptMoveKinds
{
    public const string Release = "release";
    public const string Transfer = "transfer";
}
