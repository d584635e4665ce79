/*
 * Checks the text typed into a grid's quantity editor before letting the grid commit it, so a bad
 * quantity keeps the editor open instead of reaching the row.
 */
using System.Globalization;

namespace Meltedex.Billing.UI.Common;

/// <summary>Interprets Enter in the Qty cell of a billing/return grid.</summary>
public static class BillingGridKeyboard
{
    /// <summary>Validates the quantity editor and, only after success, commits it.</summary>
    public static QuantityCommitResult CommitPositiveQuantity(DataGridView grid)
    {
        if (grid.EditingControl is not TextBox text)
        {
            return QuantityCommitResult.NotEditing;
        }

        // An empty cell becomes 1 and is committed. Otherwise the trimmed text must parse as a
        // positive number in the current culture, so 0, -2 or abc return Invalid without ending
        // the edit.
        var raw = text.Text.Trim();
        if (raw.Length == 0)
        {
            text.Text = "1";
        }
        else if (!decimal.TryParse(
            raw,
            NumberStyles.Number,
            CultureInfo.CurrentCulture,
            out var quantity) || quantity <= 0)
        {
            return QuantityCommitResult.Invalid;
        }

        return grid.EndEdit()
            ? QuantityCommitResult.Committed
            : QuantityCommitResult.ValidationFailed;
    }
}
