/*
 * Declares the gateway contract for sending invoices and e-way bills to the GST portal. It also
 * declares the status and request records exchanged with an implementation. Callers can read
 * GetStatus to see whether a provider is configured and which operations it supports before
 * submitting.
 */
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Sandbox-only integration point for GST-portal electronic invoicing and e-way bills.
/// Implementations must never be pointed at production without a completed GST product checklist.
/// </summary>
public interface IGstPortalGateway
{
    GstGatewayStatus GetStatus();

    Task<GstGatewayResult> SubmitInvoiceAsync(
        SalesInvoice invoice,
        GstPortalEnvironment economicEnvironment,
        CancellationToken cancellationToken = default);

    Task<GstGatewayResult> SubmitEwayBillAsync(
        SalesInvoice invoice,
        GstPortalEnvironment economicEnvironment,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Describes the configured provider, its portal environment, the operations it supports, and a
/// message for the caller.
/// </summary>
public sealed record GstGatewayStatus(
    bool IsConfigured,
    string ProviderName,
    GstPortalEnvironment Environment,
    IReadOnlySet<GstPortalOperation> SupportedOperations,
    string Message);

/// <summary>
/// IdempotencyKey is optional, and so is the payload.
/// </summary>
public sealed record GstGatewayRequest(
    GstPortalOperation Operation,
    string SupplierGstin,
    string DocumentNumber,
    DateTime DocumentDate,
    string SchemaVersion,
    string? PayloadJson,
    string? IdempotencyKey);
