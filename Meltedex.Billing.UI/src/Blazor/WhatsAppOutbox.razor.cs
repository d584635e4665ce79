/*
 * Renders a filterable, sortable list of outgoing WhatsApp bill and payment messages and lets the
 * user view, resend, send or remove each one. Every filter change calls Load. Load asks the
 * messaging service for the matching rows and the total count. It keeps the service order in
 * _natural and derives the displayed _rows from it through the table sort. Row buttons call the
 * service by message id, then call Load again, so the table always reflects stored state rather
 * than local edits. Keyboard shortcuts reach the component through one keydown handler on the
 * focused root div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Message history — every WhatsApp send, retry and removal.</summary>
public class WhatsAppOutbox : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WhatsAppMessagingService Messaging { get; set; } = null!;
    /// <summary>
    /// The host is a required parameter. Embedded switches between a full-page layout with a theme
    /// toggle and a compact header used when the list sits inside another screen.
    /// </summary>
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = null!;
    [Parameter] public bool Embedded { get; set; }
    /// <summary>
    /// Captured during render and focused after the first render, so the root div's keydown handler
    /// receives F5, Esc and Ctrl+F without a click first.
    /// </summary>
    private ElementReference _root;

    /// <summary>
    /// The default range runs from one month before today to today, both at midnight, so the first
    /// Load has a bounded window.
    /// </summary>
    private DateTime _from = DateTime.Today.AddMonths(-1);
    private DateTime _to = DateTime.Today;
    private string _query = "";
    private string _statusText = "";
    /// <summary>
    /// _rows is what the table shows and is always rebuilt from _natural by ReSort; it is never
    /// loaded directly.
    /// </summary>
    private List<WhatsAppOutboxMessage> _rows = [];
    private readonly Common.TableSort _sort = new();
    /// <summary>
    /// Holds rows in the order the service returned them, so a header click can re-sort without
    /// another service call.
    /// </summary>
    private List<WhatsAppOutboxMessage> _natural = [];
    private WhatsAppOutboxMessage? _selected;
    /// <summary>
    /// Count of all messages that match the filter, which can exceed the rows loaded; the summary
    /// compares the two.
    /// </summary>
    private int _total;
    /// <summary>
    /// A null or blank notice hides the banner; _noticeError picks the bad or good style.
    /// </summary>
    private string? _notice;
    private bool _noticeError;
    /// <summary>
    /// The token source of the newest pending search delay; each keystroke cancels the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? _searchDelay;

    /// <summary>
    /// Sequence numbers here are fixed per source position and repeat inside loops, which Blazor's
    /// diffing relies on; new markup needs its own unused constants, never values computed at run
    /// time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Embedded ? "wa-history-embedded" : "app wa-app");
        // tabindex makes the div focusable, which the FocusAsync call after the first render and
        // the keyboard shortcuts depend on.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        // Only the full-page layout gets the theme toggle; both layouts wire Refresh to the same
        // Load.
        if (!Embedded)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bar");
            builder.AddMarkupContent(7, "<div><h1>Message History <span class=\"hi\">संदेश सूची</span></h1>\r\n        <div class=\"sub\">Bills and payment messages · बिल और भुगतान संदेश</div></div>\r\n      <span class=\"sp\"></span>\r\n      ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "tb");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddMarkupContent(11, "⟳ Refresh ");
            builder.AddMarkupContent(12, "<kbd>F5</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n      ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "tbtn");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
            builder.AddMarkupContent(17, "◐");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "embedded-history-head");
            builder.AddMarkupContent(20, "<div><h2>Message history · भेजे गए संदेश</h2><p>Check sent, waiting or failed messages · भेजे गए या रुके संदेश देखें</p></div>\r\n      ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "tb");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddMarkupContent(24, "⟳ Refresh ");
            builder.AddMarkupContent(25, "<kbd>F5</kbd>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "filters wa-outbox-filters");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "fbox");
        builder.AddMarkupContent(30, "<span class=\"lbl\">From · से</span>\r\n      ");
        builder.OpenComponent<DateBox>(31);
        // DateBox gets and returns dates as yyyy-MM-dd text; FromChanged and ToChanged parse it
        // back and ignore values that do not parse.
        builder.AddComponentParameter(32, "Value", _from.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(33, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, FromChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n    ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "fbox");
        builder.AddMarkupContent(37, "<span class=\"lbl\">To · तक</span>\r\n      ");
        builder.OpenComponent<DateBox>(38);
        builder.AddComponentParameter(39, "Value", _to.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(40, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n    ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "fbox");
        builder.AddMarkupContent(44, "<span class=\"lbl\">Status · स्थिति</span>\r\n      ");
        builder.OpenElement(45, "select");
        // The selected value is the status text stored in _statusText; the All option has an empty
        // value, which Filter treats as no status filter.
        builder.AddAttribute(46, "value", _statusText);
        builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
        builder.OpenElement(48, "option");
        builder.AddAttribute(49, "value");
        builder.AddMarkupContent(50, "All · सभी");
        builder.CloseElement();
        // One option per enum member, labelled by StatusLabel, so a new status appears here
        // without changes to this markup.
        foreach (var status in Enum.GetValues<WhatsAppOutboxStatus>())
        {
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", status);
            builder.AddContent(53, StatusLabel(status));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n    ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "fbox wa-find");
        builder.AddMarkupContent(57, "<span class=\"lbl\">Find customer, bill or mobile · ग्राहक, बिल या मोबाइल खोजें <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(58, "input");
        // This id is the target of the Ctrl+F handler in OnKey; the two must match.
        builder.AddAttribute(59, "id", "waOutboxFind");
        builder.AddAttribute(60, "value", _query);
        // oninput fires on every keystroke, so QueryChanged delays the actual search.
        builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, QueryChanged));
        builder.AddAttribute(62, "placeholder", "e.g. Sharma, INV0082, 98765…");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_notice))
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "wa-notice " + (_noticeError ? "bad" : "good"));
            builder.AddAttribute(65, "role", "status");
            builder.AddContent(66, _notice);
            builder.CloseElement();
        }

        // The counts appear twice, once for each language, both from the same two fields.
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "summary");
        builder.OpenElement(69, "span");
        builder.AddContent(70, "Showing ");
        builder.OpenElement(71, "b");
        builder.AddContent(72, _rows.Count);
        builder.CloseElement();
        builder.AddContent(73, " of ");
        builder.OpenElement(74, "b");
        builder.AddContent(75, _total);
        builder.CloseElement();
        builder.AddMarkupContent(76, " messages · ");
        builder.OpenElement(77, "b");
        builder.AddContent(78, _rows.Count);
        builder.CloseElement();
        builder.AddContent(79, " / ");
        builder.OpenElement(80, "b");
        builder.AddContent(81, _total);
        builder.CloseElement();
        builder.AddMarkupContent(82, " संदेश");
        builder.CloseElement();
        // Shown only when more messages match than were loaded, for example 620 matches against
        // 500 rows.
        if (_total > _rows.Count)
            builder.AddMarkupContent(83, "<span class=\"warn\">Narrow the dates or search · तारीख/खोज कम करें</span>");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n\r\n  ");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "wrap wa-outbox-table");
        builder.OpenElement(87, "table");
        builder.OpenElement(88, "thead");
        builder.OpenElement(89, "tr");

        builder.OpenElement(90, "th");
        // The header class and the mark text come from the shared sort state, so the active column
        // and its direction show on the header.
        builder.AddAttribute(91, "class", "l " + _sort.Class("When"));
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("When")));
        builder.AddMarkupContent(93, "When · समय ");
        builder.AddContent(94, _sort.Mark("When"));
        builder.CloseElement();

        builder.OpenElement(95, "th");
        builder.AddAttribute(96, "class", "l " + _sort.Class("Who"));
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Who")));
        builder.AddMarkupContent(98, "Customer / mobile · ग्राहक / मोबाइल ");
        builder.AddContent(99, _sort.Mark("Who"));
        builder.CloseElement();
        builder.AddMarkupContent(100, "\r\n        ");

        builder.OpenElement(101, "th");
        builder.AddAttribute(102, "class", "l " + _sort.Class("Doc"));
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Doc")));
        builder.AddMarkupContent(104, "Document · बिल ");
        builder.AddContent(105, _sort.Mark("Doc"));
        builder.CloseElement();

        builder.OpenElement(106, "th");
        builder.AddAttribute(107, "class", "l " + _sort.Class("Status"));
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Status")));
        builder.AddMarkupContent(109, "Status · स्थिति ");
        builder.AddContent(110, _sort.Mark("Status"));
        builder.CloseElement();
        builder.AddMarkupContent(111, "\r\n        ");
        builder.AddMarkupContent(112, "<th class=\"l\">Last result · अंतिम जानकारी</th>");
        builder.AddMarkupContent(113, "<th>Action · काम</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\r\n      ");

        builder.OpenElement(115, "tbody");
        foreach (var row in _rows)
        {
            // Computed once per row and used for both the visible text and the tooltip, since the
            // cell clips long text.
            var last = LastResult(row);
            builder.OpenElement(116, "tr");

            builder.OpenElement(117, "td");
            builder.AddAttribute(118, "class", "l num");
            builder.AddContent(119, row.CreatedAt.ToString("dd-MM-yyyy HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n            ");

            builder.OpenElement(121, "td");
            builder.AddAttribute(122, "class", "l");
            builder.OpenElement(123, "b");
            // Rows without a party show a dash; the phone below is printed with a leading plus
            // added here.
            builder.AddContent(124, row.Party?.Name ?? "—");
            builder.CloseElement();
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "meta");
            builder.AddContent(127, "+");
            builder.AddContent(128, row.RecipientPhone);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n            ");

            builder.OpenElement(130, "td");
            builder.AddAttribute(131, "class", "l");
            builder.OpenElement(132, "b");
            builder.AddContent(133, row.DocumentNumber);
            builder.CloseElement();
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "meta");
            builder.AddContent(136, DocumentLabel(row.DocumentType));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n            ");

            builder.OpenElement(138, "td");
            builder.AddAttribute(139, "class", "l");
            builder.OpenElement(140, "span");
            // The lowercased enum name becomes a style class, so a failed row gets wa-row-status
            // failed.
            builder.AddAttribute(141, "class", "wa-row-status " + row.Status.ToString().ToLowerInvariant());
            builder.AddContent(142, StatusLabel(row.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n            ");

            builder.OpenElement(144, "td");
            builder.AddAttribute(145, "class", "l");
            builder.OpenElement(146, "span");
            builder.AddAttribute(147, "class", "meta cliptext");
            builder.AddAttribute(148, "title", last);
            builder.AddContent(149, last);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(150, "\r\n            ");

            builder.OpenElement(151, "td");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "wa-row-actions");
            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "class", "mini");
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetails(row)));
            builder.AddMarkupContent(157, "View · देखें");
            builder.CloseElement();
            // Failed rows get Retry and Pending rows get Send now. Sending, Sent and Cancelled
            // rows only offer View.
            if (row.Status == WhatsAppOutboxStatus.Failed)
            {
                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "class", "mini");
                builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Retry(row)));
                builder.AddMarkupContent(161, "Retry · फिर भेजें");
                builder.CloseElement();
            }
            else if (row.Status == WhatsAppOutboxStatus.Queued)
            {
                builder.OpenElement(162, "button");
                builder.AddAttribute(163, "class", "mini");
                builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendPending(row)));
                builder.AddMarkupContent(165, "Send now · अभी भेजें");
                builder.CloseElement();
            }
            // Cancel is offered for the same two states that have a send action, never for
            // messages already sent, in flight or removed.
            if (row.Status is WhatsAppOutboxStatus.Queued or WhatsAppOutboxStatus.Failed)
            {
                builder.OpenElement(166, "button");
                builder.AddAttribute(167, "class", "mini danger");
                builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cancel(row)));
                builder.AddMarkupContent(169, "Cancel · हटाएँ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty message depends only on the loaded rows, so it also shows when loading failed
        // and the list is empty.
        if (_rows.Count == 0)
            builder.AddMarkupContent(170, "<div class=\"empty\"><div class=\"big\">No messages found · कोई संदेश नहीं</div>\r\n        <div>Clear the search or widen the dates. · खोज हटाएँ या तारीख बढ़ाएँ।</div></div>");
        builder.CloseElement();

        // The dialog shows the row object captured by ShowDetails; a later Load replaces the lists
        // but not _selected.
        if (_selected is not null)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "wa-modal-backdrop");
            // A click on the backdrop closes the dialog.
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetails));
            builder.OpenElement(174, "section");
            builder.AddAttribute(175, "class", "wa-modal wa-message-detail");
            builder.AddAttribute(176, "role", "dialog");
            builder.AddAttribute(177, "aria-modal", "true");
            // Stops clicks inside the dialog from reaching the backdrop, which would otherwise
            // close it on every click.
            builder.AddEventStopPropagationAttribute(178, "onclick", true);
            builder.OpenElement(179, "button");
            builder.AddAttribute(180, "class", "wa-modal-x");
            builder.AddAttribute(181, "data-modal-close");
            builder.AddAttribute(182, "aria-label", "Close");
            builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetails));
            builder.AddMarkupContent(184, "×");
            builder.CloseElement();
            builder.AddMarkupContent(185, "\r\n        ");
            builder.OpenElement(186, "h2");
            builder.AddContent(187, _selected.DocumentNumber);
            builder.CloseElement();
            builder.AddMarkupContent(188, "\r\n        ");

            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "wa-detail-grid");
            builder.AddMarkupContent(191, "<span>To · किसे</span>");
            builder.OpenElement(192, "b");
            builder.AddContent(193, _selected.Party?.Name ?? "Customer");
            builder.AddMarkupContent(194, " · +");
            builder.AddContent(195, _selected.RecipientPhone);
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n          ");
            builder.AddMarkupContent(197, "<span>Status · स्थिति</span>");
            builder.OpenElement(198, "b");
            builder.AddContent(199, StatusLabel(_selected.Status));
            builder.CloseElement();
            builder.AddMarkupContent(200, "\r\n          ");
            builder.AddMarkupContent(201, "<span>Attempts · कोशिश</span>");
            builder.OpenElement(202, "b");
            builder.AddContent(203, _selected.AttemptCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(204, "\r\n        ");

            builder.AddMarkupContent(205, "<label>Message · संदेश</label>\r\n        ");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "wa-message-copy");
            builder.AddContent(208, _selected.MessageText);
            builder.CloseElement();
            // The raw error is passed through Friendly, the same mapping the table uses.
            if (!string.IsNullOrWhiteSpace(_selected.LastError))
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "wa-inline-warning");
                builder.AddContent(211, Friendly(_selected.LastError));
                builder.CloseElement();
            }
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "class", "tb");
            builder.AddAttribute(214, "data-modal-default");
            builder.AddAttribute(215, "data-modal-close");
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetails));
            builder.AddMarkupContent(217, "<kbd>Esc</kbd> Close · बंद करें");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds a new key map on every access. Who falls back to the phone when there is no party.
    /// Status sorts by its display label, so the order follows the label text and not the enum's
    /// declared order.
    /// </summary>
    private Dictionary<string, Func<WhatsAppOutboxMessage, IComparable>> SortKeys => new()
    {
        ["When"] = r => r.CreatedAt,
        ["Who"] = r => r.Party?.Name ?? r.RecipientPhone,
        ["Doc"] = r => r.DocumentNumber,
        ["Status"] = r => StatusLabel(r.Status),
    };

    /// <summary>
    /// Always sorts from _natural, so repeated header clicks never compound earlier sorts.
    /// </summary>
    private void ReSort() => _rows = _sort.Apply(_natural, SortKeys);
    /// <summary>
    /// Updates the sort state for the clicked column first, then rebuilds _rows with the new state.
    /// </summary>
    private void SortNow(string key) { _sort.By(key); ReSort(); }

    /// <summary>
    /// Loads synchronously during initialization, so the first render already has rows or an error
    /// notice.
    /// </summary>
    protected override void OnInitialized() => Load();

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await _root.FocusAsync();
    }

    /// <summary>
    /// Blank or whitespace search becomes null and other text is trimmed. A status text that does
    /// not parse, such as the empty All value, becomes null, meaning all statuses.
    /// </summary>
    private WhatsAppOutboxFilter Filter() =>
        new(
            _from,
            _to,
            string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
            Enum.TryParse<WhatsAppOutboxStatus>(_statusText, out var status) ? status : null);

    /// <summary>
    /// Reads the current filter fields and replaces the rows, the count and the notice. On failure
    /// the previous rows stay on screen with an error notice.
    /// </summary>
    private void Load()
    {
        // A reversed range is rejected before any service call. For example, From 10-05 and To
        // 01-05 leave the old rows and show this error.
        if (_from > _to)
        {
            _noticeError = true;
            _notice = "From date cannot be after To date · पहली तारीख बाद में नहीं हो सकती";
            return;
        }
        try
        {
            var filter = Filter();
            // The service gets the filter and 500; ReSort must follow at once so _rows matches the
            // new data.
            _natural = Messaging.SearchOutbox(filter, 500);
            ReSort();
            // Counted separately with the same filter object, so the total and the loaded rows
            // describe the same query.
            _total = Messaging.CountOutbox(filter);
            // A successful load clears any earlier notice, including an error left by a bad date
            // range.
            _notice = null;
        }
        catch (Exception ex)
        {
            _noticeError = true;
            // The reporter's returned text becomes the banner message.
            _notice = UI.Common.UiErrorReporter.ReportReadOnly(ex, "Could not load WhatsApp messages");
        }
    }

    /// <summary>
    /// Only a parseable date updates _from and reloads; anything else leaves the filter unchanged.
    /// </summary>
    private void FromChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            _from = d;
            Load();
        }
    }

    private void ToChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            _to = d;
            Load();
        }
    }

    /// <summary>
    /// A null value becomes empty text, which Filter reads as all statuses.
    /// </summary>
    private void StatusChanged(ChangeEventArgs e)
    {
        _statusText = e.Value?.ToString() ?? "";
        Load();
    }

    /// <summary>
    /// Debounces the search. Typing S, h, a quickly starts three delays; the first two are
    /// cancelled by the next keystroke and return, and only the last runs Load once 180 ms pass
    /// with no input.
    /// </summary>
    private async Task QueryChanged(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        // The query text is stored before the delay, so the field keeps every keystroke even when
        // a search is skipped.
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        try { await Task.Delay(180, delay.Token); }
        catch (OperationCanceledException) { return; }
        Load();
    }

    /// <summary>
    /// A resend happens in two steps: Retry asks the service to queue the failed message again by
    /// id, and SendPending then dispatches it.
    /// </summary>
    private async Task Retry(WhatsAppOutboxMessage row)
    {
        var queued = Messaging.Retry(row.Id);
        // If the service refuses to queue it, the error is shown and nothing is sent or reloaded.
        if (!queued.Success)
        {
            Notice(queued.Error, true);
            return;
        }
        await SendPending(row);
    }

    /// <summary>
    /// Dispatches the message by id, reloads so the row shows its stored status, then sets a
    /// success or mapped error notice, which the reload would otherwise clear.
    /// </summary>
    private async Task SendPending(WhatsAppOutboxMessage row)
    {
        var result = await Messaging.DispatchAsync(row.Id);
        Load();
        Notice(result.Success ? "Message sent · संदेश भेज दिया" : Friendly(result.Error), !result.Success);
    }

    /// <summary>
    /// Asks the browser confirm dialog first; a false answer returns before the service is called.
    /// </summary>
    private async Task Cancel(WhatsAppOutboxMessage row)
    {
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Remove {row.DocumentNumber} from the outbox? · सूची से हटाएँ?"))
            return;
        // Cancellation goes through the service by id; the reload that follows restyles the row
        // according to the stored status, and the notice is set after it.
        var result = Messaging.Cancel(row.Id);
        Load();
        Notice(result.Success ? "Removed from outbox · सूची से हटा दिया" : Friendly(result.Error), !result.Success);
    }

    /// <summary>
    /// Sets the banner text and its style together, so a message never shows with the style of an
    /// earlier one.
    /// </summary>
    private void Notice(string value, bool error)
    {
        _notice = value;
        _noticeError = error;
    }

    /// <summary>
    /// The dialog keeps a reference to the row, not a copy, and closing only clears that reference.
    /// </summary>
    private void ShowDetails(WhatsAppOutboxMessage row) => _selected = row;
    private void CloseDetails() => _selected = null;

    /// <summary>
    /// Labels pair English and Hindi text. Unknown enum values fall back to their name, so a new
    /// status still renders.
    /// </summary>
    private static string StatusLabel(WhatsAppOutboxStatus status) => status switch
    {
        WhatsAppOutboxStatus.Queued => "Waiting · बाकी",
        WhatsAppOutboxStatus.Sending => "Sending · भेज रहा है",
        WhatsAppOutboxStatus.Sent => "Sent · भेजा",
        WhatsAppOutboxStatus.Failed => "Not sent · नहीं भेजा",
        WhatsAppOutboxStatus.SkippedNoConsent => "Removed · हटाया",
        _ => status.ToString(),
    };

    /// <summary>
    /// Same fallback as StatusLabel: a type with no label shows its enum name.
    /// </summary>
    private static string DocumentLabel(WhatsAppDocumentType type) => type switch
    {
        WhatsAppDocumentType.SalesInvoice => "Sales bill · बिक्री बिल",
        WhatsAppDocumentType.PurchaseInvoice => "Purchase bill · खरीद बिल",
        WhatsAppDocumentType.SalesReturn => "Sales return · बिक्री वापसी",
        WhatsAppDocumentType.PurchaseReturn => "Purchase return · खरीद वापसी",
        WhatsAppDocumentType.Receipt => "Money received · पैसा आया",
        WhatsAppDocumentType.Payment => "Money paid · पैसा गया",
        WhatsAppDocumentType.Reminder => "Payment reminder · बकाया याद",
        WhatsAppDocumentType.SalesOrder => "Sales order · बिक्री ऑर्डर",
        WhatsAppDocumentType.PurchaseOrder => "Purchase order · खरीद ऑर्डर",
        WhatsAppDocumentType.Quotation => "Quotation · कोटेशन",
        WhatsAppDocumentType.DeliveryChallan => "Delivery challan · डिलीवरी चालान",
        _ => type.ToString(),
    };

    /// <summary>
    /// Picks one summary in priority order: a sent time, then an error, then the attempt count,
    /// then not attempted. A Failed row with no error text and 2 attempts shows Attempts: 2.
    /// </summary>
    private static string LastResult(WhatsAppOutboxMessage row)
    {
        // A Sent row without SentAt does not stop here and falls through to the later checks.
        if (row.Status == WhatsAppOutboxStatus.Sent && row.SentAt.HasValue)
            return "Sent " + row.SentAt.Value.ToString("dd-MM-yyyy HH:mm");
        if (!string.IsNullOrWhiteSpace(row.LastError))
            return Friendly(row.LastError);
        if (row.AttemptCount != 0)
            return $"Attempts: {row.AttemptCount}";
        return "Not attempted yet · अभी कोशिश नहीं हुई";
    }

    /// <summary>
    /// Turns service error text into short user messages. Blank input gets a generic reconnect
    /// hint; matches are case-insensitive substring checks, tried in order.
    /// </summary>
    private static string Friendly(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Try again or reconnect WhatsApp · दोबारा कोशिश करें या WhatsApp जोड़ें";
        if (value.Contains("registered on WhatsApp", StringComparison.OrdinalIgnoreCase))
            return "This mobile is not on WhatsApp · इस मोबाइल पर WhatsApp नहीं है";
        if (value.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
            return "WhatsApp is not connected on this PC · इस PC पर WhatsApp जुड़ा नहीं है";
        // Other text passes through, capped at 150 characters: a 200-character error shows its
        // first 150 characters followed by an ellipsis.
        return value.Length > 150 ? value[..150] + "…" : value;
    }

    /// <summary>
    /// Calls a page-level script function by name; the function itself is defined outside this
    /// component.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Handles shortcuts only while focus is inside the root div, the only element with this
    /// keydown handler.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // Escape only closes an open dialog and returns, so it never falls through to the other
        // keys.
        if (e.Key == "Escape" && _selected is not null) { CloseDetails(); return; }
        if (e.Key == "F5") { Load(); return; }
        // Ctrl+F in either case passes the search input's id to a page script, which is expected
        // to focus that element.
        if (e.CtrlKey && e.Key.Equals("f", StringComparison.OrdinalIgnoreCase))
            await JS.InvokeVoidAsync("dalrovioFocus", "waOutboxFind");
    }
}
