/*
 * Shows a bill either as stacked page images or as a live HTML template in WebView2, with a bottom
 * bar of action buttons. ForSales picks the mode: the studio layout builds a script payload for
 * the private constructor, and any other layout renders page images for the public constructor.
 * Both constructors call InitShell first and then add their controls, so the title, size and
 * Escape handling are in place before layout. Actions come in as delegates, and BuildButtons makes
 * buttons only for the ones that are not null. Every button except Close runs through Try.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;

namespace Meltedex.Billing.UI.Forms.Transactions;

public class BillPreviewDialog : Form
{
    private readonly Panel _scroll;
    private readonly List<PictureBox> _pages;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2? _templateView;
    public long? TemplateReadyMilliseconds { get; private set; }

    // The preview ends with Print / Small / WhatsApp / Save / Close buttons, so the user can send
    // the bill without printing it first.
    public static BillPreviewDialog ForSales(string title, SalesInvoice invoice, Company company, Action? printThermal = null)
    {
        // Print opens a generated A4 PDF, while save below writes the same PDF to a path the user
        // picks.
        Action print = () => InvoicePdf.GenerateAndOpen(invoice, company);   // A4 PDF
        Action save = () =>
        {
            using var dlg = new SaveFileDialog { Filter = "PDF file (*.pdf)|*.pdf", FileName = "Bill_" + invoice.InvoiceNumber.Replace('/', '-') + ".pdf" };
            // Cancelling the dialog writes nothing.
            if (dlg.ShowDialog(Form.ActiveForm) == DialogResult.OK)
                InvoicePdf.Generate(invoice, company, dlg.FileName);
        };
        // Opens the WhatsApp send form for this sales bill.
        Action sendWhatsApp = () =>
        {
            // A new form is resolved on each click and disposed when this lambda ends.
            using var form = Program.Services.GetRequiredService<WhatsAppSendBlazorForm>();
            // At click time the active form is normally this preview. If there is none, the
            // exception goes to Try and is shown as an error.
            form.ShowSales(Form.ActiveForm ?? throw new InvalidOperationException("Open the bill preview before sending it."),
                invoice, company);
        };
        // The studio layout uses the live template. Every other sales layout falls back to
        // pre-rendered page images.
        if (InvoicePdf.UsesStudioLayout(invoice, company))
        {
            var payload = HtmlInvoicePdf.BuildPayload(invoice, company, InvoicePdf.SalesDocumentTitle(invoice, company),
                InvoicePdf.ReturnInfo(invoice));
            return new BillPreviewDialog(title, payload, print, printThermal, sendWhatsApp, save, liveTemplate: true);
        }

        return new BillPreviewDialog(title, InvoicePdf.RenderSalesPreview(invoice, company), print, printThermal,
            sendWhatsApp, save);
    }

    /// <summary>Live-template preview with A4 printing for other documents.</summary>
    public static BillPreviewDialog ForDocument(string title, string payload, Action printA4)
        => new BillPreviewDialog(title, payload, printA4, null, null, null, liveTemplate: true);

    /// <summary>
    /// Each byte array is decoded into its own PictureBox, in list order from top to bottom. Bytes
    /// that are not a readable image make Image.FromStream throw, so the dialog is never built.
    /// </summary>
    public BillPreviewDialog(string title, IReadOnlyList<byte[]> pages,
        Action? printA4 = null, Action? printThermal = null, Action? sendWhatsApp = null, Action? savePdf = null)
    {
        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(203, 213, 225) };
        _pages = [];
        InitShell(title);
        foreach (var png in pages)
        {
            var pb = new PictureBox
            {
                Image = Image.FromStream(new MemoryStream(png)),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _pages.Add(pb);
            _scroll.Controls.Add(pb);
        }

        // The fill panel is added first and the header last, because WinForms docks later-added
        // controls first. The header and button bar claim their edges, and the panel gets what
        // remains.
        Controls.Add(_scroll);
        Controls.Add(BuildButtons(printA4, printThermal, sendWhatsApp, savePdf));
        Controls.Add(UiKit.Header(title));
        _scroll.Resize += (_, _) => Relayout();
        // The page bitmaps are disposed explicitly when the form closes.
        FormClosed += (_, _) => { foreach (var pb in _pages) pb.Image?.Dispose(); };
        Relayout();
    }

    private BillPreviewDialog(string title, string payload, Action? printA4, Action? printThermal,
        Action? sendWhatsApp, Action? savePdf, bool liveTemplate)
    {
        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(203, 213, 225) };
        _pages = [];
        InitShell(title);
        // Timing runs from construction until the template becomes visible.
        // TemplateReadyMilliseconds stays null if loading fails.
        var stopwatch = Stopwatch.StartNew();
        // The view stays hidden behind the loading label until rendering finishes, then the two
        // swap.
        _templateView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, Visible = false };
        var loading = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Opening bill…\nबिल खुल रहा है…",
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.White,
            ForeColor = UiKit.TextMuted
        };
        Controls.Add(_templateView);
        Controls.Add(loading);
        Controls.Add(BuildButtons(printA4, printThermal, sendWhatsApp, savePdf));
        Controls.Add(UiKit.Header(title));
        // Setup runs on Load, once the form has a handle. All failures are caught below so this
        // async handler never throws.
        Load += async (_, _) =>
        {
            try
            {
                // Each of the three awaited stages is capped at 10 seconds. WaitAsync throws
                // TimeoutException, so in the worst case the error appears after about 30 seconds.
                var environment = await InvoiceWebViewRuntime.GetEnvironmentAsync()
                    .WaitAsync(TimeSpan.FromSeconds(10));
                await _templateView.EnsureCoreWebView2Async(environment)
                    .WaitAsync(TimeSpan.FromSeconds(10));
                var htmlPath = InvoiceWebViewRuntime.TemplatePath();
                if (!File.Exists(htmlPath))
                    throw new FileNotFoundException("Invoice Studio page not found.", htmlPath);
                var loaded = new TaskCompletionSource<bool>();
                // The task takes e.IsSuccess, so a failed navigation completes with false instead
                // of throwing.
                void completed(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
                // The handler is attached before Navigate so that a fast completion is not missed.
                _templateView.CoreWebView2.NavigationCompleted += completed;
                try
                {
                    _templateView.CoreWebView2.Navigate(new Uri("file:///" + htmlPath.Replace("\\", "/")).ToString());
                    if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10)))
                        throw new InvalidOperationException("Invoice layout page could not be loaded.");
                }
                finally
                {
                    // Detaching here keeps later navigations in this view from calling the
                    // finished handler.
                    _templateView.CoreWebView2.NavigationCompleted -= completed;
                }
                // The payload is pasted in as a script expression, so it must already be valid
                // JavaScript such as a JSON literal.
                await _templateView.CoreWebView2.ExecuteScriptAsync(
                    "window.DalrovioInvoice.render(" + payload + "); document.body.classList.add('invoice-viewer');");
                // The form title is passed to both localization calls.
                await HtmlLocalization.AttachStaticAsync(_templateView.CoreWebView2, Text);
                await HtmlLocalization.LocalizeStaticDocumentAsync(_templateView.CoreWebView2, Text);
                loading.Visible = false;
                _templateView.Visible = true;
                stopwatch.Stop();
                TemplateReadyMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                // The message fills the loading label and is also shown in an error box, so the
                // dialog stays open showing the reason.
                var message = UiErrorReporter.ReportReadOnly(ex, "Could not show this invoice design");
                loading.Text = message;
                UiKit.Error(message, "Invoice preview · बिल देखें");
            }
        };
        FormClosed += (_, _) => _templateView?.Dispose();
    }

    private void InitShell(string title)
    {
        Text = title;
        Size = new Size(920, 820);
        MinimumSize = new Size(620, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        MinimizeBox = false;
        // KeyPreview lets the form see Escape before the focused control does.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// Buttons are placed left to right, and x advances by each width plus a 10-pixel gap. For
    /// ForDocument this puts Print at 16 and Close at 196. For a sales bill without thermal
    /// printing it gives Print 16, WhatsApp 196, Save 376, Close 506.
    /// </summary>
    private Panel BuildButtons(Action? printA4, Action? printThermal, Action? sendWhatsApp, Action? savePdf)
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        int x = 16;
        if (printA4 != null)
        {
            var b = UiKit.Button("🖨  Print · छापें", x, 8, 170, primary: true, UiKit.Success);
            b.Click += (_, _) => Try(printA4);
            bar.Controls.Add(b);
            x += 180;
        }

        if (printThermal != null)
        {
            var b = UiKit.Button("🖨  Small · पर्ची", x, 8, 150, primary: true, UiKit.Accent);
            b.Click += (_, _) => Try(printThermal);
            bar.Controls.Add(b);
            x += 160;
        }

        if (sendWhatsApp != null)
        {
            var b = UiKit.Button("WhatsApp · भेजें", x, 8, 170, primary: true, Color.FromArgb(22, 163, 74));
            b.Click += (_, _) => Try(sendWhatsApp);
            bar.Controls.Add(b);
            x += 180;
        }

        if (savePdf != null)
        {
            var b = UiKit.Button("Save PDF", x, 8, 120);
            b.Click += (_, _) => Try(savePdf);
            bar.Controls.Add(b);
            x += 130;
        }

        // Close is always added, whatever actions were supplied.
        var close = UiKit.Button("Close", x, 8, 110);
        close.Click += (_, _) => Close();
        bar.Controls.Add(close);
        return bar;
    }

    /// <summary>A failure shows the reason instead of crashing.</summary>
    private static void Try(Action print)
    {
        // This wraps WhatsApp and Save as well as printing, so their failures also appear under
        // the printing message.
        try { print(); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Invoice printing failed"), "Problem"); }
    }

    private void Relayout()
    {
        // Pages are fitted to the panel width, clamped between 240 and 860. For example, with W
        // 900, docW is 856 and x is 22, and a 1240×1754 image gets height round(1754/1240×856) =
        // 1211. The next page then starts at y 1243.
        int W = _scroll.ClientSize.Width;
        int docW = Math.Max(240, Math.Min(W - 44, 860));
        int y = 16;
        // Suspending layout avoids a layout pass for every SetBounds call in the loop.
        _scroll.SuspendLayout();
        foreach (var pb in _pages)
        {
            // Pages without an image take up no space.
            if (pb.Image == null) continue;
            int h = (int)Math.Round(pb.Image.Height / (double)pb.Image.Width * docW);
            // AutoScrollPosition is negative once scrolled, so adding it turns content coordinates
            // into client coordinates and keeps pages in place during a resize.
            pb.SetBounds(Math.Max(16, (W - docW) / 2) + _scroll.AutoScrollPosition.X,
                y + _scroll.AutoScrollPosition.Y, docW, h);
            y += h + 16;
        }

        _scroll.ResumeLayout();
    }

}
