/*
 * Choices stored on documents and registers: what a sales order row is, where an ITC reversal's
 * figures came from, and the kind of a refused mobile document number.
 */
namespace Meltedex.Billing.Domain;

/// <summary>What a sales order row stands for; read from its quotation and challan flags.</summary>
public enum SalesOrderKind
{
    Order = 0,
    Quotation = 1,
    DeliveryChallan = 2
}



/// <summary>Where an ITC reversal allocation's figures came from.</summary>
public enum ItcReversalSourceType
{
    PurchaseLine = 0,
    Estimated = 1
}


/// <summary>The kind of number exception a mobile device recorded.</summary>
public enum MobileDocumentNumberExceptionType
{
    Void = 0
}

