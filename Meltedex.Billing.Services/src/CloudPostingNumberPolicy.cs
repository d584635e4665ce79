/*
 * Checks a preassigned invoice number against a series prefix, suffix and counter width, then
 * requires its counter to be below the next number.
 */
using System;

namespace Meltedex.Billing.Services;

public static class CloudPostingNumberPolicy
{
    public static CloudPostingRefusal Validate(
        string? preassignedNumber, string prefix, string suffix, int padWidth, int nextNumber)
    {
        var shape = ValidateShape(preassignedNumber, prefix, suffix, padWidth, out var parsed);
        if (shape != CloudPostingRefusal.None)
            return shape;

        // Example with prefix "INV-", pad 4 and next 12: "INV-0011" parses to 11 and passes, while
        // "INV-0012" is refused.
        return parsed < nextNumber
            ? CloudPostingRefusal.None
            : CloudPostingRefusal.NumberNotOwnedByDevice;
    }

    public static CloudPostingRefusal ValidateShape(
        string? preassignedNumber, string? prefix, string? suffix, int padWidth, out int value)
    {
        // Every failure returns the same refusal, and value stays 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(preassignedNumber))
            return CloudPostingRefusal.NumberNotOwnedByDevice;

        string left = prefix ?? string.Empty, right = suffix ?? string.Empty;
        if (!preassignedNumber.StartsWith(left, StringComparison.Ordinal) ||
            !preassignedNumber.EndsWith(right, StringComparison.Ordinal))
            return CloudPostingRefusal.NumberNotOwnedByDevice;

        // The counter must be exactly padWidth characters, so "INV-011" with pad 4 is refused.
        int counterLength = preassignedNumber.Length - left.Length - right.Length;
        if (counterLength != padWidth)
            return CloudPostingRefusal.NumberNotOwnedByDevice;

        // Zero, negative and non-numeric counters are refused.
        if (!int.TryParse(preassignedNumber.AsSpan(left.Length, counterLength), out int parsed) ||
            parsed <= 0)
            return CloudPostingRefusal.NumberNotOwnedByDevice;

        value = parsed;
        return CloudPostingRefusal.None;
    }
}
