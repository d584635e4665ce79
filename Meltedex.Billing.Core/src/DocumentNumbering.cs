/*
 * Normalises document numbers by uppercasing them and removing spaces, hyphens, slashes, dots and
 * underscores. It splits a number into head, counter and tail using configured series shapes, or
 * else its trailing digits, and matches a typed number to a stored one.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Core;

/// The parts of a document number: the head before its counter, the counter itself, and the tail
/// after it.
public sealed record DocumentNumberParts(string Head, long Counter, string Tail);

public sealed record DocumentSeriesShape(string Prefix, string Suffix);

/// Document numbers are written differently depending on who types them; this is the one place the
/// different written forms are taken apart so every screen reads and compares them the same.
public static class DocumentNumbering
{
    static readonly Regex Separators = new(@"[\s\-/._]", RegexOptions.Compiled);
    static readonly Regex TrailingCounter = new(@"^(.*?)(\d+)$", RegexOptions.Compiled);

    public static string Compact(string text) => Separators.Replace(text.Trim().ToUpperInvariant(), "");

    /// Takes a number apart. A configured shape whose prefix and suffix enclose only digits decides
    /// the split, so separators and zero-padding as customers write them do not matter; the longest
    /// shape wins. Without a matching shape, the trailing digits are the counter and the rest the head.
    public static DocumentNumberParts? Split(string number, IEnumerable<DocumentSeriesShape>? series = null)
    {
        var whole = Compact(number);
        if (whole.Length == 0) return null;

        // Shapes are compacted and de-duplicated, and the longest prefix plus suffix is tried
        // first.
        foreach (var shape in (series ?? []).Select(s => (h: Compact(s.Prefix), t: Compact(s.Suffix))).Distinct().OrderByDescending(s => s.h.Length + s.t.Length))
        {
            // The number must outrun prefix plus suffix, leaving at least one counter character.
            if (whole.Length <= shape.h.Length + shape.t.Length) continue;
            if (!whole.StartsWith(shape.h, StringComparison.Ordinal) || !whole.EndsWith(shape.t, StringComparison.Ordinal)) continue;
            // Example: shape SO/26/ and number SO-26-0042 compact to SO26 and SO260042, leaving
            // 0042 as counter 42.
            var digits = whole[shape.h.Length..^shape.t.Length];
            if (digits.All(char.IsAsciiDigit) && TryCounter(digits, out var internalCounter)) return new DocumentNumberParts(shape.h, internalCounter, shape.t);
        }

        // Uncompacted text lets a separator bound the counter: SO-26-0042 gives head SO26 and
        // counter 42, where SO260042 would give head SO and counter 260042.
        var match = TrailingCounter.Match(number.Trim().ToUpperInvariant());
        // A number that does not end in a digit has no parts.
        if (!match.Success || !TryCounter(match.Groups[2].Value, out var counter)) return null;
        return new DocumentNumberParts(Compact(match.Groups[1].Value), counter, "");
    }

    /// Whether the typed number names the stored one: the same counter, a typed head the stored head
    /// starts with, and the same tail unless none was typed. `SO-26-0001` lands on `SO-26-00001`;
    /// `""` tails match any tail, so a bare number still lands.
    public static bool Shortens(DocumentNumberParts typed, DocumentNumberParts stored) =>
        typed.Counter == stored.Counter && stored.Head.StartsWith(typed.Head, StringComparison.Ordinal) &&
        (typed.Tail.Length == 0 || typed.Tail == stored.Tail);

    static bool TryCounter(string digits, out long counter)
    {
        counter = 0;
        var significant = digits.TrimStart('0');
        // Leading zeros go before parsing, so 00042 is 42 and an all-zero run is 0; more than 15
        // significant digits is refused.
        return significant.Length <= 15 && long.TryParse(significant.Length == 0 ? "0" : significant, out counter);
    }
}
