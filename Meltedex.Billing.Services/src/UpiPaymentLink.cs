/*
 * Builds the text of a UPI payment link for a shop and turns it into a QR code image. ForAmount
 * fixes the amount to pay, while ForShop leaves it for the payer to type. Both return null when
 * there is no UPI id, so callers must check for null before passing the result to Png.
 */
using QRCoder;

namespace Meltedex.Billing.Services;

/// <summary>Builds the UPI payment deep-link (the NPCI <c>upi://pay</c> URI that GPay /
/// PhonePe / Paytm / BHIM open when scanned or tapped) and renders it as a QR PNG for the
/// sale invoice. Pure string / QR work — no I/O.</summary>
public static class UpiPaymentLink
{
    /// <summary>The pay-this-bill link for an amount due, or <c>null</c> if there's no UPI id
    /// or nothing is due. <paramref name="upiId"/> is the shop's UPI address (e.g.
    /// <c>shop@okicici</c>); <paramref name="shopName"/> is the payee display name.</summary>
    public static string? ForAmount(string? upiId, string? shopName, decimal amountDue)
    {
        // A zero or negative amount yields no link rather than an invalid one.
        if (string.IsNullOrWhiteSpace(upiId) || amountDue <= 0m)
            return null;

        // The invariant culture keeps the decimal separator a '.' whatever the machine's locale.
        var amount = decimal.Round(amountDue, 2, MidpointRounding.AwayFromZero)
            .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Each value is escaped so that spaces, '@' or '&' in the id or shop name cannot split the
        // query. Example: 1234.565 rounds away from zero to "1234.57".
        return "upi://pay"
             + $"?pa={Uri.EscapeDataString(upiId.Trim())}"
             + $"&pn={Uri.EscapeDataString((shopName ?? string.Empty).Trim())}"
             + $"&am={Uri.EscapeDataString(amount)}"
             + "&cu=INR";
    }

    /// <summary>An open-amount UPI link — no <c>am=</c>, so the payer enters the figure
    /// themselves. <c>null</c> when there's no UPI id.</summary>
    public static string? ForShop(string? upiId, string? shopName)
    {
        // The same rules as ForAmount apply, but the amount parameter is simply left out.
        if (string.IsNullOrWhiteSpace(upiId))
            return null;
        return "upi://pay"
             + $"?pa={Uri.EscapeDataString(upiId.Trim())}"
             + $"&pn={Uri.EscapeDataString((shopName ?? string.Empty).Trim())}"
             + "&cu=INR";
    }

    /// <summary>Renders <paramref name="link"/> as a PNG QR with medium error correction;
    /// <paramref name="pixelsPerModule"/> sets the size of each QR module.</summary>
    public static byte[] Png(string link, int pixelsPerModule = 6)
    {
        // The QR data is disposed after rendering. The image's side length is the module count
        // times pixelsPerModule.
        using var data = QRCodeGenerator.GenerateQrCode(link, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
