/*
 * Builds comparison keys from typed names. Item and Party both apply Unicode compatibility
 * normalisation, keep letters, digits and combining marks upper-cased under invariant rules, and
 * drop everything else. Item also keeps a comma or full stop that sits between two digits, writing
 * it as a full stop. Party drops all punctuation. IsMark is the shared test that keeps the marks
 * of non-Latin scripts from being stripped as punctuation.
 */
using System.Globalization;
using System.Text;

namespace Meltedex.Billing.Core;

/// <summary>
/// The identity behind the names a firm keys by its own hand — the catalogue
/// and the parties on the bills — so that two spellings of the same words are
/// one item, not two, and a re-entered name picks up the existing row instead
/// of forking a second one.
///
/// A name arrives as a human typed it, or copied from a spreadsheet or a
/// scanner: with double spaces, in different cases, padded, or with an
/// en-dash for a hyphen. <see cref="Item"/> and <see cref="Party"/> fold
/// those away while keeping what genuinely keeps two names apart —
/// <c>RF-100</c> is not <c>RF-200</c>. The folding is unicode-aware on
/// purpose: a name may be in any script.
/// </summary>
public static class NameKeys
{
    /// <summary>
    /// Every letter, digit and combining mark is kept (and upper-cased), a
    /// comma or full stop between two digits becomes a full stop — so
    /// <c>1,5</c> and <c>1.5</c> agree — and everything else is dropped.
    /// </summary>
    public static string Item(string name)
    {
        // FormKC folds compatibility forms first, so full-width and similar variant characters
        // match their plain forms before the character tests run.
        var normalized = name.Normalize(NormalizationForm.FormKC);
        var folded = new StringBuilder(normalized.Length);

        // An indexed loop, because the separator rule looks at both neighbours. "rf-1,5 kg" gives
        // "RF1.5KG", and so does "RF 1.5KG".
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];

            if (char.IsLetterOrDigit(c) || IsMark(c))
            {
                // ToUpperInvariant keeps the key the same whatever the machine's culture.
                folded.Append(char.ToUpperInvariant(c));
            }
            else if ((c == ',' || c == '.')
                     && i > 0
                     && i + 1 < normalized.Length
                     && char.IsDigit(normalized[i - 1])
                     && char.IsDigit(normalized[i + 1]))
            {
                // A separator between digits belongs to the number, not the
                // text, so it is kept as one and the same mark.
                folded.Append('.');
            }
        }

        return folded.ToString();
    }

    /// <summary>
    /// Letters, digits and combining marks only, upper-cased, so punctuation
    /// and spacing never split one party into two.
    /// </summary>
    public static string Party(string name)
    {
        var normalized = name.Normalize(NormalizationForm.FormKC);
        var folded = new StringBuilder(normalized.Length);

        // "A.B. Traders" and "ab traders" both give "ABTRADERS". Even a separator between digits
        // is dropped, so "1,5" becomes "15".
        foreach (var c in normalized)
        {
            if (char.IsLetterOrDigit(c) || IsMark(c))
            {
                folded.Append(char.ToUpperInvariant(c));
            }
        }

        return folded.ToString();
    }

    // Nonspacing, spacing and enclosing marks: what make a non-Latin script's
    // letters whole, after compatibility normalisation has decomposed them.
    private static bool IsMark(char c)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
    }
}
