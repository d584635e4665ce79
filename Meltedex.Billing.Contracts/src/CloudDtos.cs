/*
 * Defines records for cloud status replies, error replies and a request to set up a firm's
 * financial year, plus stateless helpers for identifiers. Indian mobiles are normalised to "+91"
 * plus ten digits, and e-mails are checked with MailAddress and paired with an upper-case form.
 * MaskForDisplay recognises exactly the shape that TryNormalizeIndianMobile produces.
 */
using System.Net.Mail;

namespace Meltedex.Billing.Contracts;

public sealed record CloudStatusResponse(
    string Service,
    string Version,
    string Stage,
    DateTimeOffset ServerUtc,
    CloudCapabilities Capabilities);

public sealed record ApiErrorResponse(
    string Code,
    string Message,
    string? TraceId = null,
    IReadOnlyDictionary<string, string[]>? ValidationErrors = null,
    string? Reason = null);

public static class CloudIdentityFormat
{
    public static bool TryNormalizeIndianMobile(string? value, out string phone)
    {
        phone = string.Empty;
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 24 ||
            value.Any(c => !char.IsAsciiDigit(c) && c is not ' ' and not '-' and not '+' and not '(' and not ')'))
        {
            return false;
        }

        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        // "+91 98765 43210" yields 919876543210, which has twelve digits, so the leading 91 is
        // dropped; an eleven-digit number that starts with a trunk 0 loses the 0.
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal))
        {
            digits = digits[2..];
        }
        else if (digits.Length == 11 && digits[0] == '0')
        {
            digits = digits[1..];
        }

        // The ten digits must start with 6 to 9, so 5123456789 is rejected.
        if (digits.Length != 10 || digits[0] is < '6' or > '9')
        {
            return false;
        }

        phone = "+91" + digits;
        return true;
    }

    public static bool TryNormalizeEmail(string? value, out string email, out string normalizedEmail)
    {
        email = string.Empty;
        normalizedEmail = string.Empty;
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Length > 320)
        {
            return false;
        }

        try
        {
            var address = new MailAddress(trimmed);
            if (!string.Equals(address.Address, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            email = address.Address;
            // The upper-case copy lets addresses that differ only in letter case compare equal.
            normalizedEmail = address.Address.ToUpperInvariant();
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string MaskForDisplay(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return string.Empty;
        }

        // "+919876543210" becomes "+91 ••••••3210"; any other identifier, such as an e-mail, is
        // returned unchanged.
        return identifier.Length == 13 &&
               identifier.StartsWith("+91", StringComparison.Ordinal) &&
               identifier[3..].All(char.IsAsciiDigit)
            ? $"+91 ••••••{identifier[^4..]}"
            : identifier;
    }
}

public sealed record CloudProvisioningSubmitRequest(
    Guid RequestId,
    Guid FirmId,
    string CompanyName,
    string StateCode,
    DateOnly FinancialYearStart,
    DateOnly FinancialYearEnd,
    string FinancialYearLabel,
    int GstScheme,
    int CompositionCategory,
    int BusinessType,
    string OpeningPosition = "Empty");
