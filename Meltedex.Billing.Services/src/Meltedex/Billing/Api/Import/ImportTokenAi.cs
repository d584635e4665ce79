/*
 * Decides which short column values may be sent to a model, checks the model's replies and turns
 * approved decisions into cell values. TryBaseline and IsConforming settle placeholders and
 * already-valid text without a model. AiEligible gates what may be sent. IsAllowed accepts a
 * decision only for an eligible literal of its own target with an action that fits that target.
 * Apply maps an allowed decision to the replacement text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Api.Import;

/// <summary>One distinct value in a column, with how many rows carry it.</summary>
public sealed record ImportTokenOccurrence(string Literal, int Count, bool AiEligible);

/// <summary>One column under the schema target it maps to, with its distinct values.</summary>
public sealed record ImportTokenProfile(string Target, string NormalizedHeader, IReadOnlyList<ImportTokenOccurrence> Tokens);

/// <summary>One model decision, after server-side validation and rule composition.</summary>
public sealed record ImportTokenDecision(string Target, string Literal, string Action, string? Value = null);

/// <summary>Pure, provider-free rules around the token gate. Everything security- or data-critical lives
/// here: the model never decides Eligible, never chooses a target, and never bypasses validation. A false
/// rejection costs one review screen; a false acceptance poisons thousands of rows before ledgers open.</summary>
public static class ImportTokenRules
{
    /// <summary>
    /// Matched case-insensitively against trimmed text, so " N/A " counts as a placeholder.
    /// </summary>
    static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
        { "nil", "na", "n/a", "-", "--", "none", "exempt" };
    /// <summary>
    /// Only these targets accept a "zero" action, and their placeholders become "0".
    /// </summary>
    static readonly HashSet<string> NumericTargets = new(StringComparer.Ordinal)
    {
        "item.sellingPrice", "item.mrp", "item.gstRate", "item.sourceSgst", "item.sourceCgst", "item.stock",
        "item.stockValue", "item.purchasePrice", "item.batchMrp", "item.unitsPerPack", "item.openingPacks",
        "item.openingLoose", "item.reorderLevel", "item.sourceDiscount", "opening.amount", "ledger.amount",
        "ledger.debit", "ledger.credit",
    };
    /// <summary>
    /// Only these targets accept a "null" action.
    /// </summary>
    static readonly HashSet<string> NullableTargets = new(StringComparer.Ordinal)
    {
        "party.phone", "party.gstin", "party.city", "party.address", "item.barcode", "item.hsn",
        "item.unit", "item.code", "item.batchNumber", "item.expiry", "item.packName",
    };
    /// <summary>
    /// Anchored to the whole value. Each regex here has a 100 ms timeout, after which matching
    /// throws instead of returning.
    /// </summary>
    static readonly Regex Gstin = new("^\\d{2}[A-Z]{5}\\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Unanchored, so it blocks a value containing an email, a GSTIN-shaped run or exactly ten
    /// digits not touching other digits. An 11-digit run does not match this part.
    /// </summary>
    static readonly Regex ObviousIdentifier = new("[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}|\\d{2}[A-Z]{5}\\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]|(?<!\\d)\\d{10}(?!\\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Allows only letters, space separators and . / _ -, so any digit makes a literal ineligible.
    /// </summary>
    static readonly Regex LiteralShape = new("^[\\p{L}\\p{Zs}./_\\-]{1,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static bool IsNumeric(string target) => NumericTargets.Contains(target);

    public static bool IsPlaceholder(string text) => Placeholders.Contains(text.Trim());

    /// <summary>Eligible means low-risk short text, never a value that merely parses. A 10-digit all-zero
    /// phone is recognized deterministically before the generic obvious-identifier guard below can block it.</summary>
    public static bool AiEligible(string target, string literal)
    {
        var value = literal.Trim();
        // Length is checked after trimming, so whitespace-only text is never eligible.
        if (value.Length is > 64 or 0) return false;
        if (target == "party.phone" && value.Length == 10 && value.All(c => c == '0')) return true;
        // For example, "N/A" passes, while "Rs 10" fails because it contains digits.
        return !ObviousIdentifier.IsMatch(value) && LiteralShape.IsMatch(value);
    }

    /// <summary>True when an Eligible literal already resolves to a valid value and may never reach the model.</summary>
    public static bool IsConforming(string target, string text)
    {
        if (IsNumeric(target))
            return ImportDryRunService.TryNumeric(text, out var value, out _) && value >= 0;
        // An empty GSTIN counts as conforming.
        if (target == "party.gstin") return text.Length == 0 || Gstin.IsMatch(text);
        if (target == "party.phone")
        {
            var digits = new string(text.Where(char.IsDigit).ToArray());
            if (text.Length == 0) return true;
            // For example, "(022) 1234-5678" has 11 digits and only allowed characters, so it
            // conforms, while "0000000000" fails because every digit is zero.
            return digits.Length is >= 6 and <= 15
                && digits.Any(c => c != '0')
                && text.All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-');
        }
        if (target == "party.type")
            return text.Equals("customer", StringComparison.OrdinalIgnoreCase)
                || text.Equals("supplier", StringComparison.OrdinalIgnoreCase)
                || text.Equals("both", StringComparison.OrdinalIgnoreCase);
        // Targets without a rule above always conform.
        return true;
    }

    /// <summary>A decision is allowed only for a profile's eligible literal, only with its real target, and —
    /// crucially — only when the action is safe for that target. Zeroing an identity digit, nulling a required
    /// long-form field, or enum-mapping a non-enum is rejected here, before anyone applies it.</summary>
    public static bool IsAllowed(ImportTokenDecision decision, IReadOnlyList<ImportTokenProfile> profiles)
    {
        // Checked on the untrimmed literal, so padding counts toward the 64-character limit.
        if (decision.Literal.Length is > 64 or 0) return false;
        // Eligibility is worked out again from the literal instead of trusting the stored flag.
        // The literal must match case-insensitively within a profile of the decision's own target.
        if (!profiles.Any(p => p.Target == decision.Target
            && p.Tokens.Any(t => t.AiEligible && AiEligible(p.Target, t.Literal)
                && t.Literal.Equals(decision.Literal, StringComparison.OrdinalIgnoreCase)))) return false;
        // Action names match case-sensitively, unknown actions are rejected, and only "enum" may
        // carry a value. For example, "Cust" on party.type can map to "customer".
        // "flag_for_review" is allowed for any target.
        return decision.Action switch
        {
            "zero" => IsNumeric(decision.Target) && decision.Value is null,
            "null" => NullableTargets.Contains(decision.Target) && decision.Value is null,
            "enum" => decision.Target == "party.type" && decision.Value is "customer" or "supplier" or "both",
            "flag_for_review" => decision.Value is null,
            _ => false,
        };
    }

    /// <summary>The same deterministic placeholders live import already zeros or nulls, handled before the
    /// model is consulted at all — so an "N/A" never spends a request.</summary>
    public static bool TryBaseline(string target, string raw, out string value, out string? token)
    {
        // The value is trimmed even when false is returned, so callers get trimmed text either
        // way.
        token = null; value = raw.Trim();
        if (!IsPlaceholder(value)) return false;
        // For example, " N/A " gives the token "n/a" and the value "0" for item.mrp, or "" for
        // party.city.
        token = value.ToLowerInvariant();
        value = IsNumeric(target) ? "0" : "";
        return true;
    }

    /// <summary>
    /// Returns null for "flag_for_review" and for any unknown action.
    /// </summary>
    public static string? Apply(ImportTokenDecision decision) => decision.Action switch
    {
        "zero" => "0",
        "null" => "",
        "enum" => decision.Value,
        _ => null,
    };
}
