/*
 * Reads the number of one tracked piece as it is scanned or typed: a serial from a sticker, a
 * phone's IMEI, or a web link printed as a QR code on the piece. Normalize gives the one form
 * numbers are stored, compared and looked up in; Problem says why a number cannot be a piece's
 * number; Tail is the short end shown in messages ("…564380"). A link follows the GS1 Digital
 * Link form (…/01/{product code}/21/{serial}) or carries the serial as a query value (?sn=…).
 */
namespace Meltedex.Billing.Core;

public static class SerialNumbers
{
    /// <summary>The longest number a piece may carry (the stored columns hold 40).</summary>
    public const int MaxLength = 40;

    private const int TailLength = 6;

    private static readonly string[] SerialKeys = ["21", "sn", "serial", "serialno", "serial_no", "serialnumber", "srno", "imei", "s"];
    private static readonly string[] ProductKeys = ["01", "gtin", "ean", "barcode"];

    /// <summary>
    /// The number in the form it is stored and compared: trimmed and upper-cased; an IMEI printed
    /// in groups ("35-209900-176148-1") loses its spaces and dashes; a link gives the serial it
    /// carries. Null for blank text or a link that carries none.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (IsLink(text)) return FromLink(text);
        var clean = text.Trim().ToUpperInvariant();
        var digits = new string(clean.Where(c => c is not (' ' or '-')).ToArray());
        return digits.Length == 15 && digits.All(char.IsAsciiDigit) ? digits : clean;
    }

    /// <summary>
    /// Why this (normalized) number cannot be a piece's number under this tracking, or null when
    /// it can. An IMEI has 15 digits whose last is the Luhn check digit of the other fourteen.
    /// </summary>
    public static string? Problem(string? number, SerialTracking tracking)
    {
        if (string.IsNullOrWhiteSpace(number)) return "Scan or type the number.";
        if (tracking == SerialTracking.Imei)
        {
            if (number.Length != 15 || !number.All(char.IsAsciiDigit)) return "An IMEI has 15 digits.";
            if (!LuhnValid(number)) return "This IMEI's last digit does not match - check it for a mistyped digit.";
            return null;
        }
        if (number.Length < 3) return "A serial number has at least 3 characters.";
        if (number.Length > MaxLength) return $"A serial number has at most {MaxLength} characters.";
        if (number.Any(char.IsWhiteSpace)) return "A serial number has no spaces.";
        if (!number.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '/' or '.' or '_'))
            return "A serial number has only letters, digits and - / . _";
        return null;
    }

    /// <summary>The last six characters, as messages show a number after "…"; "" for none.</summary>
    public static string Tail(string? number)
    {
        var n = number?.Trim() ?? "";
        return n.Length <= TailLength ? n : n[^TailLength..];
    }

    /// <summary>True when the text is a web link (http or https), as a QR code on a piece may be.</summary>
    public static bool IsLink(string? text) => AsLink(text) != null;

    /// <summary>The site a link points at, without "www."; null when the text is no link.</summary>
    public static string? LinkHost(string? text)
    {
        var host = AsLink(text)?.Host;
        return host != null && host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>The piece's serial a link carries, normalized; null when it carries none.</summary>
    public static string? FromLink(string? text)
    {
        var value = LinkValue(AsLink(text), SerialKeys);
        return value == null ? null : Normalize(value);
    }

    /// <summary>
    /// The product code (GTIN) a link carries, as the barcode on the pack reads it: a 14-digit
    /// GTIN with a leading zero gives the 13-digit EAN. Null when the link carries none.
    /// </summary>
    public static string? ProductCodeFromLink(string? text)
    {
        var value = LinkValue(AsLink(text), ProductKeys)?.Trim();
        if (string.IsNullOrEmpty(value) || !value.All(char.IsAsciiDigit) || value.Length is not (8 or 12 or 13 or 14)) return null;
        return value.Length == 14 && value[0] == '0' ? value[1..] : value;
    }

    /// <summary>True when the number is the product's own barcode, which every piece carries alike.</summary>
    public static bool IsProductBarcode(string? number, string? productBarcode) =>
        Normalize(number) is { } n && Normalize(productBarcode) is { } barcode && n == barcode;

    private static Uri? AsLink(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t) || t.Any(char.IsWhiteSpace)) return null;
        return Uri.TryCreate(t, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri : null;
    }

    /// <summary>The value after the first of the keys found as a path pair (/21/ABC) or a query value (?sn=ABC).</summary>
    private static string? LinkValue(Uri? link, string[] keys)
    {
        if (link == null) return null;
        var segments = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        var query = link.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .Select(p => (Key: Uri.UnescapeDataString(p[0]).Trim(), Value: Uri.UnescapeDataString(p[1].Replace('+', ' ')).Trim()))
            .ToList();
        foreach (var key in keys)
        {
            var at = segments.FindIndex(s => s.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (at >= 0 && at + 1 < segments.Count && segments[at + 1].Length > 0) return segments[at + 1];
            var q = query.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(q.Value)) return q.Value;
        }
        return null;
    }

    private static bool LuhnValid(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        return sum % 10 == 0;
    }
}
