/*
 * The shop-wide choices the helpers and screens label: the kind of business, how an item's pieces
 * are tracked and where each piece stands and has been, why stock was adjusted, and which document
 * a WhatsApp message carries, how, and whether it got through.
 */
namespace Meltedex.Billing.Core;

/// <summary>The kind of shop a firm runs; it picks default units, categories and wording.</summary>
public enum BusinessType
{
    Retail = 0,
    Pharmacy = 1,
    Kirana = 2,
    Stationery = 3,
    Hardware = 4,
    Garment = 5,
    Electronics = 6
}

/// <summary>Whether each piece of an item is tracked by its own number.</summary>
public enum SerialTracking
{
    None = 0,
    Serial = 1,
    Imei = 2
}

/// <summary>Why a stock adjustment was made.</summary>
public enum StockAdjustmentReason
{
    PhysicalCount = 0,
    Breakage = 1,
    Expiry = 2,
    Theft = 3,
    WriteOff = 4,
    SampleOrGift = 5,
    Correction = 6,
    Other = 7
}

/// <summary>The document a WhatsApp message is about.</summary>
public enum WhatsAppDocumentType
{
    SalesInvoice = 0,
    PurchaseInvoice = 1,
    SalesReturn = 2,
    PurchaseReturn = 3,
    Receipt = 4,
    Payment = 5,
    Reminder = 6,
    SalesOrder = 7,
    PurchaseOrder = 8,
    Quotation = 9,
    DeliveryChallan = 10
}

/// <summary>What goes with a WhatsApp message besides its text.</summary>
public enum WhatsAppAttachmentMode
{
    None = 0,
    Pdf = 1,
    Image = 2
}

/// <summary>Where one tracked piece stands.</summary>
public enum SerialStatus
{
    InStock = 0,
    Sold = 1,
    ReturnedToSupplier = 2,
    Removed = 3
}

/// <summary>One step in a tracked piece's story.</summary>
public enum SerialMovementKind
{
    Opening = 0,
    Purchase = 1,
    Sold = 2,
    SalesReturn = 3,
    PurchaseReturn = 4,
    SaleCancelled = 5,
    PurchaseVoided = 6,
    ReturnReversal = 7,
    CancelledDocument = 8,
    RecoveredFromShop = 9,
    AdjustmentOut = 10,
    TrackingOff = 11,
    Association = 12
}

/// <summary>The delivery state of one queued WhatsApp message.</summary>
public enum WhatsAppOutboxStatus
{
    Queued = 0,
    Sending = 1,
    Sent = 2,
    Failed = 3,
    SkippedNoConsent = 4
}
