/*
 * Holds what the post-save send page needs about one document, and lets that page ask the host to
 * close it.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The popup page shown after invoice / sales-return / purchase save.
/// </summary>
public sealed record WhatsAppSendContext(
    WhatsAppDocumentType DocumentType,
    int DocumentId,
    string DocumentNumber,
    int? PartyId,
    string CustomerName,
    string SuggestedPhone,
    string SuggestedMessage,
    decimal Total,
    string PdfPath);

public sealed class WhatsAppSendBridge
{
    /// <summary>
    /// Carries the flag given to Close, so the host knows whether sending happened.
    /// </summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Close the dedicated send page.</summary>
    public void Close(bool sent) => CloseRequested?.Invoke(sent);
}
