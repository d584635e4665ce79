/*
 * Masks secrets and the user's profile path in free text before it goes into diagnostics; each
 * regex pass runs on the output of the previous pass.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Core;

public static partial class SensitiveDataRedactor
{
    /// <summary>Single-pass redaction for diagnostic reports and performance logs.</summary>
    public static string Redact(string? value)
    {
        // Null becomes an empty string, and empty text is returned unchanged.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // The specific key and code patterns run first, so their matches get their own labels
        // before the generic passes see them.
        var redacted = ActivationKey().Replace(value, "[REDACTED ACTIVATION KEY]");
        redacted = RecoveryCode().Replace(redacted, "[REDACTED RECOVERY CODE]");
        // The Authorization label and separator are kept; the token, with an optional bearer word,
        // is replaced.
        redacted = Authorization().Replace(redacted, "${prefix}[REDACTED]");
        redacted = SensitiveAssignment().Replace(redacted, "${prefix}[REDACTED]");
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            // The profile path is matched without regard to case wherever it appears in the text.
            redacted = redacted.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        return redacted;
    }

    [GeneratedRegex(@"(?i)\bDALROVIO1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b")]
    private static partial Regex ActivationKey();

    [GeneratedRegex(@"(?i)\bDALROVIO1(?:-[A-HJ-NP-Z2-9]{1,5}){6,}\b")]
    private static partial Regex RecoveryCode();

    [GeneratedRegex(@"(?i)(?<prefix>authorization\s*[:=]\s*)(?:bearer\s+)?[^\s,;]+")]
    private static partial Regex Authorization();

    [GeneratedRegex("""
        (?ix)
        (?<prefix>
            ["']?
            (?:password|pwd|passphrase|access[_\x20-]?token|refresh[_\x20-]?token|
               client[_\x20-]?secret|api[_\x20-]?key|database[_\x20-]?key|recovery[_\x20-]?code)
            ["']?\s*[:=]\s*
        )
        (?:"[^"]*"|'[^']*'|[^;\s,&]+)
        """)]
    private static partial Regex SensitiveAssignment();
}
