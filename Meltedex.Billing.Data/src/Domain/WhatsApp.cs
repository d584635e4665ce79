/*
 * WhatsApp delivery: a phone number's consent to receive messages, kept apart from whether any
 * message got through, and the outbox of messages queued for the local bridge to send.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class WhatsAppConsent
{
    public int Id { get; set; }
    /// <summary>The number as the bridge dials it, digits only with the country code.</summary>
    public string NormalizedPhone { get; set; } = string.Empty;
    public int? PartyId { get; set; }
    public Party? Party { get; set; }
    public bool IsOptedIn { get; set; }
    /// <summary>Where the consent was given or withdrawn, such as the party screen.</summary>
    public string Source { get; set; } = string.Empty;
    public DateTime ChangedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

public class WhatsAppOutboxMessage : TransactionalEntity
{
    public int Id { get; set; }
    /// <summary>Unique per send request, so a repeated request queues nothing more.</summary>
    public Guid ClientRequestId { get; set; }
    public WhatsAppDocumentType DocumentType { get; set; }
    public int DocumentId { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public int? PartyId { get; set; }
    public Party? Party { get; set; }
    public string RecipientPhone { get; set; } = string.Empty;
    public string? MessageText { get; set; }
    public WhatsAppAttachmentMode AttachmentMode { get; set; }
    public string? AttachmentPath { get; set; }
    public WhatsAppOutboxStatus Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? NextAttemptAt { get; set; }
    public string? LastError { get; set; }
    public string? ProviderMessageId { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
