/*
 * Records carry a connection status, a send request and a send result between the billing code and
 * a chat connector, and the client class here answers every call without contacting anything. Each
 * status call returns one shared Disconnected status with its error text, every send fails with
 * that same text, and logout completes at once.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record WhatsAppBridgeStatus(
    WhatsAppConnectionState State,
    string? ConnectedPhone = null,
    string? QrDataUrl = null,
    string? Error = null)
{
    /// <summary>One sentence on this state for the person at the shop: the error when there is one.</summary>
    public string Detail => Error ?? State switch
    {
        WhatsAppConnectionState.Connected => "WhatsApp is connected" + (ConnectedPhone is { Length: > 0 } phone ? " as " + phone : "") + ". Bills can be sent.",
        WhatsAppConnectionState.Connecting => "WhatsApp is connecting…",
        WhatsAppConnectionState.NeedsQrScan => "Scan the QR code in Settings > Transaction Messages with the shop's phone.",
        _ => "WhatsApp is not connected. Connect it in Settings > Transaction Messages.",
    };
}

public sealed record WhatsAppBridgeSendRequest(
    string RecipientPhone,
    string? MessageText,
    string? AttachmentPath,
    string ClientRequestId,
    string? AttachmentFileName = null);

/// <summary>
/// IsTransient defaults to true, so a failure built without naming it counts as transient.
/// </summary>
public sealed record WhatsAppBridgeSendResult(
    bool Success,
    string? MessageId = null,
    string? Error = null,
    bool IsTransient = true);

public sealed class UnavailableWhatsAppBridgeClient : IWhatsAppBridgeClient
{
    /// <summary>
    /// Static, so every caller receives the same status instance.
    /// </summary>
    private static readonly WhatsAppBridgeStatus Status = new(
        WhatsAppConnectionState.Disconnected,
        Error: "The local WhatsApp connector is not running.");

    public Task<WhatsAppBridgeStatus> ConnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(Status);

    public Task<WhatsAppBridgeStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(Status);

    /// <summary>
    /// Success is false, the error reuses the status text, and the failure is flagged transient
    /// rather than permanent.
    /// </summary>
    public Task<WhatsAppBridgeSendResult> SendAsync(WhatsAppBridgeSendRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new WhatsAppBridgeSendResult(false, null, Status.Error, true));

    public Task LogoutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
