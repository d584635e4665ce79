namespace Meltedex.Billing.Services;

/// <summary>Which side of a payment link a receipt comes from.</summary>
public enum ReceiptMoveKind
{
    /// <summary>A customer (sales) receipt linked to this bill.</summary>
    Customer,
    /// <summary>A translator-payment receipt funding this bill.</summary>
    Translator,
    /// <summary>The receipt stays with the original bill's customer; only its link to the bill is released.</summary>
    Keep,
    /// <summary>The operator's answer: the receipt moves to the customer chosen on the corrected bill.</summary>
    ReassignToSelectedCustomer,
}

/// <summary>One row in the populating grid: a receipt for the party and what it holds now.</summary>
public sealed record LinkedReceipt(
    int ReceiptId,
    string Number,
    DateTime Date,
    decimal Amount,
    decimal AllocatedToThisBill,
    string PaidBy,
    bool TransferAllowed,
    string TransferBlockedReason);

/// <summary>Input of the end-of-day judgement: the operator's decided transfers.</summary>
public sealed record ReceiptMoveInput(int ReceiptId, ReceiptMoveKind Kind);
