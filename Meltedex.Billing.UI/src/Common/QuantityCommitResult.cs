/*
 * The outcome of Enter in a grid's quantity cell, as BillingGridKeyboard.CommitPositiveQuantity
 * reports it.
 */
namespace Meltedex.Billing.UI.Common;

public enum QuantityCommitResult
{
    /// <summary>The grid had no text editor open.</summary>
    NotEditing,
    /// <summary>The text was not a positive number; the edit stays open.</summary>
    Invalid,
    Committed,
    /// <summary>The grid's own validation refused the value.</summary>
    ValidationFailed,
}
