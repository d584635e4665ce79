/*
 * Routes and body caps for mobile purchases; the narration length is borrowed from
 * MobileSalesWire, so changing the sales cap changes this one too.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>Purchase action paths for the v1 mobile fleet.</summary>
public static class MobilePurchaseWire
{
    public const string PreviewPath = MobileApiWire.Prefix + "/purchases/preview";
    public const string PostPath = MobileApiWire.Prefix + "/purchases";
    public const int MaximumLines = 300;
    public const int MaximumNarrationLength =
        Meltedex.Billing.Contracts.MobileSalesWire.MaximumNarrationLength;
    public const int MaximumReferenceLength = 40;
}
