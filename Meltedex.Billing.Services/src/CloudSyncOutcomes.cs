/*
 * The small vocabularies of the cloud sync: how far a document that another device may change got
 * on its way to the cloud, which write a live cloud firm cannot take yet, what applying one
 * inbound change did, which kind of document a locked-period change touches, and the tone of the
 * dashboard's cloud-copy item.
 */
namespace Meltedex.Billing.Services;

/// <summary>How far a bill got on its way to the cloud, read from the feed and the outbox.</summary>
public enum CloudDocumentArrival
{
    /// <summary>The cloud has it.</summary>
    Accepted,
    /// <summary>Queued or sending; the cloud has not answered yet.</summary>
    OnItsWay,
    /// <summary>It came over with the opening copy and has no stream of its own.</summary>
    OpeningHistory,
    /// <summary>The cloud refused it.</summary>
    Refused,
}

/// <summary>A write a live cloud firm does not take from this PC yet.</summary>
public enum CloudUnsupportedWrite
{
    Expense,
    ItcReversal,
    MasterDeletion,
    Production,
    SampleData,
    StockAdjustment,
    StockCount,
    YearEnd,
}

/// <summary>What applying one inbound change did.</summary>
public enum CloudInboundApplyOutcome
{
    Applied,
    AlreadyPresent,
    Deferred,
    DependencyMissing,
    Conflict,
    Rejected,
}

/// <summary>The kind of document a change in a locked period touches.</summary>
public enum CloudLockedDocument
{
    SalesInvoice,
    PurchaseInvoice,
    CreditNote,
    DebitNote,
    Receipt,
    Payment,
    Journal,
    Expense,
    ExpensePayment,
}

/// <summary>The tone of the dashboard's cloud-copy item.</summary>
public enum CloudCopyTone
{
    Ready,
    NeedsSetup,
    NeedsAttention,
}
