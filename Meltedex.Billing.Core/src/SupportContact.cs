/*
 * The support contact the screens and the plan catalogue fall back on, and the links built from a
 * phone number: a tap-to-call link, a WhatsApp chat link with a prefilled message, and the number
 * written the way people read it. Numbers are given in E.164 form, such as +919000000000.
 */
namespace Meltedex.Billing.Core;

public static class SupportContact
{
    /// <summary>Used when the plan catalogue names no support email.</summary>
    public const string Email = "support@billing.example";

    /// <summary>"+919876543210" gives "+91 98765 43210"; other numbers are shown as given, trimmed.</summary>
    public static string Display(string? phone)
    {
        var number = (phone ?? "").Trim();
        var digits = Digits(number);
        return digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)
            ? $"+91 {digits[2..7]} {digits[7..]}"
            : number;
    }

    /// <summary>"tel:+919876543210", with spaces and dashes dropped.</summary>
    public static string CallLink(string? phone) => "tel:+" + Digits(phone);

    /// <summary>A WhatsApp chat with the number, the message filled in and escaped for the link.</summary>
    public static string WhatsAppLink(string? phone, string message) =>
        $"https://wa.me/{Digits(phone)}?text={Uri.EscapeDataString(message ?? "")}";

    private static string Digits(string? phone) => new((phone ?? "").Where(char.IsAsciiDigit).ToArray());
}
