/*
 * Holds the firm's invoice look and thermal-receipt choices as one JSON-serialisable object, kept
 * as the company's InvoiceTemplateJson text. For turns that text into settings and falls back to
 * defaults on blank or unreadable input. ForBill starts from the same result and then swaps in one
 * bill's payment account, and ToJson produces the text to store. Logo and thermal values are
 * checked by IsAcceptableLogo and the SafeThermal properties, not when they are assigned, so
 * callers go through those before using them.
 */
using System.Text.Json;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Invoice template. The studio's chosen template + look, stored as
/// JSON in Company.InvoiceTemplateJson (no DB migration needed). One company, so
/// one template for the whole firm — per the owner's spec.
///
/// Empty BankAccount means "don't show remittance", which the layout honours and
/// which the studio explains in its bank panel.
/// </summary>
public sealed class InvoiceTemplateSettings
{
    public string TemplateId { get; set; } = "tpl-classic";
    public string Accent { get; set; } = "#4358bb";
    public bool ShowHsn { get; set; } = true;
    public bool ShowTaxSummary { get; set; } = true;
    public bool ShowBank { get; set; } = true;
    public bool ShowPaymentQr { get; set; } = true;
    public bool ShowSignature { get; set; } = true;
    /// <summary>
    /// This counts characters of the whole data URI, prefix included, not decoded bytes: 400 × 1024
    /// = 409,600, and a string of exactly that length still passes.
    /// </summary>
    public const int MaxLogoChars = 400 * 1024;

    /// <summary>The logo as a data URI — embedded, so the invoice renders the
    /// same offline and in the copy the customer keeps. A file path can go
    /// missing; a data URI cannot. Empty = no logo on the invoice.</summary>
    public string? LogoDataUri { get; set; }

    /// <summary>Remittance details. An empty BankAccount is the "don't show"
    /// signal — the layout hides the whole card rather than printing blanks.</summary>
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? BankIfsc { get; set; }
    public string? BankBranch { get; set; }
    public string? UpiId { get; set; }
    public string? BankAccountName { get; set; }


    public static InvoiceTemplateSettings For(Company? company)
    {
        // A null company, null JSON and whitespace all give fresh defaults. Properties absent from
        // the stored JSON keep their initialiser values, so stored text without the thermal fields
        // still reads as thermal-compact on 58 mm.
        if (string.IsNullOrWhiteSpace(company?.InvoiceTemplateJson)) return new InvoiceTemplateSettings();
        try { return JsonSerializer.Deserialize<InvoiceTemplateSettings>(company.InvoiceTemplateJson) ?? new InvoiceTemplateSettings(); }
        catch { return new InvoiceTemplateSettings(); } // a bad stored value must never break printing
    }

    /// <summary>Whether the user has chosen their own template. Until they do, the
    /// first invoice gets handed a template to approve — so nothing ever prints in
    /// a look the user never agreed to (which is what the old built-in HTML did).</summary>
    public static bool IsConfigured(Company? company) => !string.IsNullOrWhiteSpace(company?.InvoiceTemplateJson);

    /// <summary>The firm's template, but with the remittance shown on the invoice
    /// being THIS bill's bank — the one it was billed to, not whichever account
    /// the firm happens to have set as its template default. The look still comes
    /// from the template; only the account details are per-bill.</summary>
    public static InvoiceTemplateSettings ForBill(Company? company, SalesInvoice inv)
    {
        var settings = For(company);
        // All six bank fields are overwritten, with null when no account comes back, so bank
        // details saved in the template itself never reach a bill built here.
        var account = Core.PaymentAccounts.ForBill(inv.PaymentAccountJson, company?.InvoiceTemplateJson);
        settings.BankName = account?.BankName;
        settings.BankAccount = account?.BankAccount;
        settings.BankIfsc = account?.BankIfsc;
        settings.BankBranch = account?.BankBranch;
        settings.UpiId = account?.UpiId;
        settings.BankAccountName = account?.AccountName;
        return settings;
    }

    /// <summary>Accepts an absent logo or a PNG/JPEG/WebP data URI of at most
    /// <see cref="MaxLogoChars"/> characters. Anything bigger is refused rather
    /// than silently bloating every invoice.</summary>
    public static bool IsAcceptableLogo(string? value)
    {
        if (string.IsNullOrEmpty(value)) return true;
        // Length is checked first, and only the prefix is examined; the base64 body is not
        // validated. Prefix matching ignores case, so "DATA:IMAGE/PNG;BASE64," passes.
        if (value!.Length > MaxLogoChars) return false;
        return value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public get-only properties such as SafeThermalTemplateId are written as well, but they are
    /// ignored when For reads the text back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    public static readonly string[] ThermalTemplateIds = { "thermal-classic", "thermal-compact", "thermal-bold" };
    public string ThermalTemplateId { get; set; } = "thermal-compact";
    /// <summary>Roll width. 58 covers nearly every POS printer in India;
    /// 80 is the same designs with the columns opened up.</summary>
    public int ThermalPaperWidthMm { get; set; } = 58;

    /// <summary>
    /// The match is ordinal, so a stored "Thermal-Bold" is not recognised and falls back to
    /// thermal-compact.
    /// </summary>
    public string SafeThermalTemplateId
        => ThermalTemplateIds.Contains(ThermalTemplateId, StringComparer.Ordinal)
            ? ThermalTemplateId : "thermal-compact";

    /// <summary>
    /// The range is inclusive: 80 and 110 are kept, while 0 or 120 become 58.
    /// </summary>
    public int SafeThermalPaperWidthMm
        => ThermalPaperWidthMm is >= 40 and <= 110 ? ThermalPaperWidthMm : 58;

}
