/*
 * Renders a WhatsApp transaction-message settings screen by hand with a RenderTreeBuilder, and
 * keeps every edit in one in-memory settings object until Save hands it to the messaging service.
 * On start it loads the settings, adjusts the send mode and fetches the connection status. The
 * settings view then shows a connect card, a master on/off switch, one row per supported document
 * type with Send and PDF boxes, and a preview whose editor appends fields to the chosen template.
 * Connecting opens a QR dialog and starts a background loop that updates the shared status until
 * the phone links, an error occurs, the dialog closes or the component is disposed. A key handler
 * on the focused root element provides Escape, F5 and Ctrl+S shortcuts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Implements IDisposable so that a running status poll is cancelled when the component is removed.
/// </summary>
public class WhatsAppSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by the parent. Only its OpenTransactionMessageHistory flag is read here, during
    /// initialisation, and the same object is passed on to the embedded outbox.
    /// </summary>
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WhatsAppMessagingService Messaging { get; set; } = null!;

    /// <summary>
    /// Working copy of all settings, replaced at initialisation by the service's settings. Toggles
    /// and wording replace entries in its Templates list, and nothing reaches the service until
    /// Save.
    /// </summary>
    private WhatsAppMessageSettings _settings = new();
    /// <summary>
    /// Shared between the UI and the polling loop. It reads NotConnected until the first
    /// RefreshStatus completes.
    /// </summary>
    private WhatsAppBridgeStatus _status = new(WhatsAppConnectionState.Disconnected);
    private ElementReference _root;
    /// <summary>
    /// _busy disables the connect button while ConnectAsync runs. _showQr both renders the dialog
    /// and keeps the polling loop alive. _noticeError chooses the bad or good notice style.
    /// </summary>
    private bool _busy, _showQr, _noticeError;
    private string? _notice;
    /// <summary>
    /// Null means no editor is open. When set, it names the template that the preview shows and
    /// edits.
    /// </summary>
    private WhatsAppDocumentType? _editingType;
    /// <summary>
    /// Holds either settings or history. Only history is tested for, so any other value renders the
    /// settings view.
    /// </summary>
    private string _activeView = "settings";
    /// <summary>
    /// Sets which rows appear and their order. Every type here must have a matching entry in
    /// _settings.Templates, or Template throws while rendering.
    /// </summary>
    private static readonly WhatsAppDocumentType[] SupportedTypes =
    {
        WhatsAppDocumentType.SalesInvoice, WhatsAppDocumentType.PurchaseInvoice,
        WhatsAppDocumentType.SalesReturn,  WhatsAppDocumentType.PurchaseReturn,
        WhatsAppDocumentType.Receipt,      WhatsAppDocumentType.Payment,
        WhatsAppDocumentType.SalesOrder,   WhatsAppDocumentType.DeliveryChallan
    };
    /// <summary>
    /// Fields offered as insert buttons in the editor, in button order. PreviewMessage substitutes
    /// a sample value for each of them.
    /// </summary>
    private static readonly string[] MessageTokens =
        { "{CompanyName}", "{CustomerName}", "{DocumentNumber}", "{Date}", "{Total}", "{Paid}", "{Balance}" };

    /// <summary>
    /// The master switch reads as on only for AutoAttachConfiguredPdf; ManualOnly and every other
    /// mode show as off.
    /// </summary>
    private bool MessagesOn => _settings.SendMode == WhatsAppSendMode.AutoAttachConfiguredPdf;
    /// <summary>
    /// Uses First, so a missing template throws InvalidOperationException instead of returning
    /// null. Callers rely on the template list covering every supported type.
    /// </summary>
    private WhatsAppTemplateSetting Template(WhatsAppDocumentType type) =>
        _settings.Templates.First(x => x.DocumentType == type);

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, so Blazor's diff can match
    /// the same element across renders. Elements inside loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app wa-app transaction-messages");
        // tabindex lets the div take focus. OnAfterRenderAsync gives it focus, so the keydown
        // handler receives shortcut keys without a click.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // Captures the root element so it can be focused after the first render.
        builder.AddElementReferenceCapture(4, value => _root = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<div><h1>Transaction Messages <span class=\"hi\">लेन-देन संदेश</span></h1> <div class=\"sub\">Bills and payment updates · बिल और भुगतान संदेश</div></div> <span class=\"sp\"></span> ");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "tb");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshStatus));
        builder.AddMarkupContent(11, "⟳ Refresh ");
        builder.AddMarkupContent(12, "<kbd>F5</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "tbtn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddAttribute(17, "title", "Theme");
        builder.AddMarkupContent(18, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");

        builder.OpenElement(20, "nav");
        builder.AddAttribute(21, "class", "transaction-tabs");
        builder.AddAttribute(22, "aria-label", "Transaction message sections");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", _activeView == "settings" ? "active" : "");
        // Switching tabs only changes _activeView and re-renders after the callback. No settings
        // are reloaded or discarded.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeView = "settings"));
        builder.AddMarkupContent(26, "Settings · सेटिंग");
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", _activeView == "history" ? "active" : "");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeView = "history"));
        builder.AddMarkupContent(31, "History · इतिहास");
        builder.CloseElement();
        builder.CloseElement();

        // The notice appears on either view. Most edits clear it, so a stale save message does not
        // linger.
        if (!string.IsNullOrWhiteSpace(_notice))
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "wa-notice " + (_noticeError ? "bad" : "good"));
            builder.AddAttribute(34, "role", "status");
            builder.AddContent(35, _notice);
            builder.CloseElement();
        }

        // On the history tab, rendering passes to the outbox component with Embedded set, and the
        // settings view and its preview are not built.
        if (_activeView == "history")
        {
            builder.OpenComponent<WhatsAppOutbox>(36);
            builder.AddComponentParameter(37, "Host", Host);
            builder.AddComponentParameter(38, "Embedded", true);
            builder.CloseComponent();
        }
        else
        {
            RenderSettingsView(builder);
        }

        // The QR dialog is rendered after both views, so it can appear over either tab.
        if (_showQr) RenderQrDialog(builder);

        builder.CloseElement();
    }

    private void RenderSettingsView(RenderTreeBuilder builder)
    {
        builder.OpenElement(39, "main");
        builder.AddAttribute(40, "class", "tm-simple");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "tm-settings-column");

        builder.OpenElement(43, "section");
        builder.AddAttribute(44, "class", "tm-card tm-connect");
        builder.OpenElement(45, "div");
        builder.AddMarkupContent(46, "<h2>Send from this number · इस नंबर से भेजें</h2>");
        // Connection state decides both the label and the button: a connected phone offers
        // Disconnect, and any other state offers Connect.
        if (_status.State == WhatsAppConnectionState.Connected)
        {
            builder.OpenElement(47, "strong");
            builder.AddAttribute(48, "class", "tm-phone");
            builder.AddMarkupContent(49, "✓ ");
            builder.AddContent(50, DisplayPhone(_status.ConnectedPhone));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(51, "<span class=\"muted\">Not connected · जुड़ा नहीं</span>");
        }
        builder.CloseElement();
        if (_status.State == WhatsAppConnectionState.Connected)
        {
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "secondary danger-text");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddMarkupContent(55, "Disconnect · हटाएँ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "primary");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            // Disabled while a connect call runs, so a second click cannot start an overlapping
            // ConnectAsync.
            builder.AddAttribute(59, "disabled", _busy);
            builder.AddContent(60, _busy ? "Starting…" : "Connect WhatsApp · जोड़ें");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(61, " ");

        builder.OpenElement(62, "section");
        builder.AddAttribute(63, "class", "tm-card");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "tm-master");
        builder.AddMarkupContent(66, "<div><h2>Transaction messages · लेन-देन संदेश</h2> <p>Send automatically after saving · सेव होते ही अपने-आप भेजें</p></div> ");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "tm-switch");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "type", "checkbox");
        builder.AddAttribute(71, "checked", MessagesOn);
        // Turning the switch off stores ManualOnly. Each row keeps its own Enabled flag either
        // way.
        builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleMessages));
        builder.CloseElement();
        builder.AddMarkupContent(73, " ");
        builder.OpenElement(74, "span");
        builder.AddContent(75, MessagesOn ? "ON · चालू" : "OFF · बंद");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, " ");

        builder.OpenElement(77, "section");
        builder.AddAttribute(78, "class", "tm-card");
        builder.AddMarkupContent(79, "<div class=\"tm-table-head\"><div><h2>Choose transactions · लेन-देन चुनें</h2> <p>A saved mobile number is permission to send these transaction messages. · सेव मोबाइल नंबर पर ये संदेश भेजे जाएँगे।</p></div> <span class=\"tm-legend\"><span>Send · भेजें</span>&nbsp;&nbsp; <span>PDF · बिल</span></span></div> ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "tm-rows");
        // Builds one row per supported type. The loop variable is captured per iteration, so each
        // row's handlers act on their own type.
        foreach (var type in SupportedTypes)
        {
            var row = Template(type);
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "tm-row");

            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "tm-row-label");
            builder.AddAttribute(86, "type", "button");
            // Clicking a row label opens the editor for that type, which also switches the preview
            // to it.
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTemplate(type)));
            builder.OpenElement(88, "span");
            builder.AddContent(89, DocumentIcon(type));
            builder.CloseElement();
            builder.AddMarkupContent(90, " ");
            builder.OpenElement(91, "b");
            builder.AddContent(92, DocumentLabel(type));
            builder.CloseElement();
            builder.AddMarkupContent(93, " ");
            builder.AddMarkupContent(94, "<small>Edit message · संदेश बदलें</small>");
            builder.CloseElement();
            builder.AddMarkupContent(95, " ");

            builder.OpenElement(96, "label");
            builder.AddAttribute(97, "class", "tm-check");
            builder.AddAttribute(98, "title", "Send after save");
            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "type", "checkbox");
            builder.AddAttribute(101, "checked", row.Enabled);
            // The change value arrives as a bool and is cast directly. The whole template record
            // is replaced with Enabled updated.
            builder.AddAttribute(102, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetEnabled(type, (bool)e.Value!)));
            builder.CloseElement();
            builder.AddMarkupContent(103, " ");
            builder.AddMarkupContent(104, "<span>Send</span>");
            builder.CloseElement();
            builder.AddMarkupContent(105, " ");

            builder.OpenElement(106, "label");
            builder.AddAttribute(107, "class", "tm-check");
            builder.AddAttribute(108, "title", "Attach PDF");
            builder.OpenElement(109, "input");
            builder.AddAttribute(110, "type", "checkbox");
            // The PDF box is ticked whenever the template sends a document; unticking it stores
            // None.
            builder.AddAttribute(111, "checked", row.AttachmentMode != WhatsAppAttachmentMode.None);
            builder.AddAttribute(112, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPdf(type, (bool)e.Value!)));
            builder.CloseElement();
            builder.AddMarkupContent(113, " ");
            builder.AddMarkupContent(114, "<span>PDF</span>");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, " ");
        builder.AddMarkupContent(116, "<aside class=\"tm-risk\" role=\"note\"><b>Use for limited daily transaction messages only.</b> Bulk sending may restrict your WhatsApp number. Use a separate business/alternate number. <span>केवल रोज़ के सीमित बिल/भुगतान संदेश भेजें। बहुत संदेश भेजने पर WhatsApp नंबर सीमित हो सकता है। अलग व्यवसाय/वैकल्पिक नंबर उपयोग करें।</span></aside>");
        builder.CloseElement();

        RenderPreview(builder);

        builder.CloseElement();

        // The save bar sits outside the settings column, below both the cards and the preview.
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "wa-bottom transaction-bottom");
        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "primary");
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddMarkupContent(165, "<kbd>Ctrl+S</kbd> Save settings · सेटिंग सेव करें");
        builder.CloseElement();
        builder.AddMarkupContent(166, " ");
        builder.AddMarkupContent(167, "<span>Bills save first; message failure never changes them. · बिल पहले सुरक्षित सेव होगा।</span>");
        builder.CloseElement();
    }

    private void RenderPreview(RenderTreeBuilder builder)
    {
        // With no editor open, this falls back to the enum's zero value, so the preview always
        // shows some template. That value must also have a template, or Template throws.
        var previewType = _editingType.GetValueOrDefault();
        var preview = Template(previewType);

        builder.OpenElement(117, "aside");
        builder.AddAttribute(118, "class", "tm-card tm-preview-card");
        builder.AddAttribute(119, "aria-label", "Message preview");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "tm-table-head");
        builder.OpenElement(122, "div");
        builder.AddMarkupContent(123, "<h2>Message preview · संदेश नमूना</h2> ");
        builder.OpenElement(124, "p");
        builder.AddContent(125, DocumentLabel(previewType));
        builder.CloseElement();
        builder.CloseElement();
        // Without an editor, the button opens one for the type being previewed. With an editor
        // open it offers Done, which only clears _editingType.
        if (_editingType is null)
        {
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "class", "secondary");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTemplate(previewType)));
            builder.AddMarkupContent(129, " Edit · बदलें ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "secondary");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddMarkupContent(133, "Done · हो गया");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_editingType is not null)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "tm-editor");
            builder.AddMarkupContent(136, "<label for=\"transactionMessageBody\">Message wording · संदेश का प्रारूप</label> ");
            builder.OpenElement(137, "textarea");
            builder.AddAttribute(138, "id", "transactionMessageBody");
            // The textarea is bound one way through value and oninput. Each keystroke replaces the
            // template, so the preview and the stored body stay in step.
            builder.AddAttribute(139, "value", preview.Body);
            builder.AddAttribute(140, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnBodyInput(previewType, e)));
            builder.AddAttribute(141, "aria-label", "Message template");
            builder.CloseElement();
            builder.AddMarkupContent(142, " ");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "tm-token-row");
            builder.AddAttribute(145, "aria-label", "Message fields");
            // Each token button appends its field to the end of the body, not at the cursor
            // position.
            foreach (var token in MessageTokens)
            {
                builder.OpenElement(146, "button");
                builder.AddAttribute(147, "type", "button");
                builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendToken(previewType, token)));
                builder.AddContent(149, token);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "message-preview");
        builder.AddMarkupContent(152, "<div class=\"preview-title\">Customer will receive · ग्राहक को यह मिलेगा</div> ");
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "preview-bubble");
        // AddContent encodes the text, so any markup typed into the template shows literally in
        // the bubble.
        builder.AddContent(155, PreviewMessage(preview.Body));
        builder.CloseElement();
        // The attachment area follows the previewed template's attachment mode. The file name
        // shown is fixed text, not the real document.
        if (preview.AttachmentMode != WhatsAppAttachmentMode.None)
            builder.AddMarkupContent(156, "<div class=\"preview-file\"><span>PDF</span> <div><b>Invoice.pdf</b><small>Bill attached · बिल साथ में</small></div></div>");
        else
            builder.AddMarkupContent(157, "<div class=\"tm-message-only\">Message only · केवल संदेश</div>");
        builder.CloseElement();
        builder.AddMarkupContent(158, " ");
        builder.AddMarkupContent(159, "<small class=\"tm-preview-note\"> Preview uses example values. The saved bill supplies the real customer, number and amount. · यह केवल नमूना है; असली बिल की सही जानकारी भेजी जाएगी। </small>");

        builder.CloseElement();
    }

    private void RenderQrDialog(RenderTreeBuilder builder)
    {
        // Clicking the backdrop closes the dialog. The section stops click propagation, so clicks
        // inside it never reach the backdrop.
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "wa-modal-backdrop");
        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseQr));
        builder.OpenElement(171, "section");
        builder.AddAttribute(172, "class", "wa-modal wa-qr-modal");
        builder.AddAttribute(173, "role", "dialog");
        builder.AddAttribute(174, "aria-modal", "true");
        builder.AddAttribute(175, "aria-labelledby", "qrTitle");
        builder.AddEventStopPropagationAttribute(176, "onclick", true);

        builder.OpenElement(177, "button");
        builder.AddAttribute(178, "class", "wa-modal-x");
        builder.AddAttribute(179, "data-modal-close");
        builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseQr));
        builder.AddAttribute(181, "aria-label", "Close");
        builder.AddMarkupContent(182, "×");
        builder.CloseElement();
        builder.AddMarkupContent(183, " ");
        builder.AddMarkupContent(184, "<h2 id=\"qrTitle\">Connect WhatsApp · व्हाट्सऐप जोड़ें</h2>");

        // Chooses one of three states in priority order. Connected shows success. A QR data URL
        // shows the code to scan. Otherwise a spinner appears with the status label, any error
        // text and, only in the Error state, a retry button.
        if (_status.State == WhatsAppConnectionState.Connected)
        {
            builder.AddMarkupContent(185, "<div class=\"wa-qr-success\"><span>✓</span><b>Connected · जुड़ गया</b></div> ");
            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "class", "primary");
            builder.AddAttribute(188, "data-modal-default");
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseQr));
            builder.AddMarkupContent(190, "Done · हो गया");
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_status.QrDataUrl))
        {
            builder.OpenElement(191, "img");
            builder.AddAttribute(192, "class", "wa-qr");
            // The data URL goes straight into src, so the image comes from the status object
            // without another request.
            builder.AddAttribute(193, "src", _status.QrDataUrl);
            builder.AddAttribute(194, "alt", "WhatsApp linking QR code");
            builder.CloseElement();
            builder.AddMarkupContent(195, " ");
            builder.AddMarkupContent(196, "<p>On the phone: WhatsApp → Linked devices → Link a device.</p> ");
            builder.AddMarkupContent(197, "<p class=\"hi\">फोन में WhatsApp → Linked devices → Link a device खोलें।</p>");
        }
        else
        {
            builder.AddMarkupContent(198, "<div class=\"wa-spinner\"></div> ");
            builder.OpenElement(199, "p");
            builder.AddContent(200, StatusLabel());
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(_status.Error))
            {
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "wa-inline-warning");
                builder.AddContent(203, Friendly(_status.Error));
                builder.CloseElement();
            }
            if (_status.State == WhatsAppConnectionState.Error)
            {
                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "class", "primary");
                builder.AddAttribute(206, "data-modal-default");
                builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
                builder.AddMarkupContent(208, "Try again · दोबारा कोशिश करें");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(209, "<small>Esc closes · Esc से बंद करें</small>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters: the history flag is read before the settings load, and the status is fetched
    /// last.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Host.OpenTransactionMessageHistory) _activeView = "history";
        _settings = Messaging.GetSettings();
        // AutoSendMessageOnly is folded into AutoAttachConfiguredPdf so the master switch shows
        // on. A later save then stores the attach mode.
        if (_settings.SendMode == WhatsAppSendMode.AutoSendMessageOnly)
            _settings.SendMode = WhatsAppSendMode.AutoAttachConfiguredPdf;
        await RefreshStatus();
    }
    /// <summary>
    /// Focusing only on the first render makes the shortcuts work at once without pulling focus
    /// back on later renders.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first) { if (first) await _root.FocusAsync(); }

    /// <summary>
    /// Clearing _notice removes an earlier save or error message once a setting changes.
    /// </summary>
    private void ToggleMessages(ChangeEventArgs e) { _settings.SendMode = (bool)e.Value! ? WhatsAppSendMode.AutoAttachConfiguredPdf : WhatsAppSendMode.ManualOnly; _notice = null; }
    /// <summary>
    /// Templates are records, so with builds a changed copy, which Replace swaps into the list
    /// instead of editing the existing instance.
    /// </summary>
    private void SetEnabled(WhatsAppDocumentType type, bool value) => Replace(type, Template(type) with { Enabled = value });
    private void SetPdf(WhatsAppDocumentType type, bool value) => Replace(type, Template(type) with { AttachmentMode = value ? WhatsAppAttachmentMode.Pdf : WhatsAppAttachmentMode.None });
    private void SetBody(WhatsAppDocumentType type, string value) => Replace(type, Template(type) with { Body = value });
    /// <summary>
    /// A null input value becomes an empty body instead of null.
    /// </summary>
    private void OnBodyInput(WhatsAppDocumentType type, ChangeEventArgs e) => SetBody(type, e.Value?.ToString() ?? string.Empty);
    /// <summary>
    /// Finds the template's position by type and overwrites it there, keeping list order. Like the
    /// other edits, it clears the notice.
    /// </summary>
    private void Replace(WhatsAppDocumentType type, WhatsAppTemplateSetting value)
    {
        var index = _settings.Templates.FindIndex(x => x.DocumentType == type);
        _settings.Templates[index] = value;
        _notice = null;
    }
    private void EditTemplate(WhatsAppDocumentType type) => _editingType = type;
    private void CloseEditor() => _editingType = null;
    /// <summary>
    /// Adds a space only when the body is non-empty and does not already end in whitespace. "Hello"
    /// plus {Date} gives "Hello {Date}". "Hello " gives the same result. An empty body gives
    /// "{Date}".
    /// </summary>
    private void AppendToken(WhatsAppDocumentType type, string token)
    {
        var current = Template(type);
        var join = current.Body.Length == 0 || char.IsWhiteSpace(current.Body[^1]) ? "" : " ";
        Replace(type, current with { Body = current.Body + join + token });
    }
    /// <summary>
    /// Runs synchronously and sends the whole working copy in one call. It shows either a success
    /// notice or the service's error passed through Friendly.
    /// </summary>
    private void Save()
    {
        var result = Messaging.SaveSettings(_settings);
        _noticeError = !result.Success;
        _notice = result.Success ? "Settings saved · सेटिंग सेव हो गई" : Friendly(result.Error);
    }

    /// <summary>
    /// Opens the dialog before awaiting, so a spinner appears at once. If ConnectAsync throws, the
    /// dialog closes and the reported message becomes an error notice. The finally block resets
    /// _busy on both paths.
    /// </summary>
    private async Task Connect()
    {
        _busy = true; _showQr = true; _notice = null;
        // Polling starts only after ConnectAsync returns, so the loop begins from that status.
        try { _status = await Messaging.ConnectAsync(); StartPolling(); }
        catch (Exception ex) { _showQr = false; _noticeError = true; _notice = UiErrorReporter.ReportReadOnly(ex, "Could not connect to WhatsApp"); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Token source for the single live poll loop. StartPolling and CloseQr cancel it, and Dispose
    /// also disposes it.
    /// </summary>
    private CancellationTokenSource? _poll;
    /// <summary>
    /// Cancels any earlier loop before starting a new one, so only one poll runs. The task is not
    /// awaited, so the caller returns while polling continues.
    /// </summary>
    private void StartPolling() { _poll?.Cancel(); _poll = new(); _ = PollAsync(_poll.Token); }
    /// <summary>
    /// Polls every 900 ms while the dialog is open and the phone is not yet connected. It stops on
    /// cancellation, a closed dialog, a Connected or Error status, or disposal of the component.
    /// </summary>
    private async Task PollAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _showQr && _status.State != WhatsAppConnectionState.Connected)
        {
            // Cancellation during the wait ends the loop quietly instead of raising an exception.
            try { await Task.Delay(900, token); } catch (OperationCanceledException) { break; }
            // Any failure other than cancellation closes the dialog and sets an error notice. The
            // loop then renders once more and exits at the closed-dialog check.
            try { _status = await Messaging.ConnectionStatusAsync(token); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _noticeError = true; _notice = UiErrorReporter.ReportReadOnly(ex, "Lost contact while waiting for the QR scan"); _showQr = false; }
            // The loop runs outside Blazor's event handling, so re-rendering goes through
            // InvokeAsync. Once the component is disposed, that call throws
            // ObjectDisposedException and the loop stops.
            try { await InvokeAsync(StateHasChanged); }
            catch (ObjectDisposedException) { break; }
            if (!_showQr || _status.State is WhatsAppConnectionState.Connected or WhatsAppConnectionState.Error) break;
        }
    }

    /// <summary>
    /// Replaces the shared status. When bound as a click or F5 handler, the component re-renders
    /// after it completes.
    /// </summary>
    private async Task RefreshStatus()
    {
        try { _status = await Messaging.ConnectionStatusAsync(); }
        catch (Exception ex) { _noticeError = true; _notice = UiErrorReporter.ReportReadOnly(ex, "Could not check WhatsApp status"); }
    }
    private async Task Logout()
    {
        // Uses the browser's confirm dialog. Cancelling returns without calling the service or
        // changing any state.
        if (!await JS.InvokeAsync<bool>("confirm", "Disconnect this PC from WhatsApp? · इस PC से WhatsApp हटाएँ?")) return;
        // The status is reset locally to NotConnected only after LogoutAsync succeeds. On failure
        // the old status stays, and the exception text is shown through Friendly.
        try { await Messaging.LogoutAsync(); _status = new(WhatsAppConnectionState.Disconnected); _noticeError = false; _notice = "Disconnected · WhatsApp हट गया"; }
        catch (Exception ex) { _noticeError = true; _notice = Friendly(ex.Message); }
    }
    /// <summary>
    /// Hiding the dialog and cancelling the token both stop the poll loop, whichever the loop
    /// checks first.
    /// </summary>
    private void CloseQr() { _showQr = false; _poll?.Cancel(); }

    /// <summary>
    /// Any state not listed here, including NotConnected, reads as not connected.
    /// </summary>
    private string StatusLabel() => _status.State switch
    {
        WhatsAppConnectionState.Connected   => "Connected · जुड़ा",
        WhatsAppConnectionState.NeedsQrScan => "Scan QR · QR स्कैन करें",
        WhatsAppConnectionState.Connecting  => "Connecting… · जुड़ रहा है…",
        WhatsAppConnectionState.Error       => "Needs attention · जाँचें",
        _                                   => "Not connected · जुड़ा नहीं"
    };

    /// <summary>
    /// Receipt and Payment share one symbol. DeliveryChallan and any other unlisted type fall
    /// through to the bullet.
    /// </summary>
    private static string DocumentIcon(WhatsAppDocumentType type) => type switch
    {
        WhatsAppDocumentType.SalesInvoice     => "🧾",
        WhatsAppDocumentType.PurchaseInvoice  => "🛒",
        WhatsAppDocumentType.SalesReturn      => "↩",
        WhatsAppDocumentType.PurchaseReturn   => "↪",
        WhatsAppDocumentType.Receipt          => "₹",
        WhatsAppDocumentType.Payment          => "₹",
        WhatsAppDocumentType.SalesOrder       => "📋",
        _                                     => "•"
    };

    /// <summary>
    /// Unlisted types fall back to the enum member's name.
    /// </summary>
    private static string DocumentLabel(WhatsAppDocumentType type) => type switch
    {
        WhatsAppDocumentType.SalesInvoice     => "Sales bill · बिक्री बिल",
        WhatsAppDocumentType.PurchaseInvoice  => "Purchase bill · खरीद बिल",
        WhatsAppDocumentType.SalesReturn      => "Sales return · बिक्री वापसी",
        WhatsAppDocumentType.PurchaseReturn   => "Purchase return · खरीद वापसी",
        WhatsAppDocumentType.Receipt          => "Money received · पैसा आया",
        WhatsAppDocumentType.Payment          => "Money paid · पैसा गया",
        WhatsAppDocumentType.SalesOrder       => "Sales order · बिक्री ऑर्डर",
        WhatsAppDocumentType.DeliveryChallan  => "Delivery challan · डिलीवरी चालान",
        _                                     => type.ToString()
    };

    /// <summary>
    /// Replaces each field with fixed sample text, ignoring case, so {date} and {Date} both change.
    /// {DocumentType} is replaced even though it has no insert button, and any other braces stay as
    /// typed.
    /// </summary>
    private static string PreviewMessage(string body) => body
        .Replace("{CompanyName}", "Ami Traders", StringComparison.OrdinalIgnoreCase)
        .Replace("{CustomerName}", "Ravi Kumar", StringComparison.OrdinalIgnoreCase)
        .Replace("{DocumentType}", "Invoice", StringComparison.OrdinalIgnoreCase)
        .Replace("{DocumentNumber}", "INV0009", StringComparison.OrdinalIgnoreCase)
        .Replace("{Date}", "29-07-2026", StringComparison.OrdinalIgnoreCase)
        .Replace("{Total}", "₹700.00", StringComparison.OrdinalIgnoreCase)
        .Replace("{Paid}", "₹700.00", StringComparison.OrdinalIgnoreCase)
        .Replace("{Balance}", "₹0.00", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank or missing number shows a generic phone label; otherwise the stored digits get a
    /// plus prefix.
    /// </summary>
    private static string DisplayPhone(string? phone) =>
        string.IsNullOrWhiteSpace(phone) ? "This phone · यह फोन" : "+" + phone;

    /// <summary>
    /// Turns raw error text into a user message. Blank text gives a generic retry message. Text
    /// containing not installed is kept and gets a reinstall hint added. Text containing
    /// unavailable becomes a reconnect prompt. Anything else passes through unchanged, and the not
    /// installed check runs first.
    /// </summary>
    private static string Friendly(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Something went wrong. Try again. · कुछ समस्या हुई।";
        if (value.Contains("not installed", StringComparison.OrdinalIgnoreCase))
            return value + " · WhatsApp सुविधा के लिए ऐप दोबारा इंस्टॉल करें।";
        if (value.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
            return "WhatsApp connector is not ready. Connect again. · WhatsApp दोबारा जोड़ें।";
        return value;
    }

    /// <summary>
    /// Calls a global JavaScript function by name, which the page must define.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Escape acts only while the QR dialog is open, F5 refreshes the status, and Ctrl+S saves,
    /// matching S in either case. Escape with the dialog closed falls through to the other checks,
    /// and none of them match it.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && _showQr) CloseQr();
        else if (e.Key == "F5") await RefreshStatus();
        else if (e.CtrlKey && e.Key.Equals("s", StringComparison.OrdinalIgnoreCase)) Save();
    }

    /// <summary>
    /// Cancelling first lets a running poll loop leave through its cancellation checks before the
    /// source is disposed.
    /// </summary>
    public void Dispose() { _poll?.Cancel(); _poll?.Dispose(); }
}
