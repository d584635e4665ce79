/*
 * The contract of the local WhatsApp connector, and the states and send modes the messaging
 * service works with. A connector reports one connection state; a firm's send mode decides whether
 * a saved bill is messaged by itself, only on request, or not at all.
 */
namespace Meltedex.Billing.Services;

public interface IWhatsAppBridgeClient
{
    Task<WhatsAppBridgeStatus> ConnectAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppBridgeStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppBridgeSendResult> SendAsync(WhatsAppBridgeSendRequest request, CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}

/// <summary>Where the link to WhatsApp stands; the connector sends these names.</summary>
public enum WhatsAppConnectionState
{
    /// <summary>No linked session, or no connector running.</summary>
    Disconnected,
    Connecting,
    /// <summary>Waiting for the phone to scan the QR code.</summary>
    NeedsQrScan,
    Connected,
    Error,
}

/// <summary>How a firm sends transaction messages.</summary>
public enum WhatsAppSendMode
{
    /// <summary>Sent only when someone sends one.</summary>
    ManualOnly,
    /// <summary>Sent by itself after a bill is saved, with the attachment its template names.</summary>
    AutoAttachConfiguredPdf,
    /// <summary>An older setting that sent the text alone; the settings screen reads it as the attach mode.</summary>
    AutoSendMessageOnly,
    /// <summary>An older setting, read back as the automatic mode.</summary>
    AskEachTime,
    /// <summary>No message is queued at all.</summary>
    Off,
}
