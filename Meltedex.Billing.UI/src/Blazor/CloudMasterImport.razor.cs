/*
 * Runs an import screen as a small state machine over one review session, which holds a session
 * token and a summary. Choose sends the picked file to the client for review, and the component
 * then shows either a shell page or the MoveRows grid. The shell page shows the file, column
 * matches, rows that need answers, a preview and an add button. The grid opens straight away
 * unless some columns were matched by AI, in which case those matches must be ticked first.
 * Mapping edits, grid results and saves all replace the summary on the same review. A finished
 * save hands control back to the host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public class CloudMasterImport : ComponentBase
{
    /// <summary>
    /// Supplies every server call: review, mapping re-review, row queries and save. All of them
    /// after the first use the session token from the first review.
    /// </summary>
    [Parameter, EditorRequired] public IMasterImportClient Client { get; set; } = default!;
    /// <summary>
    /// Passed through unchanged to ReviewAsync; the component itself never reads it otherwise.
    /// </summary>
    [Parameter] public bool FromMigrationChecklist { get; set; }
    /// <summary>
    /// Picks the labels, wording and field names. Any value other than "items", "stock",
    /// "outstanding" or "ledgers" is labelled as "Parties".
    /// </summary>
    [Parameter, EditorRequired] public string Entity { get; set; } = "items";
    /// <summary>
    /// Optional. Without it, Choose finds no file and both Close and the completion notice do
    /// nothing.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Null until a review succeeds. Everything after that reads its Summary and SessionToken, and
    /// later steps replace only the Summary through a with-expression.
    /// </summary>
    private CloudImportReview? _review;
    private string? _fileName;
    private string? _message;
    private bool _busy;
    private bool _details;
    /// <summary>
    /// Set once per picked file, when the review reports AI-matched columns. It then stays set, so
    /// the grid's back button returns to the shell instead of closing.
    /// </summary>
    private bool _showColumnMatches;
    /// <summary>
    /// Reset whenever a new file or a new mapping arrives, so a tick never carries over to matches
    /// the user has not seen.
    /// </summary>
    private bool _confirmedMatches;
    private bool _useMrpForZeroPrice;
    /// <summary>
    /// Chooses between the MoveRows grid and the shell page. It only takes effect while _review is
    /// non-null.
    /// </summary>
    private bool _grid;
    /// <summary>
    /// Used as the render key of MoveRows. Raising it makes Blazor throw away the old grid instance
    /// and its internal state, then build a fresh one from the current summary.
    /// </summary>
    private int _gridVersion;
    private CloudImportSummary? Summary => _review?.Summary;
    private string Noun => Entity switch { "items" => "Items", "stock" => "Opening stock", "outstanding" => "Unpaid bills", "ledgers" => "Account balances", _ => "Parties" };

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing needs. Elements inside
    /// loops reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The grid takes over the whole screen. The shell markup is not rendered at all while it
        // shows.
        if (_grid && _review is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "migration-gridhost");
            builder.OpenComponent<MoveRows>(2);
            builder.AddComponentParameter(3, "Import", Client);
            builder.AddComponentParameter(4, "Review", _review);
            builder.AddComponentParameter(5, "Entity", Entity);
            builder.AddComponentParameter(6, "FileName", _fileName ?? "");
            builder.AddComponentParameter(7, "UseMrp", _useMrpForZeroPrice);
            builder.AddComponentParameter(8, "AiConfirmed", _confirmedMatches);
            // OnDone and OnAdd both carry the grid's edited summary and its MRP choice back to
            // this component. OnDone only returns to the shell, while OnAdd saves straight away.
            builder.AddComponentParameter(9, "OnDone", EventCallback.Factory.Create<(CloudImportSummary, bool)>(this, GridDone));
            builder.AddComponentParameter(10, "ImportLayout", true);
            builder.AddComponentParameter(11, "OnAdd", EventCallback.Factory.Create<(CloudImportSummary, bool)>(this, AddFromGrid));
            builder.AddComponentParameter(12, "Message", _message);
            builder.AddComponentParameter(13, "Busy", _busy);
            // The label matches what GridBack will do. It goes back to the matches page when one
            // exists, and otherwise closes the screen.
            builder.AddComponentParameter(14, "BackLabel", _showColumnMatches ? "Back to column matches" : "Back to " + Noun.ToLowerInvariant());
            builder.AddComponentParameter(15, "OnBack", EventCallback.Factory.Create(this, GridBack));
            builder.SetKey(_gridVersion);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "migration-shell");

            builder.OpenElement(18, "header");
            builder.AddAttribute(19, "class", "migration-top");
            builder.OpenElement(20, "div");
            builder.AddMarkupContent(21, "<span class=\"migration-eyebrow\">FROM YOUR OLD SOFTWARE</span>");
            builder.OpenElement(22, "h1");
            builder.AddContent(23, "Import ");
            builder.AddContent(24, Noun);
            builder.CloseElement();
            builder.OpenElement(25, "p");
            // Before a review exists, the subtitle asks for the kind of file the entity needs.
            // After a review, it switches to a prompt to check the data.
            builder.AddContent(26, Summary is null
                ? Entity == "stock" ? "Choose your stock summary from the start date"
                : Entity == "outstanding" ? "Choose unpaid bills from the start date"
                : Entity == "ledgers" ? "Choose account balances from the start date"
                : "Choose an Excel, CSV or Tally file"
                : "Check before adding");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "migration-quiet");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(30, "Back to ");
            builder.AddContent(31, Noun.ToLowerInvariant());
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "main");
            builder.AddAttribute(33, "class", "migration-main");
            // With no summary, only the file picker card is shown. The footer add button below is
            // hidden as well.
            if (Summary is null)
            {
                builder.OpenElement(34, "section");
                builder.AddAttribute(35, "class", "migration-pick");
                builder.AddMarkupContent(36, "<div class=\"migration-pick-icon\">↑</div>");
                builder.OpenElement(37, "h2");
                builder.AddContent(38, "Add ");
                builder.AddContent(39, Noun);
                builder.AddContent(40, " from a file");
                builder.CloseElement();
                builder.OpenElement(41, "p");
                builder.AddContent(42, Entity == "stock" ? "Excel or CSV stock summary"
                    : Entity == "outstanding" ? "Excel or CSV unpaid bills list"
                    : Entity == "ledgers" ? "Excel or CSV account balances"
                    : "Excel, CSV or Tally master export");
                builder.CloseElement();
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "migration-primary");
                builder.AddAttribute(45, "disabled", _busy);
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Choose));
                builder.AddContent(47, "Choose file");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                var summary = Summary;

                builder.OpenElement(48, "section");
                builder.AddAttribute(49, "class", "migration-card");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "migration-file");
                builder.OpenElement(52, "div");
                builder.OpenElement(53, "b");
                builder.AddContent(54, _fileName ?? "Selected file");
                builder.CloseElement();
                builder.OpenElement(55, "small");
                // DataRows is the row count the review reported for the whole file, not the count
                // that will be added.
                builder.AddContent(56, summary.DataRows);
                builder.AddContent(57, " ");
                builder.AddContent(58, Noun.ToLowerInvariant());
                builder.AddContent(59, " found");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "class", "migration-quiet");
                builder.AddAttribute(62, "disabled", _busy);
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Choose));
                builder.AddContent(64, "Change file");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Only editable source columns are listed. Columns the review fixed itself are
                // never offered for remapping.
                if (_showColumnMatches)
                {
                    builder.OpenElement(65, "section");
                    builder.AddAttribute(66, "class", "migration-card migration-matches");
                    builder.AddMarkupContent(67, "<h2>Check column matches</h2>");
                    builder.OpenElement(68, "div");
                    builder.AddAttribute(69, "class", "migration-match-grid");
                    foreach (var column in summary.Columns.Where(c => summary.EditableSourceColumns.Contains(c.SourceColumn)))
                    {
                        builder.OpenElement(70, "label");
                        builder.AddAttribute(71, "class", "migration-match");
                        builder.OpenElement(72, "span");
                        builder.AddContent(73, column.SourceHeader);
                        if (summary.AiMatchedSourceColumns.Contains(column.SourceColumn))
                            builder.AddMarkupContent(74, "<em>Matched by AI — check</em>");
                        builder.CloseElement();
                        builder.OpenElement(75, "select");
                        builder.AddAttribute(76, "value", column.Target ?? "");
                        builder.AddAttribute(77, "disabled", _busy);
                        // The lambda captures this column's source index, so each select reports
                        // changes for its own column.
                        builder.AddAttribute(78, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeMapping(column.SourceColumn, e.Value?.ToString())));
                        builder.OpenElement(79, "option");
                        // The empty option stands for an unmapped column. ChangeMapping treats an
                        // empty or null target the same way and drops it from the mappings it
                        // sends.
                        builder.AddAttribute(80, "value");
                        builder.AddContent(81, "Not added");
                        builder.CloseElement();
                        // A target is offered only if this column already holds it or no other
                        // column uses it. This keeps each target on at most one column. For
                        // example, if column 1 maps to item.mrp, column 2's list leaves MRP out.
                        var targets = summary.AvailableTargets.Where(t => t == column.Target
                            || !summary.Columns.Any(other => other.SourceColumn != column.SourceColumn && other.Target == t));
                        foreach (var target in targets)
                        {
                            builder.OpenElement(82, "option");
                            builder.AddAttribute(83, "value", target);
                            builder.AddContent(84, FieldName(target));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(85, "label");
                    builder.AddAttribute(86, "class", "migration-confirm");
                    builder.OpenElement(87, "input");
                    builder.AddAttribute(88, "type", "checkbox");
                    builder.AddAttribute(89, "checked", _confirmedMatches);
                    builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ConfirmMatchesChanged));
                    builder.CloseElement();
                    builder.OpenElement(91, "span");
                    // The wording warns about amounts and rates when any AI-matched column feeds a
                    // money, rate or quantity field, as CriticalAiMatch decides.
                    builder.AddContent(92, CriticalAiMatch(summary) ? "I checked the AI-matched amounts and rates" : "I checked these column matches");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (summary.TotalAttentionRows > 0)
                {
                    builder.OpenElement(93, "section");
                    builder.AddAttribute(94, "class", "migration-card migration-needs");
                    builder.OpenElement(95, "div");
                    builder.OpenElement(96, "h2");
                    builder.AddContent(97, summary.TotalAttentionRows);
                    builder.AddContent(98, " ");
                    builder.AddContent(99, summary.TotalAttentionRows == 1 ? "row needs" : "rows need");
                    builder.AddContent(100, " your answer");
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "<p>See every row with all its values. Fix a value, answer a whole group at once, or leave rows out.</p>");
                    // The rows button stays disabled until the matches are ticked, by the same
                    // test Add uses before saving.
                    if (MatchesUnchecked(summary))
                        builder.AddMarkupContent(102, "<small>Tick the column matches above first.</small>");
                    builder.CloseElement();
                    builder.OpenElement(103, "button");
                    builder.AddAttribute(104, "class", "migration-primary");
                    builder.AddAttribute(105, "disabled", _busy || MatchesUnchecked(summary));
                    builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRows));
                    builder.AddContent(107, "Check rows");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (summary.Preview.Count > 0)
                {
                    builder.OpenElement(108, "section");
                    builder.AddAttribute(109, "class", "migration-card migration-preview");
                    builder.OpenElement(110, "h2");
                    builder.AddContent(111, "Ready to add ");
                    builder.OpenElement(112, "small");
                    builder.AddContent(113, "first ");
                    // The heading shows how many preview rows appear out of all valid rows. For
                    // example, 2 preview rows and 40 valid rows give "first 2 of 40".
                    builder.AddContent(114, Math.Min(3, summary.Preview.Count));
                    builder.AddContent(115, " of ");
                    builder.AddContent(116, summary.ValidRows);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(117, "div");
                    builder.AddAttribute(118, "class", "migration-table-scroll");
                    builder.OpenElement(119, "table");
                    builder.OpenElement(120, "thead");
                    builder.OpenElement(121, "tr");
                    // Headers and cells both come from PreviewFields, so the columns line up even
                    // when some preview rows lack a field.
                    foreach (var field in PreviewFields(summary))
                    {
                        builder.OpenElement(122, "th");
                        builder.AddContent(123, FieldName(field));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(124, "tbody");
                    foreach (var row in summary.Preview.Take(3))
                    {
                        builder.OpenElement(125, "tr");
                        foreach (var field in PreviewFields(summary))
                        {
                            builder.OpenElement(126, "td");
                            // A row with no value for a field shows an empty cell instead of
                            // failing the lookup.
                            builder.AddContent(127, row.Values.GetValueOrDefault(field, ""));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(128, "button");
                builder.AddAttribute(129, "class", "migration-details");
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDetails));
                builder.AddContent(131, _details ? "Hide details" : "Details");
                builder.CloseElement();
                if (_details)
                {
                    builder.OpenElement(132, "p");
                    builder.AddAttribute(133, "class", "migration-note");
                    builder.AddContent(134, summary.DataRows);
                    builder.AddMarkupContent(135, " rows found · ");
                    builder.AddContent(136, summary.SkippedRows);
                    builder.AddMarkupContent(137, " skipped · ");
                    // ZeroDefaults holds counts per field. The note shows their total, for example
                    // 3 empty prices and 2 empty stock values give 5.
                    builder.AddContent(138, summary.ZeroDefaults.Values.Sum());
                    builder.AddMarkupContent(139, " empty amounts set to 0\r\n");
                    if (summary.NegativeStockDefaults > 0)
                    {
                        builder.OpenElement(140, "span");
                        builder.AddMarkupContent(141, " · ");
                        builder.AddContent(142, summary.NegativeStockDefaults);
                        builder.AddContent(143, " negative stock values start at 0");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // The message sits at the end of main in the shell branch only. In the grid branch it
            // is passed to MoveRows as a parameter instead.
            if (_message is not null)
            {
                builder.OpenElement(144, "p");
                builder.AddAttribute(145, "class", "migration-error");
                builder.AddAttribute(146, "role", "alert");
                builder.AddContent(147, _message);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The add button appears only once a summary exists. Its label comes from ActionText,
            // so it states how many rows will be added and left out.
            if (Summary is not null)
            {
                builder.OpenElement(148, "footer");
                builder.AddAttribute(149, "class", "migration-footer");
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "class", "migration-primary");
                builder.AddAttribute(152, "disabled", _busy);
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
                builder.AddContent(154, ActionText(Summary));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The styles are emitted in both branches. Both containers divide the viewport height by
        // --view-scale to fill the scaled window.
        builder.AddMarkupContent(155, Styles);
    }

    private const string Styles = """
<style>
    .migration-gridhost{height:calc(100vh / var(--view-scale, 1))}
    .migration-needs{display:flex;align-items:center;justify-content:space-between;gap:18px;border-left:4px solid #e0a43a}
    .migration-needs h2{font-size:18px;margin:0 0 4px}.migration-needs p{margin:0;color:#687993}
    .migration-needs small{display:block;margin-top:6px;color:#b42546;font-weight:650}
    .migration-shell button{font-family:inherit}
    .migration-shell{height:calc(100vh / var(--view-scale, 1));display:flex;flex-direction:column;background:#f5f7fc;color:#172544;font-family:Inter,"Segoe UI",sans-serif}
    .migration-top{display:flex;justify-content:space-between;align-items:center;padding:18px 168px 18px 28px;background:#fff;border-bottom:1px solid #e1e7f2}
    .migration-eyebrow{font-size:11px;letter-spacing:.11em;font-weight:800;color:#5976af}
    .migration-top h1{margin:2px 0;font-size:26px}.migration-top p,.migration-problems p{margin:0;color:#687993}
    .migration-main{overflow:auto;flex:1;padding:22px 28px 30px;max-width:1200px;width:100%;margin:auto;box-sizing:border-box}
    .migration-card{background:#fff;border:1px solid #dfe6f1;border-radius:18px;box-shadow:0 4px 18px #1f37630b;padding:18px;margin-bottom:16px}
    .migration-file,.migration-issue-head,.migration-preview h2{display:flex;justify-content:space-between;align-items:center;gap:12px}
    .migration-file small{display:block;color:#687993;margin-top:4px}
    .migration-pick{text-align:center;background:#fff;border:2px dashed #bbcae2;border-radius:22px;padding:70px 30px;margin:20px auto;max-width:650px}
    .migration-pick-icon{font-size:42px;color:#3968bd}.migration-pick h2{margin-bottom:4px}.migration-pick p{color:#687993;margin-bottom:24px}
    .migration-primary{border:0;border-radius:12px;background:#326be7;color:#fff;font-size:16px;font-weight:800;padding:13px 26px;cursor:pointer}
    .migration-primary:disabled{opacity:.6;cursor:wait}.migration-quiet,.migration-details{border:0;background:transparent;color:#326be7;font-weight:700;cursor:pointer;padding:8px}
    .migration-matches h2,.migration-problems h2,.migration-preview h2{font-size:18px;margin:0 0 13px}
    .migration-match-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(240px,1fr));gap:12px}
    .migration-match{display:grid;gap:6px;color:#263b5e;font-size:13px;font-weight:650}
    .migration-match em{font-style:normal;color:#235dca;font-size:11px;margin-left:7px}
    .migration-match select,.migration-field input{border:1px solid #c9d5e8;border-radius:9px;background:#fff;color:#172544;padding:10px;font:inherit;width:100%;box-sizing:border-box}
    .migration-confirm,.migration-similar{display:flex;align-items:center;gap:8px;margin-top:14px;font-weight:650;color:#263b5e}
    .migration-problems{margin:22px 0}.migration-problems h2 span{background:#ffe8ec;color:#b42546;border-radius:99px;padding:3px 9px;font-size:13px}
    .migration-problems>small{display:block;color:#687993;margin-top:6px}.migration-filters{display:flex;gap:8px;overflow:auto;margin:14px 0}
    .migration-filters button{border:1px solid #cdd8ea;border-radius:99px;padding:8px 14px;background:#fff;white-space:nowrap;color:#415472;cursor:pointer}
    .migration-filters button.selected{background:#223862;color:#fff}.migration-issue{border-color:#f1b5c0}
    .migration-issue-head{border-bottom:1px solid #edf0f7;padding-bottom:12px;margin-bottom:12px}
    .migration-issue-head span{color:#ba3150;font-size:11px;font-weight:800}.migration-issue-head h3{margin:2px 0;font-size:17px}
    .migration-field{display:grid;gap:6px;margin:12px 0}.migration-field small{color:#b42546}.migration-field input{background:#fff9fa;border-color:#eeb0bc}
    .migration-similar{font-size:13px;margin:5px 0 12px;color:#326be7}.migration-table-scroll{overflow:auto}
    .migration-preview h2 small{font-size:12px;color:#687993;font-weight:500}.migration-preview table{border-collapse:collapse;min-width:100%;white-space:nowrap}
    .migration-preview th,.migration-preview td{padding:10px 15px;text-align:left;border-bottom:1px solid #e7ecf4}
    .migration-preview th{font-size:12px;color:#536178;background:#f4f7fc}.migration-details{margin:0 0 8px}
    .migration-note{font-size:12px;color:#687993}.migration-error{color:#b42546;background:#fff0f2;border-radius:9px;padding:10px}
    .migration-footer{display:flex;flex-direction:column;align-items:center;gap:4px;background:#fff;border-top:1px solid #dfe6f1;padding:12px 28px}
    .migration-footer .migration-primary{width:min(100%,600px)}
</style>
""";

    private async Task Choose()
    {
        // The busy guard stops a second pick while a review or save is still running.
        if (_busy) return;
        try
        {
            // A missing host, a missing picker or a cancelled dialog all give null. The method
            // then returns before becoming busy, and the finally still re-renders.
            var file = Host?.PickImportFile?.Invoke();
            if (file is null) return;
            _busy = true; _message = null;
            var result = await Client.ReviewAsync(file.Bytes, file.Name, entity: Entity, fromMigrationChecklist: FromMigrationChecklist);
            // On failure the previous review, file name and flags stay as they were, and only the
            // error is shown.
            if (!result.Success || result.Value is null) { _message = result.Error; return; }
            _review = result.Value;
            _fileName = file.Name;
            // When any column was matched by AI, the shell opens on the matches page and the grid
            // waits. Otherwise the grid opens at once, since there is nothing to confirm first.
            _showColumnMatches = result.Value.Summary.AiMatchedSourceColumns.Count > 0;
            _confirmedMatches = false;
            _useMrpForZeroPrice = false;
            _grid = !_showColumnMatches;
            // Forces a fresh MoveRows for the new file, even when a grid for an older file is
            // already open.
            _gridVersion++;
        }
        catch (IOException) { _message = "Could not open this file. Choose a smaller file and try again."; }
        finally { _busy = false; StateHasChanged(); }
    }

    private async Task ChangeMapping(int source, string? target)
    {
        if (_busy || _review is null) return;
        var current = _review.Summary;
        // Picking the target the column already has does nothing, so no server round trip happens.
        // Null and empty count as equal here.
        if (current.Columns.Any(c => c.SourceColumn == source && (c.Target ?? "") == (target ?? ""))) return;
        var editable = current.EditableSourceColumns.ToHashSet();
        // Rebuilds the full list of editable mappings with the one change applied, then drops
        // empty targets. For example, with columns 0 → item.name and 1 → item.sellingPrice,
        // setting column 1 to "Not added" sends only 0 → item.name.
        var mappings = current.Columns.Where(c => editable.Contains(c.SourceColumn)).Select(c => new CloudImportHeaderMapping(c.SourceColumn, c.NormalizedHeader, c.SourceColumn == source ? target ?? "" : c.Target ?? "")).Where(m => m.Target.Length > 0).ToArray();
        _busy = true; _message = null;
        try
        {
            var result = await Client.ReviewMappingAsync(new CloudImportMappingReview(_review.SessionToken, mappings));
            if (!result.Success || result.Value is null) { _message = result.Error; return; }
            // Only the summary is replaced. The session token stays the same, so later row queries
            // and saves still refer to the same upload.
            _review = _review with { Summary = result.Value };
            // A new mapping needs a new tick, and the MRP choice made for the old mapping is
            // cleared as well.
            _confirmedMatches = false;
            _useMrpForZeroPrice = false;
        }
        finally { _busy = false; StateHasChanged(); }
    }

    private async Task Add()
    {
        if (_busy || _review is null) return;
        var summary = _review.Summary;
        // The same test as MatchesUnchecked. When the matches page is shown, editable columns that
        // carry a target must be ticked before any save. Otherwise no tick is needed.
        if (_showColumnMatches && summary.Columns.Any(c => summary.EditableSourceColumns.Contains(c.SourceColumn) && c.Target is not null) && !_confirmedMatches) { _message = "Check the column matches before adding."; return; }
        _busy = true; _message = null;
        var completed = false;
        try
        {
            // Stays empty when no rows need answers. The save then sends no row numbers.
            IReadOnlyList<int> rowNumbers = Array.Empty<int>();
            if (summary.TotalAttentionRows > 0)
            {
                // Asks only for the numbers of rows still in the "fix" state. They are sent with
                // the save, which matches the "leave out" count shown on the add button.
                var page = await Client.RowsAsync(new ImportRowQuery(_review.SessionToken, "fix", PageSize: 50) { RowNumbersOnly = true });
                // The early returns inside the try still reach the finally, so the busy flag is
                // cleared and the error shown.
                if (!page.Success || page.Value is null) { _message = page.Error; return; }
                rowNumbers = page.Value.RowNumbers;
            }
            // No cell edits are sent from here. Price and GST confirmation counts only when the
            // matches were ticked and one of the money, rate or quantity fields was matched by AI.
            var result = await Client.SaveAsync(new CloudImportSave(_review.SessionToken, Array.Empty<CloudImportCellEdit>(), rowNumbers) { ConfirmedAiMatches = _confirmedMatches, ConfirmedAiPricesAndGst = _confirmedMatches && CriticalAiMatch(summary), UseMrpForZeroPrice = _useMrpForZeroPrice });
            if (!result.Success || result.Value is null) { _message = result.Error; return; }
            var changed = result.Value.NeedsAttention;
            // A non-null NeedsAttention means the save left rows that still need answers. The
            // summary is replaced and the grid rebuilt, and the screen stays open.
            if (changed is not null)
            {
                _review = _review with { Summary = changed };
                _gridVersion++;
            }
            else completed = true;
        }
        finally
        {
            _busy = false;
            // On completion the host is told and no re-render is requested, since the host takes
            // over from here. Every other outcome re-renders to show the new state or error.
            if (completed) Host?.NotifyImportCompleted();
            else StateHasChanged();
        }
    }

    private async Task AddFromGrid((CloudImportSummary Summary, bool UseMrp) result)
    {
        // Takes the grid's edited summary and MRP choice before saving, so Add checks and saves
        // what the grid shows. If a save is already running, Add's busy guard ignores the request.
        if (_review is not null && result.Summary is not null) _review = _review with { Summary = result.Summary };
        _useMrpForZeroPrice = result.UseMrp;
        await Add();
    }

    private void GridBack()
    {
        // With a matches page to return to, only the grid closes. Otherwise there is nothing
        // behind the grid, so the whole screen closes.
        if (_showColumnMatches) { _grid = false; return; }
        Close();
    }

    private void GridDone((CloudImportSummary Summary, bool UseMrp) result)
    {
        // Keeps the grid's edits, then shows the shell. The _gridVersion is left unchanged.
        if (_review is not null && result.Summary is not null) _review = _review with { Summary = result.Summary };
        _useMrpForZeroPrice = result.UseMrp;
        _grid = false;
    }

    private void OpenRows()
    {
        // Raising the version makes the grid start fresh from the current summary, not from an
        // earlier grid's state.
        _grid = true;
        _gridVersion++;
    }

    /// <summary>
    /// Any value that is not a boolean true counts as unticked.
    /// </summary>
    private void ConfirmMatchesChanged(ChangeEventArgs e) => _confirmedMatches = e.Value is bool value && value;

    private void ToggleDetails() => _details = !_details;

    /// <summary>
    /// Gates both the "Check rows" button and the hint above it. It stays true until the tick is
    /// set, but only when the matches page is shown and some editable column has a target.
    /// </summary>
    private bool MatchesUnchecked(CloudImportSummary summary)
        => _showColumnMatches && !_confirmedMatches && summary.Columns.Any(c => summary.EditableSourceColumns.Contains(c.SourceColumn) && c.Target is not null);

    private void Close() => Host?.CloseModalScreen?.Invoke();

    /// <summary>
    /// True when any AI-matched column targets a price, MRP, GST rate, stock, unpaid amount or
    /// account amount. These are the fields whose confirmation is sent separately on save.
    /// </summary>
    private static bool CriticalAiMatch(CloudImportSummary summary)
        => summary.Columns.Any(c => summary.AiMatchedSourceColumns.Contains(c.SourceColumn)
            && c.Target is "item.sellingPrice" or "item.purchasePrice" or "item.mrp" or "item.gstRate"
                or "ledger.debit" or "item.stock" or "opening.amount" or "ledger.amount" or "ledger.credit");

    /// <summary>
    /// For example, 120 valid items with 3 attention rows give "Add 120 items · leave out 3". With
    /// none to leave out, stock reads "Add stock for 120 rows", and the other entities use their
    /// plain noun.
    /// </summary>
    private string ActionText(CloudImportSummary summary)
        => summary.TotalAttentionRows > 0
            ? $"Add {summary.ValidRows} {Noun.ToLowerInvariant()} · leave out {summary.TotalAttentionRows}"
            : Entity == "stock" ? $"Add stock for {summary.ValidRows} rows"
            : Entity == "outstanding" ? $"Add {summary.ValidRows} unpaid bills"
            : $"Add {summary.ValidRows} {Noun}";

    /// <summary>
    /// Collects the field keys of all preview rows, keeping the order each key first appears and
    /// dropping exact duplicates. This includes rows beyond the three shown.
    /// </summary>
    private static IReadOnlyList<string> PreviewFields(CloudImportSummary summary)
        => summary.Preview.SelectMany(r => r.Values.Keys).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Unknown keys fall back to the text after the last dot, so "party.email" shows as "email". A
    /// key without a dot shows unchanged.
    /// </summary>
    private static string FieldName(string field) => field switch
    {
        "item.name" or "party.name" => "Name",
        "item.sellingPrice" => "Selling Price",
        "item.purchasePrice" => "Purchase Price",
        "item.gstRate" => "GST %",
        "item.stock" => "Stock",
        "item.stockValue" => "Stock value",
        "item.mrp" => "MRP",
        "item.hsn" => "HSN",
        "item.code" => "Item Code",
        "item.barcode" => "Barcode",
        "item.unit" => "Unit",
        "party.gstin" => "GSTIN",
        "party.phone" => "Phone",
        "item.batchNumber" => "Batch",
        "item.expiry" => "Expiry",
        "item.batchMrp" => "Batch MRP",
        "opening.type" => "Customer or supplier bill",
        "opening.number" => "Bill number",
        "opening.billDate" => "Bill date",
        "opening.dueDate" => "Due date",
        "opening.amount" => "Unpaid amount",
        "ledger.name" => "Account",
        "ledger.amount" => "Opening amount",
        "ledger.type" => "Debit or credit",
        "ledger.debit" => "Debit",
        "ledger.credit" => "Credit",
        "party.type" => "Customer or Supplier",
        _ => field.Split('.').Last()
    };
}
