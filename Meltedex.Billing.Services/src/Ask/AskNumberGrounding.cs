/*
 * Rejects any numeric filter value in a generated plan that cannot be traced to the user's
 * question. Ungrounded first asks NumbersIn for every figure the question states, including
 * multiplied forms, and collects the field and value pairs held by the previous plan's numeric
 * filters. It then walks each step's filters. A number passes if the question states it, if the
 * previous plan held the same value under the same field, or if it is a calculation constant for
 * that field. Otherwise the filter is reported with its JSON path, and string-valued filters are
 * never examined.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// ***THE GUARDRAIL EXTENDED TO THE COMPOSER: EVERY NUMBER THE COMPOSER STATES
/// MUST SIT IN THE QUESTION, OR IN WHAT THAT QUESTION RESOLVED TO, OR BE A CALCULATION CONSTANT.***
///
/// <para><b>WHY A VALIDATOR IS THE GUARDRAIL AND A PROMPT IS NOT.</b> A model emits JSON, and JSON
/// is a string, so a number in it is the same KIND of thing whether the user meant it or the model
/// supplied it. "5 lakh" comes out as <c>500000</c> and the schema passes it: a filter may carry a
/// number, and "more than 500" is a filter someone wrote. Every rule the contract can state is one
/// the model can satisfy and still be wrong, and the drill down that follows it descends into the
/// wrong population — it computes something the firm never asked, which is worse than no answer. The
/// prompt completes the string, so the prompt cannot stop the string.</para>
///
/// <para><b>THE GROUND IS THE QUESTION, OR THE MEMORY.</b> A step's filters are read back out of its
/// <c>previousStep</c>, so a number can also arrive by being copied forward unchanged: a number the
/// previous plan held under the same field passes.</para>
///
/// <para><b>A NUMBER IS A TOKEN, NOT A REGULAR EXPRESSION OVER THE QUESTION.</b> <c>90+</c> is a
/// bucket and <c>31-60</c> is a range; found as <c>regex(90)</c> / <c>regex(60)</c> they are not
/// there, and the prompt has to carry the subtlety — which an adapter is free to drop, and a finetune
/// did. Found as tokens they are the number the user wrote, and grounding needs no further rule for
/// them. A question contains no <c>90+</c> — a step's filters hold the string, and the response is
/// parsed JSON, read field by field and never assigned over the text.</para>
///
/// <para><b>A NUMBER AND A MULTIPLIER IN CODE, NEVER IN PROSE.</b> <c>5 lakh</c> reaches a filter as
/// <c>500000</c> — the multiplication is arithmetic, and a string that asks for it contains a digit
/// and no multiplication at all, so its value never grounds and every question naming it fails. A
/// multiple of a number the question already states grounds with the same multiplier, because 2023
/// grounds and <c>2023 lakh</c> is no more wrong than a number you are not asking about.</para>
/// </summary>
public static class AskNumberGrounding
{
    /// <summary>
    /// Every issue raised here carries this code, so a caller can tell grounding failures apart
    /// from other plan issues.
    /// </summary>
    public const string Code = "value_not_in_question";

    /// <remarks>
    /// Indian grouping and Indian and Western multipliers are both read — <c>5,00,000</c>,
    /// <c>1,000 crore</c>, <c>5k</c>. Matching <c>lac</c> and not only <c>lakh</c> keeps either
    /// spelling grounded.
    /// </remarks>
    private static readonly Regex Amount = new(
        @"(?<![\p{L}\d.])(\d+(?:\.\d+)?)\s*(lakhs?|lacs?|crores?|cr|k|hazaa?r|thousand|hundred|sau)?(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Applied to the raw question, since digit commas do not affect these words. The letter
    /// lookarounds stop matches inside longer words, so "nil" inside "fennil" or "zero" inside
    /// "zeroth" does not ground 0.
    /// </summary>
    private static readonly Regex Zero = new(@"(?<!\p{L})(zero|shunya|nil)(?!\p{L})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A constant the calculator closes a ratio with, exempt with the field that carries it because
    /// the memory copies that environment forward. <c>change</c>'s missing half is 0 — a percentage
    /// half means no change and an amount half means none — and 0 belongs to nothing the user named.
    /// </summary>
    /// <remarks>A constant resolves through the FIELD and outlives the slot it closes: a field sits on
    /// more than one dataset (<c>change</c> ratios filter both line tables) and is exempt on each.</remarks>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<decimal>> CalculationConstants =
        new Dictionary<string, IReadOnlySet<decimal>>(StringComparer.Ordinal)
        {
            ["change"] = (IReadOnlySet<decimal>)new HashSet<decimal> { 0m },
        };

    /// <summary>
    /// Returns an empty list when the plan is fully grounded or has no steps.
    /// </summary>
    public static IReadOnlyList<AskIssue> Ungrounded(AskPlan plan, string question, AskPlan? previous)
    {
        var grounded = NumbersIn(question);
        // Memory is keyed by field as well as value, so a 500 that the previous plan held under
        // amount does not ground a 500 under quantity.
        var inMemory = (previous?.Steps ?? []).SelectMany(s => s.Filters ?? [])
            .Where(f => f.Value?.ValueKind == JsonValueKind.Number)
            .Select(f => (Field: f.Field ?? "", Value: f.Value!.Value.GetDecimal()))
            .ToHashSet();
        var issues = new List<AskIssue>();
        var steps = plan.Steps ?? [];
        for (var s = 0; s < steps.Count; s++)
        {
            var filters = steps[s].Filters ?? [];
            for (var f = 0; f < filters.Count; f++)
            {
                // Only JSON numbers are checked. Strings such as "90+" or an id pass through
                // untouched, which is why bucket and range values never need grounding.
                if (filters[f].Value is not { ValueKind: JsonValueKind.Number } value) continue;
                // Decimal equality ignores scale, so a plan value of 500000.00 still matches the
                // 500000 the question produced.
                var number = value.GetDecimal();
                var field = filters[f].Field ?? "";
                // The question check is field-blind: a figure stated anywhere in the question
                // grounds the same figure under any field.
                if (grounded.Contains(number) || inMemory.Contains((field, number))) continue;
                // Constants are looked up by field name, so 0 is exempt under change on either
                // line table but still has to be stated by the user under amount.
                if (CalculationConstants.TryGetValue(field, out var constants) && constants.Contains(number)) continue;
                // The path points at the exact value, for example steps[1].filters[0].value,
                // letting the caller locate the offending filter.
                issues.Add(new AskIssue(Code, $"steps[{s}].filters[{f}].value"));
            }
        }
        return issues;
    }

    /// <summary>
    /// The defined values a question may state: each number it states on its own, each multiplier times
    /// the number before it, and zero when the question names it in words. <c>5</c> earns only 5, and
    /// <c>5 lakh</c> earns 5 and 500000 — so no figure in an unasked question resembles one the user said.
    /// </summary>
    public static IReadOnlySet<decimal> NumbersIn(string question)
    {
        // Strips commas only when a digit sits on both sides, so "5,00,000" becomes 500000 and
        // "1,000 crore" becomes "1000 crore". A comma followed by a space is left in place and
        // still separates two numbers.
        var cleaned = Regex.Replace(question, @"(?<=\d),(?=\d)", "");
        var found = new HashSet<decimal>();
        foreach (Match match in Amount.Matches(cleaned))
        {
            // Group 1 holds the digits alone, so in "2.5 cr" this parses 2.5, which is added
            // before the multiplier is applied.
            if (!decimal.TryParse(match.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var digits)) continue;
            found.Add(digits);
            // The unit is lowered because the regex matches case-insensitively. "Lakh" and "LAC"
            // therefore land on the same branch, and a number without a unit falls through to 1.
            var multiplier = match.Groups[2].Value.ToLowerInvariant() switch
            {
                "lakh" or "lacs" or "lakhs" or "lac" => 100_000m,
                "crore" or "crores" or "cr" => 10_000_000m,
                "hazar" or "hazaar" or "k" or "thousand" => 1_000m,
                "sau" or "hundred" => 100m,
                _ => 1m,
            };
            // For "2.5 cr" this adds 25000000 alongside 2.5. Without a unit it re-adds the bare
            // number, and the set absorbs the duplicate.
            found.Add(digits * multiplier);
        }
        // Zero counts only when written as a word. A digit 0 in the question is already captured
        // by the Amount pattern.
        if (Zero.IsMatch(question)) found.Add(0);
        return found;
    }
}
