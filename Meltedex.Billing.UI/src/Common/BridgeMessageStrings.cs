/*
 * The shell's fixed wording about the WhatsApp connector.
 */
namespace Meltedex.Billing.UI.Common;

internal static class BridgeMessageStrings
{
    /// <summary>The title of the window the top bar's WhatsApp pill opens.</summary>
    public const string MessageStatusTip = "WhatsApp messages · व्हाट्सऐप संदेश";
}
