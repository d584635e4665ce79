/*
 * The seam through which GST documents would reach the GST portal through a GST suvidha provider:
 * GetStatus tells the screens whether a provider is set up, in which portal environment and for
 * which operations; ExecuteAsync sends one request. The default, UnconfiguredGstComplianceGateway,
 * sends nothing.
 */
namespace Meltedex.Billing.Services;

public interface IGstComplianceGateway
{
    GstGatewayStatus GetStatus();

    Task<GstGatewayResult> ExecuteAsync(GstGatewayRequest request, CancellationToken cancellationToken = default);
}

/// <summary>What a request asks the portal to do: an e-invoice or an e-way bill.</summary>
public enum GstPortalOperation
{
    EInvoice,
    EwayBill
}

/// <summary>The portal a provider talks to: the sandbox, or the live portal.</summary>
public enum GstPortalEnvironment
{
    Sandbox,
    Production
}
