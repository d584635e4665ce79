/*
 * Choices stored on documents and registers: what a sales order row is, why goods left on a
 * challan, where an ITC reversal's figures came from, how a GSTR-2B difference was resolved, a
 * refused mobile document number, and a WhatsApp message's delivery state.
 */
namespace Meltedex.Billing.Domain;

/// <summary>What a sales order row stands for; read from its quotation and challan flags.</summary>
public enum SalesOrderKind
{
    Order = 0,
    Quotation = 1,
    DeliveryChallan = 2
}

/// <summary>Why goods left on a delivery challan.</summary>
public enum DeliveryChallanReason
{
    JobWork = 0,
    OnApproval = 1,
    Other = 2
}

/// <summary>How much of the input credit on the goods was availed.</summary>
public enum ItcAvailedStatus
{
    FullyAvailed = 0,
    PartiallyAvailed = 1
}

/// <summary>Where an ITC reversal allocation's figures came from.</summary>
public enum ItcReversalSourceType
{
    PurchaseLine = 0,
    Estimated = 1
}

/// <summary>How the user resolved a GSTR-2B difference.</summary>
public enum Gstr2bResolution
{
    None = 0,
    AskSupplierToAmend = 1,
    AcceptedInGstr3b = 2,
    ProvisionalBlock = 3
}

/// <summary>The kind of number exception a mobile device recorded.</summary>
public enum MobileDocumentNumberExceptionType
{
    Void = 0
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
