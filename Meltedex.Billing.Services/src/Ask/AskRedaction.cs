/*
 * Swaps the record names it recognises in an outgoing question, and in the previous plan sent with
 * it, for numbered placeholders, then swaps them back in the plan that returns. Redact builds a
 * term list from the vocabulary, hides each term in turn, and returns the changed input with a
 * placeholder-to-name map. Restore takes that map and the returned plan. Both go through Map,
 * which runs one string function over every filter mention and mention list in a plan.
 */
namespace Meltedex.Billing.Services.Ask;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

// What gets sent to the model when a question has to leave the machine.
//
// Names Meltedex recognises from the records - customers, suppliers, staff, items
// and the like - are replaced with numbered placeholders before sending, and put
// back into the plan that comes back. Everything else is sent as typed, which is
// what the disclosure this sits behind says.
//
// Longest names first, so a longer name is not cut up by a shorter one inside it.
public static class AskRedaction
{
    public const string Disclosure =
        "Questions Meltedex's own rules cannot read are sent to our AI providers to be understood. "
        + "Before sending, the names of your customers, suppliers, staff and items that Meltedex recognises from your records are replaced with placeholders. "
        + "Anything else you type is sent as typed - including a name Meltedex does not recognise, numbers, amounts, dates and bill numbers. "
        + "This reduces what is shared, but it does not make your questions anonymous. "
        + "Figures from your books are never sent; reports run on your own books.";

    /// <summary>
    /// Matches only the tags Tag can produce followed by at least one digit, such as [PARTY2]; a
    /// bracketed text with any other tag is never restored.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\[(PARTY|STAFF|ITEM|CATEGORY|EXPENSE|ACCOUNT|BATCH|NAME)\d+\]",
        RegexOptions.CultureInvariant);

    private static string Tag(AskEntityKind kind) => kind switch
    {
        AskEntityKind.Party or AskEntityKind.Customer or AskEntityKind.Supplier => "PARTY",
        AskEntityKind.User => "STAFF",
        AskEntityKind.Item => "ITEM",
        AskEntityKind.Category => "CATEGORY",
        AskEntityKind.ExpenseHead => "EXPENSE",
        AskEntityKind.Account => "ACCOUNT",
        AskEntityKind.Batch => "BATCH",
        _ => "NAME",
    };

    // What may also be found by its single words, not only as the whole name.
    private static bool ByWord(AskEntityKind kind) =>
        kind is AskEntityKind.Party or AskEntityKind.Customer or AskEntityKind.Supplier
            or AskEntityKind.User or AskEntityKind.Item;

    /// <summary>
    /// Because &amp;&amp; binds before ||, a term containing a space is kept whenever it has three
    /// or more characters. A single word must also not be a business word and not be made only of
    /// digits, commas and dots. DistinctBy keeps the spelling and kind of the first
    /// case-insensitive duplicate. The length sort means "Oak Lane" is replaced before "Lane" or
    /// "Oak".
    /// </summary>
    public static AskRedacted Redact(AskInterpreterInput input, AskVocabulary vocabulary)
    {
        // Each name as a whole, and for the kinds that allow it, its words too.
        // Short words, business words and bare numbers are left alone.
        var terms = vocabulary.Entries
            .SelectMany(e => new[] { (Text: e.Name.Trim(), Kind: e.Kind) }
                .Concat(ByWord(e.Kind)
                    ? e.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(w => (Text: w, Kind: e.Kind))
                    : Array.Empty<(string Text, AskEntityKind Kind)>()))
            .Where(t => t.Text.Length >= 3 && (t.Text.Contains(' ') || !RulesInterpreter.IsBusinessWord(t.Text)
                && !t.Text.All(c => char.IsDigit(c) || c == ',' || c == '.')))
            .DistinctBy(t => t.Text.ToLowerInvariant())
            .OrderByDescending(t => t.Text.Length)
            .ToList();

        // Keyed case-insensitively on the matched text, so "oak lane" and "Oak Lane" share one
        // placeholder, while originals keeps the spelling seen first.
        var byText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // One running count per tag, so the first party becomes [PARTY1] and the second [PARTY2],
        // while staff are counted separately from [STAFF1].
        var counters = new Dictionary<string, int>(StringComparer.Ordinal);
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);

        string Hide(string text)
        {
            foreach (var (term, kind) in terms)
            {
                // The lookarounds need a non-letter, non-digit on both sides, so a term never
                // matches inside a longer word. They also keep later, shorter terms out of earlier
                // placeholders, because in [PARTY1] the tag is followed by a digit.
                text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])",
                    m =>
                    {
                        if (!byText.TryGetValue(m.Value, out var placeholder))
                        {
                            var tag = Tag(kind);
                            counters[tag] = counters.GetValueOrDefault(tag) + 1;
                            placeholder = $"[{tag}{counters[tag]}]";
                            byText[m.Value] = placeholder;
                            originals[placeholder] = m.Value;
                        }

                        return placeholder;
                    }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            return text;
        }

        // The question and the previous plan go through the same Hide, so a name found in both
        // gets the same placeholder and the counters keep climbing across them.
        var question = Hide(input.Question);

        AskPlan? previous = input.Previous is null
            ? null
            : Map(input.Previous, Hide);

        return new AskRedacted(input with { Question = question, Previous = previous }, originals);
    }

    // What came back as a placeholder gets the real word before the plan
    // leaves here.
    public static AskPlan Restore(AskPlan plan, IReadOnlyDictionary<string, string> originals)
    {
        static string Replace(string text, IReadOnlyDictionary<string, string> originals) =>
            Placeholder.Replace(text, m => originals.TryGetValue(m.Value, out var original) ? original : m.Value);

        // With nothing hidden, the very plan passed in is returned as is; otherwise a placeholder
        // missing from the map stays as it came back.
        return originals.Count == 0
            ? plan
            : Map(plan, text => Replace(text, originals));
    }

    // True for a piece of text that still carries a placeholder.
    public static bool HasPlaceholder(string text) => Placeholder.IsMatch(text);

    // The plan's own words, put through one function and put back as a plan -
    // redacting on the way out and restoring on the way in are the same walk.
    private static AskPlan Map(AskPlan plan, Func<string, string> change)
    {
        // Only filter mentions and the seven mention lists change, amounts and document numbers
        // included; the with expression copies every other field, and null steps, filters,
        // mentions or lists stay null.
        return plan with
        {
            Steps = plan.Steps?.Select(s => s with { Filters = s.Filters?.Select(Filter).ToList() }).ToList(),
            Mentions = plan.Mentions is null ? null : plan.Mentions with
            {
                Parties = Values(plan.Mentions.Parties),
                Items = Values(plan.Mentions.Items),
                Documents = Values(plan.Mentions.Documents),
                Amounts = Values(plan.Mentions.Amounts),
                ExpenseHeads = Values(plan.Mentions.ExpenseHeads),
                Categories = Values(plan.Mentions.Categories),
                Users = Values(plan.Mentions.Users),
            },
        };

        IReadOnlyList<string>? Values(IReadOnlyList<string>? values) => values?.Select(change).ToList();

        AskFilter Filter(AskFilter f) => f.Mention is null ? f : f with { Mention = change(f.Mention) };
    }
}

// What is sent, and what to change back.
public sealed record AskRedacted(AskInterpreterInput Input, IReadOnlyDictionary<string, string> Originals);
