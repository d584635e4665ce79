/*
 * Reads a GSTIN: fifteen characters of two-digit state code, the holder's ten-character PAN, an
 * entity number, the letter Z and a check character worked out from the first fourteen. Checks
 * its shape, its check character and that it belongs to the state the firm or party names.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Core;

public static class Gstin
{
    private static readonly Regex Shape = new("^\\d{2}[A-Z]{5}\\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$",
        RegexOptions.CultureInvariant);

    private const string CodePoints = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    private static string Clean(string? gstin) => (gstin ?? "").Trim().ToUpperInvariant();

    /// <summary>True when the text has a GSTIN's shape; case and outer spaces are ignored.</summary>
    public static bool IsValidFormat(string? gstin) => Shape.IsMatch(Clean(gstin));

    /// <summary>True when the last character is the check character of the first fourteen.</summary>
    public static bool IsChecksumValid(string? gstin)
    {
        var g = Clean(gstin);
        if (g.Length != 15) return false;
        var sum = 0;
        for (var i = 0; i < 14; i++)
        {
            var value = CodePoints.IndexOf(g[i]);
            if (value < 0) return false;
            // Alternate positions are weighted 1 and 2; the product's base-36 digits are added.
            var product = value * (i % 2 == 0 ? 1 : 2);
            sum += product / 36 + product % 36;
        }
        return g[14] == CodePoints[(36 - sum % 36) % 36];
    }

    /// <summary>The two-digit state code a well-formed GSTIN starts with; null otherwise.</summary>
    public static string? StateCodeOf(string? gstin) => IsValidFormat(gstin) ? Clean(gstin)[..2] : null;

    /// <summary>
    /// A blank GSTIN passes (an unregistered firm or party); otherwise it must be well formed and
    /// start with the given state's code.
    /// </summary>
    public static Result ValidateAgainstState(string? gstin, string? stateCode)
    {
        if (string.IsNullOrWhiteSpace(gstin)) return Result.Ok();
        if (!IsValidFormat(gstin))
            return Result.Fail("The GSTIN is not valid: it has 15 characters, like 27ABCDE1234F1Z5.");
        if (!string.Equals(StateCodeOf(gstin), stateCode?.Trim(), StringComparison.Ordinal))
            return Result.Fail($"The GSTIN starts with {StateCodeOf(gstin)}, which is not the code of the chosen state ({stateCode}).");
        return Result.Ok();
    }

    /// <summary>The PAN as given, or, when it is blank, the PAN inside a well-formed GSTIN.</summary>
    public static string? FillMissingPan(string? pan, string? gstin) =>
        !string.IsNullOrWhiteSpace(pan) ? pan : IsValidFormat(gstin) ? Clean(gstin)[2..12] : pan;
}
