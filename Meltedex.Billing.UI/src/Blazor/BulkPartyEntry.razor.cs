/*
 * Runs a grid of party rows (customers and suppliers) that the user edits in place, checks every
 * row that holds data, and sends the whole sheet to BulkPartyService in one request. Keystrokes
 * reach Changed through each cell's input handler, and the JavaScript grid calls back through the
 * JSInvokable methods to add, copy, insert and delete rows. Each edit restarts a short timer that
 * stores the filled rows as a per-company draft, and the first renders restore that draft and the
 * chosen columns. Saving runs in order: local checks, then the service, then an optional review of
 * similar names that resends the same request with approval.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public class BulkPartyEntry : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Only used to raise or clear the host's unsaved-changes flag, and every call goes through a
    /// null check, so the component also runs without a host.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private BulkPartyService Bulk { get; set; } = default!;

    /// <summary>
    /// One sheet line kept as raw text exactly as typed or pasted, so invalid input survives until
    /// BuildRequest parses and checks it.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Given to SetKey when the row is rendered, so Blazor keeps each table row tied to its own
        /// Row object when rows are inserted or deleted above it.
        /// </summary>
        public Guid Key { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string PartyType { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Gstin { get; set; } = "";
        public string State { get; set; } = "";
        public string City { get; set; } = "";
        public string CreditDays { get; set; } = "";
        public string CreditLimit { get; set; } = "";
        public string OpeningBalance { get; set; } = "";
        public string OpeningDirection { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string Address { get; set; } = "";
        public string Pincode { get; set; } = "";
        public string Email { get; set; } = "";
        public string Pan { get; set; } = "";
        public string Wholesale { get; set; } = "";
        /// <summary>
        /// Maps a field name to its message, one message per field. It is excluded from JSON, so
        /// drafts and duplicated rows never carry old errors.
        /// </summary>
        [JsonIgnore] public Dictionary<string, string> Errors { get; } = new();
        /// <summary>
        /// PartyType, State, OpeningDirection and Wholesale are left out on purpose. Those are the
        /// fields Changed fills with defaults, so a row that holds only defaults still counts as
        /// empty and is neither saved nor drafted.
        /// </summary>
        [JsonIgnore] public bool HasData => !string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Phone) || !string.IsNullOrWhiteSpace(Gstin) || !string.IsNullOrWhiteSpace(City) || !string.IsNullOrWhiteSpace(ContactPerson) || !string.IsNullOrWhiteSpace(Address) || !string.IsNullOrWhiteSpace(Pincode) || !string.IsNullOrWhiteSpace(Email) || !string.IsNullOrWhiteSpace(Pan) || !string.IsNullOrWhiteSpace(CreditDays) || !string.IsNullOrWhiteSpace(CreditLimit) || !string.IsNullOrWhiteSpace(OpeningBalance);
    }

    /// <summary>
    /// Field is the key used by Value, Changed, the error map and the visibility sets. Suggest
    /// names an entry in _suggestions, and Mandatory columns can never be hidden.
    /// </summary>
    private sealed record Column(string Field, string English, string Secondary, string Css, string Placeholder, string InputMode, bool Mandatory = false, string? Suggest = null);

    /// <summary>
    /// The sheet in display order, never shorter than 20 rows. A row's index plus one is the
    /// RowNumber sent to the service and used to map its errors back.
    /// </summary>
    private readonly List<Row> _rows = [];
    private readonly List<Column> _columns = [];
    /// <summary>
    /// Keyed by Column.Suggest, not by field name, and sent to the JavaScript grid only once.
    /// </summary>
    private readonly Dictionary<string, string[]> _suggestions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A non-empty list means the similar-name review is open. It is paired with _pendingRequest,
    /// which holds the request to resend once the user approves.
    /// </summary>
    private readonly List<BulkPartyRowIssue> _pendingWarnings = [];
    /// <summary>
    /// Field names shown in the grid. It can also hold names that match no column, but
    /// VisibleColumns filters through _columns, so those names have no effect.
    /// </summary>
    private HashSet<string> _visible = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A working copy edited by the column dialog. It replaces _visible only on Apply, so Cancel
    /// leaves the grid unchanged.
    /// </summary>
    private HashSet<string> _columnDraft = new(StringComparer.OrdinalIgnoreCase);
    private DotNetObjectReference<BulkPartyEntry>? _self;
    /// <summary>
    /// The pending draft-save timer. It is replaced on every edit so that only the last edit in a
    /// burst writes a draft.
    /// </summary>
    private CancellationTokenSource? _draftDelay;
    private BulkPartyRequest? _pendingRequest;
    private bool _showColumns, _saving, _messageOk;
    /// <summary>
    /// The first two flags make OnAfterRenderAsync load preferences and then the draft once each.
    /// _needsGridRefresh asks for the JavaScript grid to be set up again after the row or column
    /// structure changes.
    /// </summary>
    private bool _preferencesLoaded, _draftLoaded, _gridInitialized, _needsGridRefresh, _suggestionsSent;
    private int _errorCount;
    /// <summary>
    /// Cell to focus after the grid is set up again. The value 0,0 means no explicit refocus.
    /// </summary>
    private int _focusRow, _focusCol;
    private string? _message;

    private int UsedCount => _rows.Count(r => r.HasData);
    /// <summary>
    /// Empty when no company is selected, so StateDisplay then yields only the separator and the
    /// name lookup's fallback.
    /// </summary>
    private string DefaultState => Session.CurrentCompany?.StateCode ?? "";
    /// <summary>
    /// Produces the "code · name" form that the State suggestions also offer and that TryState
    /// accepts. When the name lookup returns null, the code is repeated in place of the name.
    /// </summary>
    private string StateDisplay(string code) => code + " · " + (GstStateCodes.NameForCode(code) ?? code);
    /// <summary>
    /// Uses company id 0 when no company is selected, so drafts and column choices are kept apart
    /// per company.
    /// </summary>
    private string DraftKey => $"dalrovio:bulk-party:v1:{Session.CurrentCompany?.Id ?? 0}";
    private string ColumnKey => $"dalrovio:bulk-party-columns:v1:{Session.CurrentCompany?.Id ?? 0}";
    /// <summary>
    /// Keeps the order of _columns, not the order in which fields were chosen, so data-col indexes
    /// always follow the same column order.
    /// </summary>
    private IReadOnlyList<Column> VisibleColumns => _columns.Where(c => _visible.Contains(c.Field)).ToList();

    /// <summary>
    /// Sequence numbers are fixed literals for the page frame, while each cell comes from Cell. The
    /// two overlays render only while their state is set: _showColumns for the column dialog, and a
    /// non-empty _pendingWarnings for the review.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app bulkentry bulkparty");
        b.AddAttribute(2, "tabindex", "0");
        // Handled at the root so that Ctrl+Shift+C and Escape work wherever focus sits inside the
        // screen.
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRootKey));

        b.OpenElement(4, "header");
        b.AddAttribute(5, "class", "bulkbar");
        b.AddMarkupContent(6, "<div><h1>Bulk Party Entry <span>· ग्राहक / सप्लायर एक साथ</span></h1>\r\n      <p>Type or paste from Excel; save the complete sheet together. · Excel से चिपकाएँ या सीधे लिखें।</p></div>\r\n    ");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "bulkstats");
        b.OpenElement(9, "span");
        b.OpenElement(10, "b"); b.AddContent(11, UsedCount); b.CloseElement();
        b.AddMarkupContent(12, " parties · पार्टियाँ");
        b.CloseElement();
        if (_errorCount > 0)
        {
            b.OpenElement(13, "span");
            b.AddAttribute(14, "class", "bad");
            b.OpenElement(15, "b"); b.AddContent(16, _errorCount); b.CloseElement();
            b.AddMarkupContent(17, " errors · गलतियाँ");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(18, "\r\n    ");
        b.OpenElement(19, "button");
        b.AddAttribute(20, "id", "bulkPartyColumns");
        b.AddAttribute(21, "class", "bulkcolumns");
        b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumns));
        b.AddMarkupContent(23, "\r\n      ⚙ Columns · कॉलम ");
        b.AddMarkupContent(24, "<kbd>Ctrl+Shift+C</kbd>");
        b.CloseElement();
        b.AddMarkupContent(25, "\r\n    ");
        b.OpenElement(26, "button");
        b.AddAttribute(27, "id", "bulkPartySave");
        b.AddAttribute(28, "class", "bulksave");
        // Stops a second click while Post is running. SaveAll also checks _saving for calls that
        // come from keyboard shortcuts.
        b.AddAttribute(29, "disabled", _saving);
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        b.AddMarkupContent(31, "\r\n      💾 ");
        b.AddContent(32, _saving ? "Saving…" : "Save parties · पार्टी सेव");
        b.AddContent(33, " ");
        b.AddMarkupContent(34, "<kbd>Ctrl+S</kbd>");
        b.CloseElement();
        b.CloseElement();

        if (_message is not null)
        {
            b.OpenElement(35, "div");
            b.AddAttribute(36, "class", "bulkmessage " + (_messageOk ? "ok" : "error"));
            b.AddContent(37, _message);
            b.CloseElement();
        }

        b.OpenComponent<BulkKeyStrip>(38);
        b.AddComponentParameter(39, "Keys", new BulkKeyStrip.KeyHint[]
        {
            new("Tab", "next field", false),
            new("Enter ↓", "move down", false),
            new("Shift+Arrow", "select", false),
            new("Ctrl+C/V", "copy/paste Excel", false),
            new("Ctrl+D/R", "fill", false),
            new("Ctrl+Shift+I", "series", false),
            new("Click #", "select row", false),
            new("Del", "delete row", false),
            new("Ctrl+S", "validate and save", true)
        });
        b.CloseComponent();
        b.AddMarkupContent(40, "\r\n\r\n  ");

        b.OpenElement(41, "div");
        b.AddAttribute(42, "id", "bulkPartyGrid");
        b.AddAttribute(43, "class", "bulkgrid bulkpartygrid");
        b.AddAttribute(44, "role", "grid");
        b.AddAttribute(45, "aria-label", "Bulk party spreadsheet");
        b.OpenElement(46, "table");
        b.OpenElement(47, "thead");
        b.OpenElement(48, "tr");
        b.AddMarkupContent(49, "<th class=\"rowno\">#</th>");
        foreach (var column in VisibleColumns)
        {
            b.OpenElement(50, "th");
            b.AddAttribute(51, "class", column.Css);
            b.AddAttribute(52, "title", column.English + " · " + column.Secondary);
            b.OpenElement(53, "span"); b.AddContent(54, column.English); b.CloseElement();
            b.OpenElement(55, "small"); b.AddContent(56, column.Secondary); b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(57, "\r\n      ");
        b.OpenElement(58, "tbody");
        // Every row is rendered, empty ones included, so the user always has blank lines to type
        // or paste into.
        for (int index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            int ri = index;
            b.OpenElement(59, "tr");
            b.AddAttribute(60, "data-row", ri);
            b.AddAttribute(61, "class", (row.HasData ? "filled" : "") + " " + (row.Errors.Count > 0 ? "has-error" : ""));
            b.SetKey(row.Key);
            b.OpenElement(62, "th");
            b.AddAttribute(63, "class", "rowno");
            b.AddAttribute(64, "scope", "row");
            b.AddContent(65, ri + 1);
            b.CloseElement();
            int ci = 0;
            // ci counts only visible columns, so a cell's data-col changes whenever the column
            // choice changes.
            foreach (var column in VisibleColumns)
                b.AddContent(66, Cell(row, ri, ci++, column));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(67, "\r\n\r\n  ");
        b.AddMarkupContent(68, "<footer class=\"bulkstatus\"><span id=\"bulkPartySuggestionStatus\">Ready · तैयार</span>\r\n    <span>Opening: Receive = Debit, Pay = Credit · शुरुआती बाकी: लेना / देना</span>\r\n    <span class=\"spacer\"></span>\r\n    <span>Similar names are reviewed before saving · मिलते नाम पहले जाँचे जाएँगे</span></footer>");

        // Checkboxes are bound to _columnDraft, not _visible. Mandatory fields are shown checked
        // and disabled.
        if (_showColumns)
        {
            b.OpenElement(69, "div");
            b.AddAttribute(70, "class", "bulkcoloverlay");
            b.OpenElement(71, "section");
            b.AddAttribute(72, "class", "bulkcolpanel");
            b.AddAttribute(73, "role", "dialog");
            b.AddAttribute(74, "aria-modal", "true");
            b.OpenElement(75, "header");
            b.AddMarkupContent(76, "<div><h2>Choose party columns</h2>\r\n          <p>ज़रूरत के कॉलम चुनें · saved for this company</p></div>\r\n          ");
            b.OpenElement(77, "button");
            b.AddAttribute(78, "class", "x");
            b.AddAttribute(79, "data-modal-close");
            b.AddAttribute(80, "aria-label", "Close");
            b.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            b.AddMarkupContent(82, "×");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(83, "\r\n        ");
            b.OpenElement(84, "div");
            b.AddAttribute(85, "class", "bulkcollist");
            foreach (var column in _columns)
            {
                b.OpenElement(86, "label");
                b.AddAttribute(87, "class", column.Mandatory ? "required" : "");
                b.OpenElement(88, "input");
                b.AddAttribute(89, "type", "checkbox");
                b.AddAttribute(90, "checked", _columnDraft.Contains(column.Field));
                b.AddAttribute(91, "disabled", column.Mandatory);
                // The checkbox value is cast from the change event. ToggleDraftColumn ignores an
                // attempt to untick a mandatory field.
                b.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDraftColumn(column.Field, (bool)e.Value!)));
                b.CloseElement();
                b.AddMarkupContent(93, "\r\n              ");
                b.OpenElement(94, "span");
                b.OpenElement(95, "b"); b.AddContent(96, column.English); b.CloseElement();
                b.OpenElement(97, "small"); b.AddContent(98, column.Secondary); b.CloseElement();
                b.CloseElement();
                if (column.Mandatory) b.AddMarkupContent(99, "<em>Required · ज़रूरी</em>");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(100, "\r\n        ");
            b.OpenElement(101, "footer");
            b.OpenElement(102, "button");
            b.AddAttribute(103, "class", "ghost");
            b.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnDraft));
            b.AddMarkupContent(105, "Recommended · सुझाया हुआ");
            b.CloseElement();
            b.AddMarkupContent(106, "\r\n          <span class=\"spacer\"></span>");
            b.OpenElement(107, "button");
            b.AddAttribute(108, "class", "ghost");
            b.AddAttribute(109, "data-modal-close");
            b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            b.AddMarkupContent(111, "Cancel · रहने दें");
            b.CloseElement();
            b.AddMarkupContent(112, "\r\n          ");
            b.OpenElement(113, "button");
            b.AddAttribute(114, "class", "primary");
            b.AddAttribute(115, "data-modal-default");
            b.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyColumns));
            b.AddMarkupContent(117, "Apply · लागू करें");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Shows the service's warnings by row number. The approve button resends the same request,
        // and Cancel or Escape drops it, so nothing is stored until approval.
        if (_pendingWarnings.Count > 0)
        {
            b.OpenElement(118, "div");
            b.AddAttribute(119, "class", "bulkcoloverlay");
            b.OpenElement(120, "section");
            b.AddAttribute(121, "class", "bulkcolpanel bulkpartyreview");
            b.AddAttribute(122, "role", "alertdialog");
            b.AddAttribute(123, "aria-modal", "true");
            b.AddMarkupContent(124, "<header><div><h2>Check similar parties · मिलती पार्टियाँ जाँचें</h2>\r\n          <p>Nothing has been saved yet. · अभी कुछ सेव नहीं हुआ है।</p></div></header>\r\n        ");
            b.OpenElement(125, "div");
            b.AddAttribute(126, "class", "partywarnings");
            foreach (var warning in _pendingWarnings)
            {
                b.OpenElement(127, "p");
                b.OpenElement(128, "b");
                b.AddContent(129, "Row ");
                b.AddContent(130, warning.RowNumber);
                b.CloseElement();
                b.AddMarkupContent(131, " — ");
                b.AddContent(132, warning.Message);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(133, "\r\n        ");
            b.OpenElement(134, "footer");
            b.OpenElement(135, "button");
            b.AddAttribute(136, "class", "ghost");
            b.AddAttribute(137, "data-modal-close");
            b.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelWarnings));
            b.AddMarkupContent(139, "Esc · Go back and check");
            b.CloseElement();
            b.AddMarkupContent(140, "\r\n          <span class=\"spacer\"></span>\r\n          ");
            b.OpenElement(141, "button");
            b.AddAttribute(142, "id", "bulkPartyApprove");
            b.AddAttribute(143, "class", "primary");
            b.AddAttribute(144, "data-modal-default");
            b.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveApproved));
            b.AddMarkupContent(146, "\r\n            Enter · They are different, save\r\n          ");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Builds the full column list, the default visibility, the suggestion lists and the first 20
    /// blank rows. Saved preferences and drafts replace these later, in OnAfterRenderAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        _columns.AddRange(new[]
        {
            new Column("Name", "Party name", "पार्टी का नाम", "w-name", "name", "text", true),
            new Column("PartyType", "Type", "प्रकार", "w-mid", "Customer", "text", true, "PartyType"),
            new Column("Phone", "Mobile / phone", "मोबाइल", "w-mid", "9876543210", "tel"),
            new Column("Gstin", "GSTIN", "GST नंबर", "w-code", "leave blank if none", "text"),
            new Column("State", "State", "राज्य", "w-mid", "Maharashtra", "text", true, "State"),
            new Column("City", "City", "शहर", "w-mid", "city", "text"),
            new Column("CreditDays", "Credit days", "उधार दिन", "w-code", "0", "numeric"),
            new Column("CreditLimit", "Credit limit ₹", "उधार सीमा", "w-num", "0", "decimal"),
            new Column("OpeningBalance", "Opening ₹", "शुरुआती बाकी", "w-num", "0", "decimal"),
            new Column("OpeningDirection", "Balance", "बाकी किसकी", "w-mid", "To receive", "text", false, "Direction"),
            new Column("ContactPerson", "Contact person", "संपर्क व्यक्ति", "w-mid", "name", "text"),
            new Column("Address", "Address", "पता", "w-name", "address", "text"),
            new Column("Pincode", "Pincode", "पिनकोड", "w-code", "6 digits", "numeric"),
            new Column("Email", "Email", "ईमेल", "w-mid", "optional", "email"),
            new Column("Pan", "PAN", "पैन", "w-code", "optional", "text"),
            new Column("Wholesale", "Wholesale?", "थोक ग्राहक?", "w-short", "Y / N", "text", false, "YesNo")
        });
        _visible = DefaultColumns();
        _suggestions["PartyType"] = ["Customer", "Supplier", "Both"];
        _suggestions["Direction"] = ["To receive", "To pay"];
        _suggestions["YesNo"] = ["Y", "N"];
        // Each state is offered both as "code · name" and as the bare name, which matches two of
        // the three forms TryState accepts.
        _suggestions["State"] = GstStateCodes.All.SelectMany(s => new[] { s.Code + " · " + s.Name, s.Name }).ToArray();
        EnsureMinimumRows(20);
    }
    /// <summary>
    /// Returns a new set on each call, so the Recommended button never shares an instance with
    /// _visible.
    /// </summary>
    private HashSet<string> DefaultColumns() => new(new[] { "Name", "PartyType", "Phone", "Gstin", "State", "City", "CreditDays", "OpeningBalance", "OpeningDirection" }, StringComparer.OrdinalIgnoreCase);
    private Row NewRow() => new();

    /// <summary>
    /// Steps run across several renders. Loading saved columns calls StateHasChanged and returns,
    /// so draft recovery happens on the next render, and grid setup on the one after. Each step
    /// falls through to the next within the same call when it has nothing to restore.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set before the await, so a render that runs during the call does not load
        // preferences a second time.
        if (!_preferencesLoaded)
        {
            _preferencesLoaded = true;
            try
            {
                var saved = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadPreference", ColumnKey);
                var values = string.IsNullOrWhiteSpace(saved) ? null : JsonSerializer.Deserialize<List<string>>(saved);
                if (values is { Count: > 0 })
                {
                    var valid = _columns.Select(c => c.Field).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Fields saved earlier that no longer match a column are dropped, and
                    // mandatory columns are added back. For example, a saved ["Name","Gone"]
                    // becomes Name, PartyType and State.
                    _visible = values.Where(valid.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in _columns.Where(c => c.Mandatory)) _visible.Add(c.Field);
                    StateHasChanged();
                    // Returns early so that the grid is set up only after the render with the
                    // restored columns.
                    return;
                }
            }
            catch { /* The default columns remain usable. */ }
        }
        if (!_draftLoaded)
        {
            _draftLoaded = true;
            try
            {
                var raw = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadDraft", DraftKey);
                // The draft holds only rows that had data, so the list is padded back to 20 rows.
                // Errors start empty because they are never serialized.
                var rows = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<List<Row>>(raw);
                if (rows is not null && rows.Any(r => r.HasData))
                {
                    // The recovered rows replace the whole sheet, and the host is marked dirty
                    // because they are unsaved.
                    _rows.Clear(); _rows.AddRange(rows); EnsureMinimumRows(20);
                    _message = $"Recovered {rows.Count(r => r.HasData)} unsaved row(s). · अधूरी सूची वापस मिली।"; _messageOk = true;
                    Host?.SetDirty(true); StateHasChanged();
                    return;
                }
            }
            catch { /* Draft recovery is helpful but not critical. */ }
        }
        // Runs once on the first pass, and again after any structure change that set
        // _needsGridRefresh.
        if (!_gridInitialized || _needsGridRefresh)
        {
            _self ??= DotNetObjectReference.Create(this);
            // Suggestions go only on the first setup and null after that. The same object
            // reference is reused so that later calls reach this instance.
            await JS.InvokeVoidAsync("dalrovioBulkGrid.init", "bulkPartyGrid", _self, _suggestionsSent ? null : _suggestions, null,
                new { statusId = "bulkPartySuggestionStatus" });
            _suggestionsSent = true;
            _gridInitialized = true;
            _needsGridRefresh = false;
            // Skipped for 0,0, so a plain refresh keeps the grid's own focus handling.
            if (_focusRow > 0 || _focusCol > 0)
                await JS.InvokeVoidAsync("dalrovioBulkGrid.refocus", "bulkPartyGrid", _focusRow, _focusCol);
        }
        // Puts focus on the approve button on every render while the review is open, which lets
        // Enter approve.
        if (_pendingWarnings.Count > 0)
            await JS.InvokeVoidAsync("dalrovioBulkGrid.focusSelector", "#bulkPartyApprove");
    }

    /// <summary>
    /// Reads a field by name. Unknown names give an empty string.
    /// </summary>
    private string Value(Row r, string f) => f switch
    {
        "Name" => r.Name, "PartyType" => r.PartyType, "Phone" => r.Phone, "Gstin" => r.Gstin,
        "State" => r.State, "City" => r.City, "CreditDays" => r.CreditDays, "CreditLimit" => r.CreditLimit,
        "OpeningBalance" => r.OpeningBalance, "OpeningDirection" => r.OpeningDirection,
        "ContactPerson" => r.ContactPerson, "Address" => r.Address, "Pincode" => r.Pincode,
        "Email" => r.Email, "Pan" => r.Pan, "Wholesale" => r.Wholesale, _ => ""
    };

    /// <summary>
    /// The fragment's sequence counter starts at 0 inside each cell. The oninput handler captures
    /// the Row object, not its index, so an edit still reaches the right row after rows move.
    /// </summary>
    private RenderFragment Cell(Row row, int ri, int ci, Column column) => b =>
    {
        int q = 0; var f = column.Field;
        b.OpenElement(q++, "td");
        var cls = (f == "Name" ? "bulk-keycol" : ""); string err;
        // On a miss TryGetValue leaves err null, and the "!" marker below depends on that. On a
        // hit the message becomes the cell tooltip and the cell gets the error style.
        if (row.Errors.TryGetValue(f, out err)) { cls += " bulk-error"; b.AddAttribute(q++, "title", err); }
        if (cls.Length > 0) b.AddAttribute(q++, "class", cls.Trim());
        b.OpenElement(q++, "input");
        b.AddAttribute(q++, "data-row", ri); b.AddAttribute(q++, "data-col", ci); b.AddAttribute(q++, "data-field", f);
        if (column.Suggest is not null) b.AddAttribute(q++, "data-suggest", column.Suggest);
        b.AddAttribute(q++, "inputmode", column.InputMode); b.AddAttribute(q++, "autocomplete", "off");
        b.AddAttribute(q++, "placeholder", column.Placeholder); b.AddAttribute(q++, "value", Value(row, f));
        b.AddAttribute(q++, "aria-label", column.English);
        b.AddAttribute(q++, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Changed(row, f, e.Value?.ToString() ?? "")));
        b.CloseElement();
        if (column.Suggest is not null) { b.OpenElement(q++, "span"); b.AddAttribute(q++, "class", "bulkghost"); b.AddAttribute(q++, "aria-hidden", "true"); b.CloseElement(); }
        // A visible marker added to the tooltip, shown only for cells that have an error.
        if (err is not null) { b.OpenElement(q++, "span"); b.AddAttribute(q++, "class", "cellerror"); b.AddContent(q++, "!"); b.CloseElement(); }
        b.CloseElement();
    };

    /// <summary>
    /// Stores the typed value and applies the auto-fills. Any edit then clears that cell's error,
    /// closes a pending review and drops the message, because the sheet no longer matches what was
    /// checked.
    /// </summary>
    private void Changed(Row r, string f, string value)
    {
        switch (f)
        {
            case "Name":
                r.Name = value;
                // A new name fills only the blank fields: Customer, the company's state, "To
                // receive" and N. Values the user already entered are left as they are.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (string.IsNullOrWhiteSpace(r.PartyType)) r.PartyType = "Customer";
                    if (string.IsNullOrWhiteSpace(r.State)) r.State = StateDisplay(DefaultState);
                    if (string.IsNullOrWhiteSpace(r.OpeningDirection)) r.OpeningDirection = "To receive";
                    if (string.IsNullOrWhiteSpace(r.Wholesale)) r.Wholesale = "N";
                }
                break;
            case "PartyType":
                // Compares against the old type before assigning. Changing a Customer whose
                // balance is still "To receive" to a value starting "Sup" flips the balance to "To
                // pay". Any other combination leaves the direction alone.
                if (r.PartyType.Equals("Customer", StringComparison.OrdinalIgnoreCase) && r.OpeningDirection.Equals("To receive", StringComparison.OrdinalIgnoreCase) && value.StartsWith("Sup", StringComparison.OrdinalIgnoreCase)) r.OpeningDirection = "To pay";
                r.PartyType = value;
                break;
            case "Phone": r.Phone = value; break;
            case "Gstin":
                r.Gstin = value.ToUpperInvariant();
                // When the first two characters of the upper-cased GSTIN form a code that
                // GstStateCodes accepts, State is overwritten in the "code · name" form. Shorter
                // input or an unknown code leaves State as it was.
                if (r.Gstin.Length >= 2 && GstStateCodes.IsValidCode(r.Gstin[..2])) r.State = StateDisplay(r.Gstin[..2]);
                break;
            case "State": r.State = value; break;
            case "City": r.City = value; break;
            case "CreditDays": r.CreditDays = value; break;
            case "CreditLimit": r.CreditLimit = value; break;
            case "OpeningBalance": r.OpeningBalance = value; break;
            case "OpeningDirection": r.OpeningDirection = value; break;
            case "ContactPerson": r.ContactPerson = value; break;
            case "Address": r.Address = value; break;
            case "Pincode": r.Pincode = value; break;
            case "Email": r.Email = value; break;
            case "Pan": r.Pan = value.ToUpperInvariant(); break;
            case "Wholesale": r.Wholesale = value; break;
        }
        // Clearing the pending request here means SaveApproved can never resend a request built
        // before the latest edit.
        r.Errors.Remove(f); _pendingWarnings.Clear(); _pendingRequest = null; _message = null;
        CountErrors();
        Host?.SetDirty(UsedCount > 0);
        ScheduleDraft();
    }

    /// <summary>
    /// Adds rows in blocks of 20 until there are at least n. For example, 20 rows with n = 25
    /// becomes 40 rows.
    /// </summary>
    [JSInvokable]
    public Task EnsureRows(int n)
    {
        while (_rows.Count < n) AddRows(20);
        StateHasChanged();
        return Task.CompletedTask;
    }
    [JSInvokable]
    public Task DuplicateRow(int i)
    {
        // Indexes outside the sheet are ignored.
        if (i is < 0 || i >= _rows.Count) return Task.CompletedTask;
        // Copies the row's serialized fields through a JSON round trip, so the copy starts with no
        // errors.
        var json = JsonSerializer.Serialize(_rows[i]);
        _rows.Insert(i + 1, JsonSerializer.Deserialize<Row>(json) ?? NewRow());
        _focusRow = i + 1; RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }
    [JSInvokable]
    public Task InsertRow(int i)
    {
        // Clamps the position, so for example i = 99 on 20 rows inserts at the end (index 20) and
        // focus clamps to that new last row.
        _rows.Insert(Math.Clamp(i, 0, _rows.Count), NewRow()); _focusRow = Math.Clamp(i, 0, _rows.Count - 1); RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }
    [JSInvokable]
    public Task DeleteRows(int first, int last)
    {
        // Clamps both ends to the sheet. With 20 rows, deleting 18 to 25 removes rows 18 and 19,
        // refills to 20 rows and moves focus to row 18.
        first = Math.Clamp(first, 0, _rows.Count - 1); last = Math.Clamp(last, first, _rows.Count - 1);
        _rows.RemoveRange(first, last - first + 1); EnsureMinimumRows(20); _focusRow = Math.Min(first, _rows.Count - 1);
        RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }
    private void EnsureMinimumRows(int n) { while (_rows.Count < n) _rows.Add(NewRow()); }
    private void AddRows(int n) { for (int i = 0; i < n; i++) _rows.Add(NewRow()); }
    /// <summary>
    /// Marks the grid for setup on the next render, which OnAfterRenderAsync then carries out.
    /// </summary>
    private void RefreshGrid() { _needsGridRefresh = true; StateHasChanged(); }
    /// <summary>
    /// Used after row insert, copy and delete. Dirty means at least one row has data.
    /// </summary>
    private void ChangedStructure() { Host?.SetDirty(UsedCount > 0); ScheduleDraft(); StateHasChanged(); }

    /// <summary>
    /// Checks happen in order: already saving, permission, at least one filled row, then local
    /// validation. Only a clean sheet reaches Post.
    /// </summary>
    [JSInvokable]
    public async Task SaveAll()
    {
        if (_saving) return;
        if (!Session.Can("Parties", PermissionAction.Create)) { _message = "You cannot add parties. · पार्टी जोड़ने की अनुमति नहीं है।"; _messageOk = false; StateHasChanged(); return; }
        ClearErrors();
        // Keeps each row's index in the full sheet, empty rows included, so row numbers in the
        // request and in server errors match what the user sees.
        var used = _rows.Select((r, i) => (row: r, number: i)).Where(x => x.row.HasData).ToList();
        if (used.Count == 0) { _message = "Enter at least one party. · कम से कम एक पार्टी लिखें।"; _messageOk = false; StateHasChanged(); return; }
        var request = BuildRequest(used);
        CountErrors();
        // Hidden columns that contain errors are shown so that every highlighted cell can be seen.
        if (_errorCount > 0) { RevealErrors(); _message = "Fix the highlighted cells. · लाल खाने ठीक करें।"; _messageOk = false; return; }
        await Post(request);
    }

    /// <summary>
    /// Parses every used row and records errors on the row as it goes. Failed parses still add an
    /// input with default values, which is harmless because SaveAll stops when any error exists.
    /// </summary>
    private BulkPartyRequest BuildRequest(List<(Row row, int number)> used)
    {
        var request = new BulkPartyRequest();
        foreach (var u in used)
        {
            var r = u.row; var n = u.number;
            if (!TryType(r.PartyType, out var type)) Error(r, "PartyType", "Use Customer, Supplier or Both.");
            if (!TryState(r.State, out var state)) Error(r, "State", "Choose a valid state.");
            // Blank numbers count as 0. A parse failure records its own error and also returns 0,
            // so the range checks below never replace that message.
            var days = Int(r, "CreditDays", r.CreditDays); var limit = Dec(r, "CreditLimit", r.CreditLimit); var opening = Dec(r, "OpeningBalance", r.OpeningBalance);
            if (days < 0) Error(r, "CreditDays", "Credit days cannot be negative.");
            if (limit < 0 || NumericRules.HasMoreThan(limit, 2)) Error(r, "CreditLimit", "Credit limit cannot be negative and may have at most 2 decimals.");
            if (opening < 0 || NumericRules.HasMoreThan(opening, 2)) Error(r, "OpeningBalance", "Opening balance cannot be negative and may have at most 2 decimals.");
            if (!TryDirection(r.OpeningDirection, out var direction)) Error(r, "OpeningDirection", "Use To receive or To pay.");
            if (!TryYesNo(r.Wholesale, out var wholesale)) Error(r, "Wholesale", "Use Y or N.");
            // RowNumber is one-based: the third line of the sheet is sent as row 3.
            request.Rows.Add(new BulkPartyInput { RowNumber = n + 1, Name = r.Name, PartyType = type, StateCode = state, Phone = r.Phone, Gstin = r.Gstin, Pan = r.Pan, ContactPerson = r.ContactPerson, Address = r.Address, City = r.City, Pincode = r.Pincode, Email = r.Email, CreditDays = days, CreditLimit = limit, OpeningBalance = opening, OpeningBalanceType = direction, IsWholesale = wholesale });
        }
        return request;
    }

    /// <summary>
    /// Sends the request and takes one of three outcomes: review needed, errors, or success.
    /// _saving disables the button and is always reset in finally.
    /// </summary>
    private async Task Post(BulkPartyRequest request)
    {
        // Stops any pending draft write first, so it cannot store rows that this save is about to
        // clear.
        CancelDraft(); _saving = true; _message = null; StateHasChanged();
        try
        {
            var outcome = Bulk.Create(request);
            if (outcome.NeedsConfirmation)
            {
                // Keeps the exact request so that approval resends it without parsing the sheet
                // again.
                _pendingRequest = request; _pendingWarnings.Clear(); _pendingWarnings.AddRange(outcome.Warnings);
                _message = "Review similar names before saving. · मिलते नाम जाँचें।"; _messageOk = false;
            }
            else if (!outcome.Success)
            {
                foreach (var issue in outcome.Errors)
                    if (issue.RowNumber > 0 && issue.RowNumber <= _rows.Count) Error(_rows[issue.RowNumber - 1], issue.Field, issue.Message);
                CountErrors(); RevealErrors();
                _message = outcome.Errors.FirstOrDefault()?.Message ?? "Could not save."; _messageOk = false;
                ScheduleDraft();
            }
            else
            {
                // On success the sheet goes back to 20 blank rows and the stored draft is removed,
                // so nothing comes back on the next visit.
                _rows.Clear(); EnsureMinimumRows(20); _pendingRequest = null; _pendingWarnings.Clear();
                await JS.InvokeVoidAsync("dalrovioBulkGrid.clearDraft", DraftKey);
                _message = $"✓ {outcome.SavedCount} parties saved · पार्टियाँ सेव हुईं"; _messageOk = true; _focusRow = _focusCol = 0;
                RefreshGrid(); Host?.SetDirty(false);
            }
        }
        catch (Exception ex) { _message = Common.UiErrorReporter.Report(ex, "Could not save parties"); _messageOk = false; ScheduleDraft(); }
        finally { _saving = false; StateHasChanged(); }
    }

    /// <summary>
    /// Resends the reviewed request with similar names allowed. It does nothing if an edit has
    /// already cleared the request.
    /// </summary>
    private async Task SaveApproved()
    {
        if (_pendingRequest is null) return;
        _pendingRequest.AllowSimilarNames = true;
        await Post(_pendingRequest);
    }

    private void CancelWarnings() { _pendingWarnings.Clear(); _pendingRequest = null; _message = null; }

    /// <summary>
    /// Accepts the full word or its first letter, ignoring case and spaces. Anything else, blank
    /// included, returns false while the out value falls back to Customer.
    /// </summary>
    private static bool TryType(string text, out PartyType type)
    {
        var v = text.Trim().ToLowerInvariant();
        type = v is "supplier" or "s" ? PartyType.Supplier : v is "both" or "b" ? PartyType.Both : PartyType.Customer;
        return v is "customer" or "c" or "supplier" or "s" or "both" or "b";
    }
    /// <summary>
    /// "to receive", "receive" and "debit" map to Debit, and "to pay", "pay" and "credit" map to
    /// Credit. Blank or other text returns false.
    /// </summary>
    private static bool TryDirection(string text, out BalanceType type)
    {
        var v = text.Trim().ToLowerInvariant();
        type = v is "to pay" or "pay" or "credit" ? BalanceType.Credit : BalanceType.Debit;
        return v is "to receive" or "receive" or "debit" or "to pay" or "pay" or "credit";
    }
    /// <summary>
    /// Accepts only y, yes, n or no, so a blank Wholesale cell is an error unless the name
    /// auto-fill set it.
    /// </summary>
    private static bool TryYesNo(string text, out bool yes)
    {
        var v = text.Trim().ToLowerInvariant(); yes = v is "y" or "yes"; return v is "y" or "yes" or "n" or "no";
    }
    /// <summary>
    /// Matches the bare code, the bare name, or the "code · name" form that StateDisplay produces,
    /// all ignoring case. The returned code is the one stored in GstStateCodes.
    /// </summary>
    private static bool TryState(string text, out string code)
    {
        var clean = text.Trim(); code = "";
        var state = GstStateCodes.All.FirstOrDefault(s => clean.Equals(s.Code, StringComparison.OrdinalIgnoreCase) ||
            clean.Equals(s.Name, StringComparison.OrdinalIgnoreCase) || clean.Equals(s.Code + " · " + s.Name, StringComparison.OrdinalIgnoreCase));
        if (state is null) return false;
        code = state.Code; return true;
    }
    /// <summary>
    /// The invariant culture is tried before the current culture, so "1,250.50" reads as 1250.50.
    /// Thousands separators are allowed by NumberStyles.Number.
    /// </summary>
    private decimal Dec(Row r, string f, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ||
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out v)) return v;
        Error(r, f, "Enter a valid number."); return 0;
    }
    /// <summary>
    /// Parses with the current culture's default integer style, so "1.5" or "ten" is an error that
    /// returns 0, while "-3" parses and is rejected later as negative.
    /// </summary>
    private int Int(Row r, string f, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (int.TryParse(text, out var v)) return v;
        Error(r, f, "Enter a whole number."); return 0;
    }
    /// <summary>
    /// Overwrites an earlier message for the same field, so only the last one is kept.
    /// </summary>
    private static void Error(Row r, string f, string m) => r.Errors[f] = m;
    private void ClearErrors() { foreach (var r in _rows) r.Errors.Clear(); _errorCount = 0; }
    private void CountErrors() => _errorCount = _rows.Sum(r => r.Errors.Count);
    /// <summary>
    /// Adds every field that has an error to the visible set. Only a field that was newly shown
    /// forces the grid to be set up again.
    /// </summary>
    private void RevealErrors()
    {
        bool added = false;
        foreach (var field in _rows.SelectMany(r => r.Errors.Keys)) added |= _visible.Add(field);
        if (added) _needsGridRefresh = true;
        StateHasChanged();
    }

    /// <summary>
    /// Starts the dialog from a copy of the current visibility.
    /// </summary>
    private void OpenColumns() { _columnDraft = new HashSet<string>(_visible, StringComparer.OrdinalIgnoreCase); _showColumns = true; }
    private void CloseColumns() => _showColumns = false;
    private void ToggleDraftColumn(string f, bool on)
    {
        if (on) _columnDraft.Add(f);
        else if (!_columns.First(c => c.Field == f).Mandatory) _columnDraft.Remove(f);
    }
    private void ResetColumnDraft() => _columnDraft = DefaultColumns();
    /// <summary>
    /// Mandatory fields are forced back in, the choice is stored under the company's column key,
    /// and focus goes back to the first cell because data-col indexes have changed.
    /// </summary>
    private async Task ApplyColumns()
    {
        foreach (var c in _columns.Where(c => c.Mandatory)) _columnDraft.Add(c.Field);
        _visible = new HashSet<string>(_columnDraft, StringComparer.OrdinalIgnoreCase);
        await JS.InvokeVoidAsync("dalrovioBulkGrid.savePreference", ColumnKey, JsonSerializer.Serialize(_visible.ToList()));
        _showColumns = false; _focusRow = _focusCol = 0; RefreshGrid();
    }

    /// <summary>
    /// Escape closes the column dialog first. It closes the review only when the column dialog is
    /// not open.
    /// </summary>
    private void OnRootKey(KeyboardEventArgs e)
    {
        if (e.CtrlKey && e.ShiftKey && e.Key.Equals("C", StringComparison.OrdinalIgnoreCase)) OpenColumns();
        else if (e.Key == "Escape" && _showColumns) CloseColumns();
        else if (e.Key == "Escape" && _pendingWarnings.Count > 0) CancelWarnings();
    }

    /// <summary>
    /// Debounces draft writes: each call cancels the previous timer. Three edits 100 ms apart
    /// produce one write about 450 ms after the last edit.
    /// </summary>
    private void ScheduleDraft()
    {
        CancelDraft();
        _draftDelay = new CancellationTokenSource();
        _ = SaveDraftAfterDelay(_draftDelay.Token);
    }
    private async Task SaveDraftAfterDelay(CancellationToken token)
    {
        try
        {
            await Task.Delay(450, token);
            // Runs on the renderer's context so _rows is read on the same context as the edits.
            // The cancellation checks stop a write when a newer edit or a save arrives while this
            // one is waiting.
            await InvokeAsync(async () =>
            {
                token.ThrowIfCancellationRequested();
                // Only rows with data are stored, and errors are excluded by JsonIgnore.
                var json = JsonSerializer.Serialize(_rows.Where(r => r.HasData).ToList());
                token.ThrowIfCancellationRequested();
                await JS.InvokeVoidAsync("dalrovioBulkGrid.saveDraft", DraftKey, json);
            });
        }
        catch (OperationCanceledException) { }
        catch { /* A draft is only a convenience; never interrupt typing. */ }
    }
    private void CancelDraft() { _draftDelay?.Cancel(); _draftDelay?.Dispose(); _draftDelay = null; }
    /// <summary>
    /// Cancels any pending draft write before telling the JavaScript grid to dispose, then releases
    /// the object reference that the grid used for callbacks.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancelDraft();
        try { await JS.InvokeVoidAsync("dalrovioBulkGrid.dispose", "bulkPartyGrid"); } catch { /* Page already gone. */ }
        _self?.Dispose();
    }
}
