/*
 * Provides the default GST portal gateway, which refuses all submissions. Its status reports it as
 * unconfigured with no supported operations. Every execute call completes at once with a failed
 * result that carries only an error code and message, and it sends nothing anywhere.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Meltedex.Billing.Services;

/// <summary>Typed result of a sanctioned GST provider submission. Provider response payloads stay behind
/// the adapter so product code never depends on a vendor's wire format.</summary>
public sealed record GstGatewayResult(bool Success, string? ProviderRequestId, string? Irn,
    string? EWayBillNumber, DateTime? AcknowledgedAt, string? SignedPayload, string? ErrorCode,
    string? ErrorMessage);

/// <summary>No GST portal provider has been onboarded. This is the default, fail-closed adapter: it
/// advertises no operations and never sends data to any portal.</summary>
public sealed class UnconfiguredGstComplianceGateway : IGstComplianceGateway
{
    /// <summary>
    /// This set is shared and empty, and nothing adds to it, so the status always advertises zero
    /// operations.
    /// </summary>
    private static readonly IReadOnlySet<GstPortalOperation> None = new HashSet<GstPortalOperation>();

    public GstGatewayStatus GetStatus() => new(
        IsConfigured: false, ProviderName: "Not configured", Environment: GstPortalEnvironment.Sandbox,
        SupportedOperations: None,
        Message: "Choose and onboard a GSP or eligible direct GSTN API connection before enabling e-invoice or e-way bill submission.");

    /// <summary>
    /// The request and token are ignored. The returned task is already completed, so a caller
    /// awaiting it never observes cancellation.
    /// </summary>
    public Task<GstGatewayResult> ExecuteAsync(GstGatewayRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new GstGatewayResult(false, null, null, null, null, null,
            "GST_GATEWAY_NOT_CONFIGURED", "GST portal submission is not configured. No data was sent."));
}
