/*
 * Holds the settings and data records for sending billing documents to parties over a chat
 * messenger. A settings object pairs a send mode with one message template per document type,
 * seeded with defaults. Separate records carry the values that fill a template, a queued send
 * request and an outbox search filter. Template bodies use braced placeholders whose names match
 * properties of the template-values record.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed class WhatsAppMessageSettings
{
    public WhatsAppSendMode SendMode { get; set; }
    /// <summary>
    /// Each settings instance starts with its own freshly built default list, so editing one
    /// instance's templates leaves other instances unchanged.
    /// </summary>
    public List<WhatsAppTemplateSetting> Templates { get; set; } = DefaultTemplates();

    /// <summary>
    /// Builds a new list on every call, with one entry for each of the eleven document types.
    /// Reminder, PurchaseOrder and Quotation start disabled. Entries that give no attachment mode
    /// fall back to None. The Reminder body has no document number because it is addressed by
    /// customer and balance.
    /// </summary>
    public static List<WhatsAppTemplateSetting> DefaultTemplates() => new()
    {
        new(WhatsAppDocumentType.SalesInvoice, true, "Thank you for shopping with {CompanyName}. Invoice {DocumentNumber}: {Total}. Paid: {Paid}; balance: {Balance}.\nधन्यवाद। आपका बिल संलग्न है।", WhatsAppAttachmentMode.Image),
        new(WhatsAppDocumentType.PurchaseInvoice, true, "{CompanyName}: purchase bill {DocumentNumber}: {Total}. Paid: {Paid}; balance: {Balance}.\nखरीद बिल की जानकारी संलग्न है।", WhatsAppAttachmentMode.Image),
        new(WhatsAppDocumentType.SalesReturn, true, "{CompanyName}: sales return {DocumentNumber} for {Total}.\nबिक्री वापसी पर्ची संलग्न है।", WhatsAppAttachmentMode.Image),
        new(WhatsAppDocumentType.PurchaseReturn, true, "{CompanyName}: purchase return {DocumentNumber} for {Total}.\nखरीद वापसी पर्ची संलग्न है।", WhatsAppAttachmentMode.Image),
        new(WhatsAppDocumentType.Receipt, true, "{CompanyName} received {Paid}. Receipt {DocumentNumber}. Balance: {Balance}.\nभुगतान प्राप्त हुआ।", WhatsAppAttachmentMode.None),
        new(WhatsAppDocumentType.Payment, true, "{CompanyName} paid {Paid}. Payment {DocumentNumber}.\nभुगतान की जानकारी।", WhatsAppAttachmentMode.None),
        new(WhatsAppDocumentType.Reminder, false, "Hello {CustomerName}, {Balance} is pending with {CompanyName}. Please ignore if already paid.\nनमस्ते, आपका {Balance} बाकी है। भुगतान हो गया हो तो इस संदेश को अनदेखा करें।"),
        new(WhatsAppDocumentType.SalesOrder, true, "{CompanyName}: sales order {DocumentNumber} for {Total}.\nबिक्री ऑर्डर की जानकारी।"),
        new(WhatsAppDocumentType.PurchaseOrder, false, "{CompanyName}: purchase order {DocumentNumber}.\nखरीद ऑर्डर की जानकारी।"),
        new(WhatsAppDocumentType.Quotation, false, "{CompanyName}: estimate {DocumentNumber} for {Total}.\nअनुमान की जानकारी।"),
        new(WhatsAppDocumentType.DeliveryChallan, true, "{CompanyName}: delivery challan {DocumentNumber} for goods sent to you. This is not a bill.\nडिलीवरी चालान {DocumentNumber} — यह बिल नहीं है।", WhatsAppAttachmentMode.Image)
    };
}

/// <summary>
/// AttachmentMode is optional and defaults to None, so a template sends text unless a mode is
/// given.
/// </summary>
public sealed record WhatsAppTemplateSetting(
    WhatsAppDocumentType DocumentType,
    bool Enabled,
    string Body,
    WhatsAppAttachmentMode AttachmentMode = WhatsAppAttachmentMode.None);

public sealed record WhatsAppTemplateValues(
    string CompanyName, string CustomerName, string DocumentType, string DocumentNumber,
    DateTime Date, decimal Total, decimal Paid, decimal Balance);

/// <summary>
/// AttachmentPath defaults to null, matching the None default. PartyId is nullable, so a
/// request can name a phone number with no party.
/// </summary>
public sealed record WhatsAppQueueRequest(
    Guid ClientRequestId,
    WhatsAppDocumentType DocumentType,
    int DocumentId,
    string DocumentNumber,
    int? PartyId,
    string RecipientPhone,
    string MessageText,
    WhatsAppAttachmentMode AttachmentMode = WhatsAppAttachmentMode.None,
    string? AttachmentPath = null);

/// <summary>
/// Text and Status are optional and stay null unless given.
/// </summary>
public sealed record WhatsAppOutboxFilter(
    DateTime From, DateTime To, string? Text = null, WhatsAppOutboxStatus? Status = null);
