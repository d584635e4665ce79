/*
 * Reads the number on one tracked piece: a serial sticker or a phone's IMEI, typed, scanned from a
 * barcode or read from a QR sticker that holds a web link. Normalize gives the form every number
 * is stored and compared in, Problem says why a number cannot stand for the item's kind of
 * tracking, and Tail gives the last few characters that screens and messages show. A link in the
 * GS1 style names its product after /01/ and its piece after /21/; other links may carry the piece
 * in a sn, serial or imei query value.
 */
namespace Meltedex.Billing.Core;

public static class SerialNumbers
{
    /// <summary>Characters a serial number may hold besides letters and digits.</summary>
    private const string SerialSymbols = "-/._";

    /// <summary>The longest number the serial book stores.</summary>
    public const int MaxLength = 40;

    /// <summary>
    /// The stored form of a typed or scanned number: outer spaces and scanner control characters
    /// dropped, letters in capitals. A link gives the piece number it carries. Blank text gives
    /// null. Spaces inside are kept, so two numbers pasted together never read as one.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (IsLink(text) && FromLink(text) is { } fromLink) return fromLink;
        var cleaned = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim().ToUpperInvariant();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Why the number cannot be a piece of an item tracked this way, as a sentence; null when it
    /// can. An IMEI is fifteen digits whose last is the check digit of the other fourteen.
    /// </summary>
    public static string? Problem(string? number, SerialTracking tracking)
    {
        if (tracking == SerialTracking.None) return null;
        if (string.IsNullOrEmpty(number)) return "Scan or type the number.";
        if (tracking == SerialTracking.Imei)
        {
            if (number.Length != 15 || !number.All(char.IsAsciiDigit)) return "An IMEI has 15 digits.";
            return ImeiCheckDigit(number[..14]) == number[14] - '0' ? null : "This IMEI's check digit does not match. Scan it again.";
        }
        if (number.Length < 4) return "Too short for a serial number.";
        if (number.Length > MaxLength) return $"A serial number has at most {MaxLength} characters.";
        return number.All(c => char.IsAsciiLetterOrDigit(c) || SerialSymbols.Contains(c))
            ? null
            : "A serial number has only letters, digits and - / . _";
    }

    /// <summary>The last six characters, which tell two pieces apart at a glance; the whole number when shorter.</summary>
    public static string Tail(string? number)
    {
        if (string.IsNullOrEmpty(number)) return "";
        return number.Length <= 6 ? number : number[^6..];
    }

    /// <summary>True when the text is a web link rather than a printed number.</summary>
    public static bool IsLink(string? text)
    {
        var t = text?.Trim() ?? "";
        return t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The site a link points at, without a leading www.; null when the text is no readable link.</summary>
    public static string? LinkHost(string? text)
    {
        var uri = ToUri(text);
        if (uri is null) return null;
        var host = uri.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>The piece number a link carries, in stored form; null when it names no piece.</summary>
    public static string? FromLink(string? text)
    {
        var uri = ToUri(text);
        if (uri is null) return null;
        var value = PathValue(uri, "21") ?? QueryValue(uri, "sn", "serial", "imei");
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim().ToUpperInvariant();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// The product code (GTIN) a product link carries; null for a link to one piece, since that
    /// names the piece and not the product, and for a link without a code.
    /// </summary>
    public static string? ProductCodeFromLink(string? text)
    {
        var uri = ToUri(text);
        if (uri is null || FromLink(text) is not null) return null;
        var code = PathValue(uri, "01") ?? QueryValue(uri, "gtin");
        return code is { Length: >= 8 and <= 14 } && code.All(char.IsAsciiDigit) ? code : null;
    }

    /// <summary>True when the scanned number is the product's own barcode, the same on every piece.</summary>
    public static bool IsProductBarcode(string? number, string? productBarcode) =>
        !string.IsNullOrEmpty(number) && Normalize(productBarcode) is { } barcode
        && string.Equals(number, barcode, StringComparison.Ordinal);

    private static int ImeiCheckDigit(string first14)
    {
        // Luhn: every second digit from the left is doubled, and a doubled value over 9 gives
        // its two digits' sum.
        var sum = 0;
        for (var i = 0; i < first14.Length; i++)
        {
            var d = first14[i] - '0';
            if (i % 2 == 1)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
        }
        return (10 - sum % 10) % 10;
    }

    private static Uri? ToUri(string? text)
    {
        if (!IsLink(text)) return null;
        var t = text!.Trim();
        if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) t = "https://" + t;
        return Uri.TryCreate(t, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>The path segment after the given one, as in /01/{product}/21/{piece}.</summary>
    private static string? PathValue(Uri uri, string key)
    {
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (segments[i] == key) return Uri.UnescapeDataString(segments[i + 1]);
        }
        return null;
    }

    private static string? QueryValue(Uri uri, params string[] keys)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            if (at <= 0) continue;
            var name = Uri.UnescapeDataString(pair[..at]);
            if (keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                return Uri.UnescapeDataString(pair[(at + 1)..].Replace('+', ' '));
        }
        return null;
    }
}
