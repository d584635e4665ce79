/*
 * Hosts a local HTML invoice designer in WebView2 and acts as its desktop side. Loading the form
 * creates the browser, wires the message handler, then navigates to the template file. When the
 * page has loaded, the saved design, the lock flag and the open firm's identity are pushed in as
 * script calls. The page replies with JSON messages whose action field selects saving the design
 * into the company record, the browser print dialog, or PDF export for download or sharing. Each
 * step reads the current company from the shared session at the moment it runs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Globalization;
using System.Printing;
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Tools;

public class InvoiceMakerForm : Form
{
    private readonly CompanyService _company;
    private readonly AppSession _session;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// When true, a successful save skips the confirmation box. The two properties below hold the
    /// template ids from the last successful save only, and stay null until one happens.
    /// </summary>
    public bool SuppressSavedMessageForEvaluation { get; set; }
    public string? LastSavedTemplateIdForEvaluation { get; private set; }
    public string? LastSavedThermalTemplateIdForEvaluation { get; private set; }

    public InvoiceMakerForm(CompanyService company, AppSession session)
    {
        _company = company;
        _session = session;
        Text = "Invoice Studio · बिल डिज़ाइन";
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        Controls.Add(_web);
        // The lambda is async void, so InitAsync catches its own failures.
        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            CoreWebView2Environment environment = await InvoiceWebViewRuntime.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(environment);
            string template = InvoiceWebViewRuntime.TemplatePath();
            // If the template file is missing, an error is shown and the view stays blank with no
            // handlers attached.
            if (!File.Exists(template))
            {
                UiKit.Error("Invoice Studio files are missing. Please reinstall the application. · बिल स्टूडियो की फाइलें नहीं मिलीं। ऐप दोबारा इंस्टॉल करें।", "Invoice Studio · बिल स्टूडियो");
                return;
            }
            // Both handlers are attached before Source is set at the end, so the first
            // navigation's completion and early messages are not missed.
            _web.CoreWebView2.WebMessageReceived += OnMessage;
            _web.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess) return;
                await HtmlLocalization.AttachStaticAsync(_web.CoreWebView2, Text);
                // Saved settings are pushed only when the company already has a configured design;
                // otherwise the page keeps its built-in defaults. These property names are the
                // keys that SaveSettings reads back.
                if (InvoiceTemplateSettings.IsConfigured(_session.CurrentCompany))
                {
                    InvoiceTemplateSettings saved = InvoiceTemplateSettings.For(_session.CurrentCompany);
                    string json = JsonSerializer.Serialize(new
                    {
                        template = saved.TemplateId,
                        accent = saved.Accent,
                        hsn = saved.ShowHsn,
                        tax = saved.ShowTaxSummary,
                        bank = saved.ShowBank,
                        paymentQr = saved.ShowPaymentQr,
                        sign = saved.ShowSignature,
                        logo = saved.LogoDataUri,
                        bankName = saved.BankName,
                        bankAccount = saved.BankAccount,
                        bankIfsc = saved.BankIfsc,
                        bankBranch = saved.BankBranch,
                        upiId = saved.UpiId,
                        thermalTemplate = saved.SafeThermalTemplateId,
                        thermalWidth = saved.SafeThermalPaperWidthMm
                    });
                    await _web.CoreWebView2.ExecuteScriptAsync($"window.DalrovioInvoice.apply({json});");
                }
                // Composition-scheme firms get lockRequired(true); a null company counts as not
                // locked.
                bool lockIdentity = _session.CurrentCompany?.GstScheme == GstScheme.Composition;
                await _web.CoreWebView2.ExecuteScriptAsync($"window.DalrovioInvoice.lockRequired({(lockIdentity ? "true" : "false")});");
                Company? firm = _session.CurrentCompany;
                if (firm is not null)
                {
                    // The scheme in effect on today's date, not the stored one, decides the GSTIN
                    // text and the sales document title shown in the preview.
                    GstScheme displayScheme = GstSchemePeriodPolicy.ForDocument(firm, DateTime.Today).GstScheme;
                    string firmJson = JsonSerializer.Serialize(new
                    {
                        name = firm.Name ?? "",
                        phone = firm.Phone ?? "",
                        gstin = FirmGstIdentity.ForPrint(displayScheme, null, firm),
                        title = InvoicePdf.SalesDocumentTitle(displayScheme)
                    });
                    await _web.CoreWebView2.ExecuteScriptAsync($"window.DalrovioInvoice.firm({firmJson});");
                }
                // Static text localization runs last, after the settings and firm details are in
                // the page.
                await HtmlLocalization.LocalizeStaticDocumentAsync(_web.CoreWebView2, Text);
            };
            _web.Source = new Uri("file:///" + template.Replace("\\", "/"));
        }
        catch (Exception ex)
        {
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open Invoice Studio"), "Invoice Studio · बिल स्टूडियो");
        }
    }

    /// <summary>
    /// Handles every message the page posts. Malformed JSON or a missing action is dropped
    /// silently, and unknown actions are ignored.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string action;
        JsonElement root;
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            // Clone detaches the root from the JsonDocument, which is disposed when this block
            // ends, so the element stays usable in the awaited export.
            root = document.RootElement.Clone();
            action = root.TryGetProperty("action", out JsonElement actionValue) ? actionValue.GetString() ?? "" : "";
        }
        catch { return; }
        if (action == "save") { SaveSettings(root); return; }
        if (action == "print") { _web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); return; }
        if (action == "download" || action == "share") { await ExportPdfAsync(root, action == "share"); return; }
    }

    /// <summary>
    /// Merges the page's values into the company's existing settings and saves them as JSON. The
    /// in-memory company is updated only after the save reports success, so a failed save leaves
    /// the session untouched.
    /// </summary>
    private void SaveSettings(JsonElement root)
    {
        Company? company = _session.CurrentCompany;
        if (company is null) { UiKit.Error("No company is open.", "Problem"); return; }
        try
        {
            InvoiceTemplateSettings settings = InvoiceTemplateSettings.For(company);
            // Template and accent keep their previous values when the message has no string for
            // them.
            settings.TemplateId = S(root, "template") ?? settings.TemplateId;
            settings.Accent = S(root, "accent") ?? settings.Accent;
            // B treats a missing key as true, so only an explicit false turns a section off.
            settings.ShowHsn = B(root, "hsn");
            settings.ShowTaxSummary = B(root, "tax");
            settings.ShowBank = B(root, "bank");
            settings.ShowPaymentQr = B(root, "paymentQr");
            settings.ShowSignature = B(root, "sign");
            // An unacceptable or missing logo keeps the stored one instead of clearing it.
            settings.LogoDataUri = InvoiceTemplateSettings.IsAcceptableLogo(S(root, "logo")) ? S(root, "logo") : settings.LogoDataUri;
            // Bank and UPI fields are overwritten directly, so a missing or non-string key clears
            // them to null.
            settings.BankName = S(root, "bankName");
            settings.BankAccount = S(root, "bankAccount");
            settings.BankIfsc = S(root, "bankIfsc");
            settings.BankBranch = S(root, "bankBranch");
            settings.UpiId = S(root, "upiId");
            // The thermal template must match a known id exactly, case included; anything else
            // keeps the current safe id.
            settings.ThermalTemplateId = S(root, "thermalTemplate") is { } thermal && InvoiceTemplateSettings.ThermalTemplateIds.Contains(thermal, StringComparer.Ordinal)
                ? thermal : settings.SafeThermalTemplateId;
            // A width that is absent, not an integer, or outside 40–110 mm becomes 58 mm, not the
            // previously saved width. For example, 80 is kept and 120 becomes 58.
            settings.ThermalPaperWidthMm = root.TryGetProperty("thermalWidth", out var width) && width.ValueKind == JsonValueKind.Number && width.TryGetInt32(out int widthMm) && widthMm is >= 40 and <= 110 ? widthMm : 58;
            string? json = settings.ToJson();
            Result saved = _company.SaveInvoiceTemplateJson(company.Id, json);
            if (!saved.Success) { UiKit.Error("Could not save the template:\n" + saved.Error, "Problem"); return; }
            // Keeps the open company in step with the database, so later prints and the next
            // studio load use the new design.
            company.InvoiceTemplateJson = json;
            LastSavedTemplateIdForEvaluation = settings.TemplateId;
            LastSavedThermalTemplateIdForEvaluation = settings.SafeThermalTemplateId;
            if (!SuppressSavedMessageForEvaluation)
                UiKit.Info("Saved. A4 bills and small slips will use their selected designs.\nसेव हो गया — बड़े बिल और छोटी पर्ची अपने चुने हुए डिज़ाइन में छपेंगे।", "Designs saved");
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.Report(ex, "Could not save the invoice design"), "Problem"); }
    }

    /// <summary>
    /// Picks the destination first, then prints the current page to PDF with zero margins and opens
    /// the result through the shell. Sharing writes a timestamped file under Documents and opens
    /// its folder. Downloading asks for a path and opens the file itself; cancelling the dialog
    /// writes nothing.
    /// </summary>
    private async Task ExportPdfAsync(JsonElement message, bool shareAfter)
    {
        bool thermal = message.TryGetProperty("format", out var format) && format.ValueKind == JsonValueKind.String && string.Equals(format.GetString(), "thermal", StringComparison.OrdinalIgnoreCase);
        // Same 40–110 mm rule and 58 mm fallback as SaveSettings, read from this message rather
        // than from the saved settings.
        int widthMm = message.TryGetProperty("thermalWidth", out var width) && width.ValueKind == JsonValueKind.Number && width.TryGetInt32(out int parsedWidthMm) && parsedWidthMm is >= 40 and <= 110 ? parsedWidthMm : 58;
        string target;
        if (shareAfter)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DalrovioBilling", "Invoices");
            Directory.CreateDirectory(folder);
            // Seconds in the name keep repeated shares from overwriting each other, unless two
            // happen within the same second.
            target = Path.Combine(folder, $"{(thermal ? "Thermal_Slip" : "Invoice")}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        }
        else
        {
            using SaveFileDialog dialog = new()
            {
                Title = "Save invoice PDF",
                Filter = "PDF file (*.pdf)|*.pdf",
                FileName = $"{(thermal ? "Thermal_Slip" : "Invoice")}_{DateTime.Now:yyyyMMdd}.pdf"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            target = dialog.FileName;
        }
        try
        {
            CoreWebView2PrintSettings settings = _web.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            // Print sizes are in inches. A4 is 8.27 × 11.69. A 58 mm slip is 58 / 25.4 ≈ 2.28
            // wide, and a 960 px slip at 96 px per inch is 10 tall, never less than 2.5.
            if (thermal)
            {
                // The page height follows the slip's rendered height so the slip fits on one page.
                // A missing element or zero height yields 640.
                string heightText = await _web.CoreWebView2.ExecuteScriptAsync("Math.ceil(document.querySelector('#thermalSlip')?.scrollHeight || 640)");
                double heightPx = double.TryParse(heightText, CultureInfo.InvariantCulture, out double parsed) ? parsed : 640;
                settings.PageWidth = widthMm / 25.4;
                settings.PageHeight = Math.Max(2.5, heightPx / 96.0);
            }
            else { settings.PageWidth = 8.27; settings.PageHeight = 11.69; }
            settings.MarginTop = settings.MarginBottom = 0;
            settings.MarginLeft = settings.MarginRight = 0;
            if (!await _web.CoreWebView2.PrintToPdfAsync(target, settings))
            {
                UiKit.Error("Could not create the invoice PDF.", "Invoice Studio · बिल स्टूडियो");
                return;
            }
            if (shareAfter)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Path.GetDirectoryName(target)!, UseShellExecute = true });
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the invoice PDF"), "Invoice Studio · बिल स्टूडियो"); }
    }

    /// <summary>
    /// Returns the value only when the property is a JSON string; numbers, booleans, null or
    /// absence all give null.
    /// </summary>
    private static string? S(JsonElement r, string n)
        => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// True unless the property exists and is literally false, so absent, null or any non-boolean
    /// value counts as on.
    /// </summary>
    private static bool B(JsonElement r, string n)
        => !r.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.False;
}
