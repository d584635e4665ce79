/*
 * Renders a modal side panel by hand through a render tree and runs it in one of three modes over
 * lists that the parent owns and passes in. In Inward, each scan arrives through Scanned and each
 * paste through OnInput, passes a fixed chain of checks in Arrive or AddList, and is appended to
 * Pieces, with the parent told through PiecesChanged; the indexes in _awaitingSecond and _noSecond
 * point into Pieces and must move with it. In Pick, typed digits filter and reorder the stock
 * rows, Enter or a click toggles a number in Picked, and _topId follows the first unticked row.
 * Lookup only filters, switches between in-stock and sold rows, and hands clicks to OnStory. After
 * the first render, script receives the input element and a reference to the component, and that
 * reference is how Scanned is reached.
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
/// Side panel for the serial or IMEI numbers of one item: scanning them in as stock arrives,
/// ticking which pieces go out on a bill, or looking up what is in stock and what is gone.
///
/// Two numbers per phone without leaving the box: it asks for "Scan IMEI 2 of phone 3", and
/// Enter on an empty box says this phone has no second IMEI.
/// </summary>
public class SerialPanel : ComponentBase, IDisposable
{
    public SerialPanel() { }

    /// <summary>
    /// Picks which of the three behaviours every render and handler follows; the parent sets it and
    /// the panel never changes it.
    /// </summary>
    public enum SerialPanelMode { Inward, Pick, Lookup }

    /// <summary>
    /// Bad also turns the scan box red, and the lower-cased name becomes the alert's CSS class, so
    /// renaming a member changes the styling hook.
    /// </summary>
    enum AlertKind { Bad, Soft, Sum }

    sealed record Alert(AlertKind Kind, string Text);

    /// <summary>
    /// Captured from the scan input during render and default until the first render has run, which
    /// is why focusing and script calls happen in OnAfterRenderAsync or later.
    /// </summary>
    ElementReference _input;
    Alert? _alert;
    /// <summary>
    /// True only right after a scan or paste actually appended a piece, so the newest row gets
    /// marked; the next scan resets it.
    /// </summary>
    bool _justAdded;
    /// <summary>
    /// Lookup only: false shows Available, true shows Gone.
    /// </summary>
    bool _showSold;
    /// <summary>
    /// Id of the stock row marked as next to tick in Pick; null when every shown row is ticked or
    /// nothing is shown.
    /// </summary>
    int? _topId;
    /// <summary>
    /// Index into Pieces of the phone whose IMEI 1 was just saved and whose IMEI 2 is expected
    /// next; null when the next number starts a new phone.
    /// </summary>
    int? _awaitingSecond;
    /// <summary>
    /// Lets the panel grab focus once, after its first render, and not on every later render.
    /// </summary>
    bool _focused;
    DotNetObjectReference<SerialPanel>? _self;
    /// <summary>
    /// Last text seen in the box; it drives filtering and is emptied once a scan has been used.
    /// </summary>
    string _text = "";
    /// <summary>
    /// Indexes into Pieces of phones known to have no IMEI 2, so their row reads "— no IMEI 2"
    /// rather than a blank; Remove renumbers them.
    /// </summary>
    readonly HashSet<int> _noSecond = new();

    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>Inward lets the numbers go in; Pick ticks pieces away from stock; Lookup is read-only.</summary>
    [Parameter][EditorRequired] public SerialPanelMode Mode { get; set; }
    [Parameter][EditorRequired] public string ItemName { get; set; } = "";
    /// <summary>
    /// Defaults to IMEI; serial tracking turns off the whole second-number flow and turns on the
    /// product-barcode check.
    /// </summary>
    [Parameter] public SerialTracking Tracking { get; set; } = SerialTracking.Imei;

    /// <summary>Inward: the numbers scanned so far.</summary>
    [Parameter] public List<SerialPieceInput> Pieces { get; set; } = new();

    /// <summary>Inward: whether each phone is asked for a second IMEI.</summary>
    [Parameter] public bool AskSecondImei { get; set; } = true;

    /// <summary>Where this came from - "opening stock", a supplier's name. Shown under the title.</summary>
    [Parameter] public string? Context { get; set; }

    /// <summary>
    /// Pieces is changed in place, so this carries no value; it fires after each add, paste or
    /// removal.
    /// </summary>
    [Parameter] public EventCallback PiecesChanged { get; set; }

    /// <summary>
    /// Says why a number can't be added, or null when it may. Checked before anything is added.
    /// The text is shown after the number and followed by "Not added.", so keep it a complete reason.
    /// </summary>
    [Parameter] public Func<string, string?>? CheckArriving { get; set; }

    /// <summary>
    /// The product's own barcode, which is what people scan when they mean to scan the serial.
    /// The same on every piece of a design.
    /// </summary>
    [Parameter] public string? ProductBarcode { get; set; }

    /// <summary>Inward: the quantity the numbers are counted against.</summary>
    [Parameter] public int? Target { get; set; }

    /// <summary>Inward: fires as the panel turns second IMEIs off or on.</summary>
    [Parameter] public EventCallback<bool> AskSecondImeiChanged { get; set; }

    /// <summary>Pick: what is in stock right now, oldest first.</summary>
    [Parameter] public IReadOnlyList<SerialStockRow> Available { get; set; } = Array.Empty<SerialStockRow>();

    /// <summary>
    /// Lookup: what has left stock, shown under the sold tab.
    /// </summary>
    [Parameter] public IReadOnlyList<SerialStockRow> Gone { get; set; } = Array.Empty<SerialStockRow>();

    /// <summary>Pick: what has been ticked away, in the order it was ticked. This is the answer.</summary>
    [Parameter] public List<string> Picked { get; set; } = new();

    /// <summary>Pick: fires every time a row is ticked or unticked.</summary>
    [Parameter] public EventCallback PickedChanged { get; set; }

    /// <summary>Lookup: a click goes to this story instead of ticking anything.</summary>
    [Parameter] public EventCallback<int> OnStory { get; set; }

    /// <summary>
    /// Every way out goes here: Esc, the backdrop, the ✕ and the done button. The panel never hides
    /// itself.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    bool Imei => Tracking == SerialTracking.Imei;
    string Noun => Imei ? "IMEI" : "serial";

    /// <summary>
    /// Looks up the text for a key in the "Serials" group of the localizer.
    /// </summary>
    static string T(string key) => UiLocalizer.Bilingual(key, "Serials");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A backdrop behind the panel; a click anywhere on it closes the panel, the same as Esc.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "snp-scrim");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(4, "aside");
        builder.AddAttribute(5, "class", "snp");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", Title);
        // Keys are caught on the whole panel, so Esc works whether focus is in the box, on a row
        // or on a button.
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPanelKey));

        // ---- Head ----
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "snp-head");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "snp-title");
        builder.AddContent(13, Title);
        builder.OpenElement(14, "small");
        builder.AddContent(15, Subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "id", "serialPanelClose");
        builder.AddAttribute(20, "class", "snp-x");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(22, "<span class=\"k\">Esc</span> ✕");
        builder.CloseElement();
        builder.CloseElement();

        // ---- Scan box ----
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "snp-scan");
        if (Mode == SerialPanelMode.Inward && Imei)
        {
            builder.OpenElement(26, "label");
            builder.AddAttribute(27, "class", "snp-sw");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "type", "checkbox");
            builder.AddAttribute(30, "id", "serialAskImei2");
            builder.AddAttribute(31, "checked", AskSecondImei);
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleImei2));
            builder.CloseElement();
            builder.OpenElement(34, "span");
            builder.OpenElement(35, "b");
            builder.AddContent(36, T("Serial_AskImei2"));
            builder.CloseElement();
            builder.AddMarkupContent(37, " · ");
            builder.AddContent(38, T("Serial_Remembered"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(39, "div");
        // The box turns red only for a Bad alert; Soft and Sum messages leave it plain.
        builder.AddAttribute(40, "class", "snp-box " + (_alert?.Kind == AlertKind.Bad ? "err" : ""));
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "snp-ic");
        builder.AddContent(43, Mode == SerialPanelMode.Lookup ? "⌕" : "▥");
        builder.CloseElement();
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "id", "serialScan");
        builder.AddAttribute(47, "autocomplete", "off");
        builder.AddAttribute(48, "spellcheck", "false");
        builder.AddAttribute(49, "placeholder", Prompt);
        // A null value leaves the attribute out entirely, so only Inward carries it.
        builder.AddAttribute(50, "data-clear-on-enter", Mode == SerialPanelMode.Inward ? "1" : null);
        builder.AddAttribute(51, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        // The captured reference is handed to script after the first render and is also used for
        // focus and clearing.
        builder.AddElementReferenceCapture(52, value => _input = value);
        builder.CloseElement();
        builder.CloseElement();

        if (Hint is { } hint)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "snp-next");
            builder.AddContent(55, hint);
            builder.CloseElement();
        }

        if (_alert is { } alert)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "id", "serialAlert");
            // The class is the kind's name lower-cased: bad, soft or sum.
            builder.AddAttribute(58, "class", "snp-alert " + alert.Kind.ToString().ToLowerInvariant());
            builder.AddContent(59, alert.Text);
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- Count ----
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "snp-count");
        builder.OpenElement(63, "span");
        builder.AddAttribute(64, "class", "snp-big");
        builder.AddContent(65, CountNumber);
        builder.CloseElement();
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "class", "snp-lab");
        builder.AddContent(68, CountLabel);
        builder.CloseElement();
        if (Mode == SerialPanelMode.Lookup)
        {
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "snp-tabs");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "id", "serialTabStock");
            builder.AddAttribute(74, "class", _showSold ? "" : "on");
            // Switching tab only flips _showSold; the callback re-renders, and the count, label,
            // rows and empty message all follow from it.
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSold = false; }));
            builder.AddContent(76, UiLocalizer.BilingualFormat("Serial_InStock", "Serials", Available.Count));
            builder.CloseElement();
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "id", "serialTabSold");
            builder.AddAttribute(81, "class", _showSold ? "on" : "");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSold = true; }));
            builder.AddContent(83, UiLocalizer.BilingualFormat("Serial_Sold", "Serials", Gone.Count));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Mode == SerialPanelMode.Inward && Target is { } target && target > 0)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "snp-bar");
            builder.OpenElement(86, "i");
            // Integer percent, capped at 100: 3 of 8 gives 300 / 8 = 37%, and 12 of 10 would give
            // 120, which is held at 100.
            builder.AddAttribute(87, "style", "width:" + Math.Min(100, Pieces.Count * 100 / target) + "%");
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- List ----
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "snp-list");
        builder.AddAttribute(90, "id", "serialList");
        if (Mode == SerialPanelMode.Inward)
        {
            // Newest at the top.
            for (var i = Pieces.Count - 1; i >= 0; i--)
            {
                // The loop variable is copied because the remove lambda would otherwise read i
                // after the loop ends, at -1. The index is the piece's position in Pieces, so rows
                // are numbered from the oldest as 1 even though the newest is drawn first.
                var index = i;
                var piece = Pieces[i];
                builder.OpenElement(91, "div");
                // Only the newest piece can carry the highlight, and only while _justAdded holds.
                builder.AddAttribute(92, "class", "snp-row " + (index == Pieces.Count - 1 && _justAdded ? "snp-new" : ""));
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "snp-i");
                builder.AddContent(95, index + 1);
                builder.CloseElement();
                builder.OpenElement(97, "span");
                builder.AddAttribute(98, "class", "snp-num");
                builder.AddContent(99, Number(piece.Number));
                builder.CloseElement();
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "type", "button");
                builder.AddAttribute(103, "class", "snp-act");
                builder.AddAttribute(104, "title", "Remove");
                // Remove receives the position in Pieces, not the order on screen.
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(index)));
                builder.AddMarkupContent(106, "✕");
                builder.CloseElement();
                if (Imei)
                {
                    builder.OpenElement(107, "span");
                    builder.AddAttribute(108, "class", "snp-two");
                    builder.AddContent(109, SecondText(index, piece));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            // Shown filters again on every evaluation, so the rows, the empty check below and
            // _topId all follow the current text.
            foreach (var row in Shown)
            {
                var picked = Mode == SerialPanelMode.Pick && IsPicked(row);
                // The top mark goes by Id, so it stays on the same row however the list is
                // reordered.
                var top = Mode == SerialPanelMode.Pick && _topId == row.Id;
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "snp-row snp-pick " + (picked ? "snp-picked" : "") + " "
                                                   + (top ? "snp-top" : "") + " " + (Faded(row) ? "snp-faded" : ""));
                // In Lookup a click opens the row's story; in Pick it ticks or unticks the row.
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RowClicked(row)));
                builder.AddMarkupContent(113, "<span class=\"snp-i\"></span>");
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "snp-num");
                builder.AddContent(116, Number(row.Number));
                builder.CloseElement();
                if (Mode == SerialPanelMode.Pick)
                {
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "snp-tick");
                    builder.AddContent(119, picked ? "✓" : "");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(120, "<span class=\"snp-act\">›</span>");
                }
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "snp-meta");
                builder.AddContent(123, Meta(row));
                builder.CloseElement();
                builder.CloseElement();
            }

            // In Pick, rows that don't match stay listed, so this shows only when Available is
            // empty. In Lookup it also shows when the typed digits match nothing.
            if (!Shown.Any())
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "snp-empty");
                builder.AddContent(126, Mode == SerialPanelMode.Pick ? "Nothing in stock." : "No numbers yet.");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // ---- Foot ----
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "snp-foot");
        builder.OpenElement(130, "span");
        builder.AddAttribute(131, "class", "snp-info");
        builder.AddContent(132, Footer);
        builder.CloseElement();
        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "button");
        builder.AddAttribute(136, "id", "serialDone");
        builder.AddAttribute(137, "class", "snp-done");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // Lookup changes nothing, so its button reads as close and the other modes read as done,
        // though both only call Close.
        builder.AddContent(139, T(Mode == SerialPanelMode.Lookup ? "Serial_Close" : "Serial_Done"));
        builder.AddContent(140, " ");
        builder.AddMarkupContent(141, "<span class=\"k\">Esc</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The "in shop" titles need Context to equal one of two exact strings, compared
    /// case-sensitively; any other context, such as a supplier name, gets the plain numbers title.
    /// </summary>
    string Title =>
        Mode == SerialPanelMode.Pick ? T(Imei ? "Serial_WhichPhone" : "Serial_WhichPiece") :
        Mode == SerialPanelMode.Lookup ? T(Imei ? "Serial_ImeiNumbers" : "Serial_SerialNumbers") :
        Context is "opening stock" or "found in the shop"
            ? T(Imei ? "Serial_PhonesInShop" : "Serial_PiecesInShop")
            : T(Imei ? "Serial_ImeiNumbers" : "Serial_SerialNumbers");

    string Subtitle
    {
        get
        {
            // In Pick the context is not shown, and the count is of Available as passed, not of
            // unticked rows.
            if (Mode == SerialPanelMode.Pick) return $"{ItemName} · {Available.Count} in stock, oldest first";
            return string.IsNullOrWhiteSpace(Context) ? ItemName : $"{ItemName} · {Context}";
        }
    }

    /// <summary>
    /// Arms are tried in order, so a pending IMEI 2 wins over the count. After the phone at index 2
    /// is saved the box asks "Scan IMEI 2 of phone 3"; otherwise, with 4 pieces and a Target of 10,
    /// it asks "Scan phone 5 of 10".
    /// </summary>
    string Prompt => Mode switch
    {
        SerialPanelMode.Pick => "Type any digits or scan",
        SerialPanelMode.Lookup => "Find a number: type any digits or scan",
        _ when _awaitingSecond is { } phone => $"Scan IMEI 2 of phone {phone + 1}",
        _ when Target is > 0 => $"Scan {(Imei ? "phone" : "piece")} {Pieces.Count + 1} of {Target}",
        _ => Imei ? "Scan IMEI 1 of the next phone" : "Scan the serial of the next piece",
    };

    /// <summary>
    /// Lookup has no hint, and the null leaves the hint line out of the render.
    /// </summary>
    string? Hint => Mode switch
    {
        SerialPanelMode.Pick => T("Serial_HintPick"),
        SerialPanelMode.Inward when _awaitingSecond is not null =>
            "IMEI 1 saved · Enter on an empty box if this phone has no IMEI 2",
        SerialPanelMode.Inward => "Or paste a list copied from Excel  Ctrl V",
        _ => null,
    };

    /// <summary>
    /// Lookup counts whichever tab is open.
    /// </summary>
    string CountNumber => Mode switch
    {
        SerialPanelMode.Inward => Pieces.Count.ToString(),
        SerialPanelMode.Pick => Picked.Count.ToString(),
        _ => (_showSold ? Gone.Count : Available.Count).ToString(),
    };

    /// <summary>
    /// The nested conditionals are read inner first: one piece gives "phone" or "piece", and any
    /// other count, zero included, gives the plural.
    /// </summary>
    string CountLabel => Mode switch
    {
        SerialPanelMode.Inward when Target is > 0 => $"of {Target} {(Imei ? "phones" : "pieces")}",
        SerialPanelMode.Inward => Pieces.Count == 1 ? Imei ? "phone" : "piece" : Imei ? "phones" : "pieces",
        SerialPanelMode.Pick => T("Serial_Picked"),
        _ => _showSold ? "not in stock" : "in stock",
    };

    /// <summary>
    /// A shortfall comes first: a Target of 10 with 7 pieces reads "3 more, or change Qty to 7.".
    /// Once the count reaches or passes the target, the text chosen by context takes over.
    /// </summary>
    string Footer => Mode switch
    {
        SerialPanelMode.Inward when Target is { } wanted && wanted > Pieces.Count =>
            $"{wanted - Pieces.Count} more, or change Qty to {Pieces.Count}.",
        SerialPanelMode.Inward when Context is "opening stock" or "found in the shop" => T("Serial_FootOpening"),
        SerialPanelMode.Inward => T("Serial_FootCount"),
        SerialPanelMode.Pick => T("Serial_FootTicks"),
        _ => "How this item is counted can't change once numbers are recorded.",
    };

    /// <summary>
    /// Pick always works over Available; only Lookup on the sold tab uses Gone.
    /// </summary>
    IEnumerable<SerialStockRow> Rows => Mode == SerialPanelMode.Lookup && _showSold ? Gone : Available;

    /// <summary>The rows matching what is typed; in Pick the rest follow them.</summary>
    IEnumerable<SerialStockRow> Shown
    {
        get
        {
            // The text is normalized before matching, and text that normalizes to nothing counts
            // as no filter.
            var q = Digits(_text);
            if (q.Length == 0) return Rows;

            // Matches stay where they are; what didn't match goes under them, faded rather than
            // removed - pulling rows out while someone is reading them is worse than a long list.
            var matches = Rows.Where(r => Matches(r, q)).ToList();
            // In Lookup, rows that don't match are dropped; in Pick they follow the matches,
            // keeping their own order.
            return Mode == SerialPanelMode.Pick ? matches.Concat(Rows.Where(r => !Matches(r, q))) : matches;
        }
    }

    /// <summary>
    /// Faded rows are exactly the ones Shown pushed below the matches; Lookup never fades, since it
    /// drops them.
    /// </summary>
    bool Faded(SerialStockRow row) => Mode == SerialPanelMode.Pick && Digits(_text).Length > 0 && !Matches(row, Digits(_text));

    /// <summary>Matches anywhere in either number, so the last few digits are enough.</summary>
    static bool Matches(SerialStockRow r, string q) =>
        r.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
        || r.Number2?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// A null from normalizing becomes empty, so callers can simply test the length.
    /// </summary>
    static string Digits(string text) => SerialNumbers.Normalize(text) ?? "";

    /// <summary>
    /// Only the first number is checked, because Picked holds row.Number and nothing else; case is
    /// ignored, as in Toggle.
    /// </summary>
    bool IsPicked(SerialStockRow row) => Picked.Contains(row.Number, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The last six highlighted - a glance tells you these two share 559900 without anyone
    /// reading all fifteen digits.
    /// </summary>
    static RenderFragment Number(string number) => builder =>
    {
        // For a 15-digit IMEI the cut is 9, leaving nine plain digits and six bold ones; a number
        // of six digits or fewer is bold throughout.
        var cut = Math.Max(0, number.Length - 6);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "pre");
        builder.AddContent(2, number[..cut]);
        builder.CloseElement();
        builder.OpenElement(3, "b");
        builder.AddContent(4, number[cut..]);
        builder.CloseElement();
    };

    /// <summary>The second IMEI shows on its own line, under the first, in the same row.</summary>
    string SecondText(int index, SerialPieceInput piece)
    {
        // A saved IMEI 2 wins, then a pending wait for this phone. After that comes the "none"
        // text, either because this phone was declared without one or because asking is off for
        // all phones.
        if (piece.Number2 is { } second) return "IMEI 2 · " + second;
        if (_awaitingSecond is { } phone && phone == index) return "IMEI 2 · waiting…";
        return _noSecond.Contains(index) || !AskSecondImei ? "— no IMEI 2" : "IMEI 2 · —";
    }

    /// <summary>
    /// A CameOn equal to DateTime.MinValue counts as unknown and is left out; blank parts are
    /// dropped, so a row with neither part shows nothing.
    /// </summary>
    static string Meta(SerialStockRow row) =>
        string.Join(" · ", (new[] { row.CameFrom, row.CameOn == DateTime.MinValue ? null : row.CameOn.ToString("dd-MM-yyyy") })
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    protected override void OnParametersSet()
    {
        // New parameters can change Available or Picked, so the next row to tick is found again.
        if (Mode == SerialPanelMode.Pick) _topId = Shown.FirstOrDefault(r => !IsPicked(r))?.Id;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference lets script call Scanned; it is created once and released in Dispose.
            _self = DotNetObjectReference.Create(this);
            // Script failures are swallowed, so the panel still renders and works by click.
            try { await JS.InvokeVoidAsync("dalrovioScanBox", _input, _self); } catch { }
        }
        if (!_focused)
        {
            _focused = true;
            // _focused is set before the await, so a render during it won't try again; a failure
            // is ignored.
            try { await _input.FocusAsync(); } catch { }
        }
    }

    void OnInput(ChangeEventArgs e)
    {
        // In Pick, the top row follows the typing; in Inward, a paste is spotted here because it
        // arrives without an Enter.
        _text = e.Value?.ToString() ?? "";
        if (Mode == SerialPanelMode.Pick) _topId = Shown.FirstOrDefault(r => !IsPicked(r))?.Id;
        // The paste is started but not awaited; AddList clears the box itself and reports through
        // the alert.
        if (Mode == SerialPanelMode.Inward && LooksLikeList(_text, out var numbers)) _ = AddList(numbers);
    }

    /// <summary>
    /// A paste has no Enter at the end, it arrives as one jump in the box. Two numbers or more,
    /// all of them real - so typing is never read as a list, and a single barcode scan is still
    /// taken for one number.
    /// </summary>
    bool LooksLikeList(string text, out List<string> numbers)
    {
        // Splits on spaces, tabs, line breaks, commas and semicolons, so both a column and a row
        // pasted from a sheet are taken.
        numbers = text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // A single token is never a list, whatever it holds.
        if (numbers.Count < 2) return false;

        // Both tests must hold. The text as a whole must fail as a number, so a single scan still
        // goes through Arrive; and every token must be valid alone, so half-typed text is never
        // read as a list.
        return SerialNumbers.Problem(SerialNumbers.Normalize(text), Tracking) is not null
            && numbers.All(n => SerialNumbers.Problem(SerialNumbers.Normalize(n), Tracking) is null);
    }

    /// <summary>Adds a pasted list, skipping numbers already scanned or refused.</summary>
    async Task AddList(List<string> numbers)
    {
        // The box is emptied before anything is added and any wait for an IMEI 2 ends, so each
        // pasted number starts a new piece.
        _text = "";
        await ClearBox();
        _awaitingSecond = null;

        var added = 0;
        var skipped = new List<string>();
        foreach (var raw in numbers)
        {
            var number = SerialNumbers.Normalize(raw);
            // Duplicates are skipped whether they match earlier rows or earlier numbers in the
            // same paste, since each number is added before the next is checked; refusals from
            // CheckArriving are skipped the same way, without their reason.
            if (Known(number) || CheckArriving?.Invoke(number) is not null)
            {
                skipped.Add(number); // already scanned above, or already in stock somewhere
                continue;
            }
            Pieces.Add(new SerialPieceInput(number));
            // Pasted phones never wait for a second IMEI; each one is recorded as having none.
            if (Imei) _noSecond.Add(Pieces.Count - 1);
            added++;
        }

        _justAdded = added > 0;
        // The summary names at most five skipped numbers by their tails and ends with an ellipsis
        // beyond five, so 12 pasted with 7 skipped shows five tails and "…".
        _alert = new Alert(AlertKind.Sum, skipped.Count == 0
            ? $"Pasted {numbers.Count}: {added} added"
            : $"Pasted {numbers.Count}: {added} added · {skipped.Count} skipped (already scanned or in stock): "
              + string.Join(", ", skipped.Take(5).Select(s => "…" + SerialNumbers.Tail(s))) + (skipped.Count > 5 ? "…" : ""));
        // The parent is told once for the whole paste.
        await PiecesChanged.InvokeAsync();
    }

    /// <summary>
    /// Both numbers of every piece are compared in normalized form, so the same IMEI cannot come in
    /// as phone 1's IMEI 2 and again as phone 4's IMEI 1.
    /// </summary>
    bool Known(string n) => Pieces.Any(p =>
        string.Equals(SerialNumbers.Normalize(p.Number), n, StringComparison.Ordinal)
        || string.Equals(SerialNumbers.Normalize(p.Number2), n, StringComparison.Ordinal));

    // ---- Scanning ----

    /// <summary>Every scan, typed or from the reader, comes through here.</summary>
    [JSInvokable]
    public async Task Scanned(string text)
    {
        // A null from script is treated as an empty scan, which in Inward means "no IMEI 2".
        _text = text ?? "";
        // Lookup needs nothing here; the re-render below is enough.
        switch (Mode)
        {
            case SerialPanelMode.Inward: await Arrive(); break;
            case SerialPanelMode.Pick:
                await PickTop();
                // After a successful tick, PickTop has emptied _text, so the box is cleared; on a
                // miss the typed digits stay so they can be corrected.
                if (_text.Length == 0) await ClearBox();
                break;
        }
        // The call comes from script, outside Blazor's own event handling, so the render is asked
        // for explicitly.
        StateHasChanged();
    }

    async Task ClearBox()
    {
        // Clearing goes through script because the input is not bound to _text; errors are
        // ignored.
        try { await JS.InvokeVoidAsync("dalrovioSetValue", _input, ""); } catch { }
    }

    /// <summary>
    /// Releases the reference handed to script.
    /// </summary>
    public void Dispose() => _self?.Dispose();

    async Task OnPanelKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await Close();
    }

    /// <summary>A web link read from a QR sticker is never an IMEI.</summary>
    async Task Arrive()
    {
        // A link is tested before normalizing. An IMEI link is refused outright, while a serial
        // link goes on and its host is reported in the alert at the end.
        var fromLink = SerialNumbers.IsLink(_text) ? SerialNumbers.LinkHost(_text) : null;
        if (fromLink is not null && Tracking == SerialTracking.Imei)
        {
            _text = "";
            _alert = new Alert(AlertKind.Bad, $"This is a web link, not an IMEI. Scan the IMEI barcode. Not added.");
            return;
        }

        // _text is emptied whatever happens next, so each scan is used only once.
        var number = SerialNumbers.Normalize(_text);
        _text = "";
        _justAdded = false;

        // No number: this is the no-IMEI-2 handshake, or there is nothing to do.
        if (number is null)
        {
            // Enter on an empty box closes the open phone as having no IMEI 2. With no phone open
            // it only nudges, and with an empty list it says nothing.
            if (_awaitingSecond is { } phone)
            {
                _noSecond.Add(phone);
                _awaitingSecond = null;
                _alert = null;
            }
            else if (Pieces.Count > 0) _alert = new Alert(AlertKind.Soft, "Scan the next one, or Esc when done.");
            return;
        }

        // The checks run in a fixed order: format, product barcode, already scanned here, then the
        // parent's own refusal.
        var problem = SerialNumbers.Problem(number, Tracking);
        if (problem is not null)
        {
            // For a number read from a link, the number itself is left out of the message.
            _alert = new Alert(AlertKind.Bad, fromLink is null ? $"{Shorten(number)}: {problem} Not added." : $"{problem} Not added.");
            return;
        }

        // The product's own barcode reads as a valid value. Catch it here and say what to scan instead.
        if (Tracking == SerialTracking.Serial && SerialNumbers.IsProductBarcode(number, ProductBarcode))
        {
            _alert = new Alert(AlertKind.Bad, Shorten(number)
                + " is the product's barcode - the same on every piece. Scan the serial sticker on the piece. Not added.");
            return;
        }

        if (Known(number))
        {
            // The index is shown one-based, so a match on Pieces[2] reads "#3".
            var at = Pieces.FindIndex(p => SerialNumbers.Normalize(p.Number) == number
                                           || SerialNumbers.Normalize(p.Number2) == number);
            _alert = new Alert(AlertKind.Soft, $"…{SerialNumbers.Tail(number)} already scanned (#{at + 1}). Not added again.");
            return;
        }

        // The parent only sees numbers that passed every local check; its text is shown between
        // the number and "Not added."
        var refused = CheckArriving?.Invoke(number);
        if (refused is not null)
        {
            _alert = new Alert(AlertKind.Bad, Shorten(number) + " " + refused + " Not added.");
            return;
        }

        if (_awaitingSecond is { } at2)
        {
            // The second IMEI goes into the same piece through a record copy, so the piece keeps
            // its place and its first number.
            Pieces[at2] = Pieces[at2] with { Number2 = number };
            _awaitingSecond = null;
        }
        else
        {
            Pieces.Add(new SerialPieceInput(number));
            _justAdded = true;
            // With asking on, the new phone now waits for its IMEI 2; with asking off, it is
            // marked as having none straight away. Serial pieces get neither.
            if (Imei && AskSecondImei) _awaitingSecond = Pieces.Count - 1;
            else if (Imei) _noSecond.Add(Pieces.Count - 1);
        }

        // A clean add clears any earlier alert; a number read from a link leaves a soft note
        // naming the host.
        _alert = fromLink is null ? null : new Alert(AlertKind.Soft, $"{number} read from a QR link ({fromLink}).");
        await PiecesChanged.InvokeAsync();
    }

    /// <summary>
    /// A 25-character number becomes its first 20 characters and an ellipsis.
    /// </summary>
    static string Shorten(string n) => n.Length <= 20 ? n : n[..20] + "…";

    async Task Remove(int index)
    {
        Pieces.RemoveAt(index);

        // Indexes above the removed one shift down, or a later phone is missing its second IMEI.
        if (_awaitingSecond is { } wait) _awaitingSecond = wait == index ? null : (int?)(wait > index ? wait - 1 : wait);
        // Example: with {0, 2, 4} and index 2 removed, 2 is dropped and 4 becomes 3, giving {0,
        // 3}.
        var removed = _noSecond.Where(i => i != index).Select(i => i > index ? i - 1 : i).ToList();
        _noSecond.Clear();
        foreach (var i in removed) _noSecond.Add(i);

        await PiecesChanged.InvokeAsync();
        await _input.FocusAsync();
    }

    // ---- Inward: whether a second IMEI is asked, for every phone ----

    /// <summary>Off stops waiting for a second IMEI on the current phone. The parent is told of the change.</summary>
    async Task ToggleImei2(ChangeEventArgs e)
    {
        // Anything other than a boolean true counts as off.
        AskSecondImei = e.Value is bool on && on;
        // Turning it off mid-phone closes that phone as having no IMEI 2; turning it on affects
        // only phones scanned afterwards.
        if (!AskSecondImei && _awaitingSecond is { } index) { _noSecond.Add(index); _awaitingSecond = null; }
        // The parent receives the new value, since AskSecondImei is a parameter and the parent
        // passes it again on its next render.
        await AskSecondImeiChanged.InvokeAsync(AskSecondImei);
        await _input.FocusAsync();
    }

    // ---- Pick ----

    /// <summary>Enter ticks the top row - the first in stock that matches what is typed.</summary>
    async Task PickTop()
    {
        var q = Digits(_text);
        // Enter on an empty box does nothing in Pick.
        if (q.Length == 0) return;

        // Shown puts the matches first in stock order, so this takes the oldest unticked match.
        var row = Shown.FirstOrDefault(r => Matches(r, q) && !IsPicked(r));
        if (row is null)
        {
            // A match that is already ticked gets a soft note; no match at all among the current
            // rows is an error naming the item.
            _alert = Rows.Any(r => Matches(r, q))
                ? new Alert(AlertKind.Soft, $"…{SerialNumbers.Tail(q)} is already ticked.")
                : new Alert(AlertKind.Bad, $"…{SerialNumbers.Tail(q)} is not in stock for {ItemName}.");
            return;
        }

        _alert = null;
        // The text is cleared before toggling, so the new top row is worked out from the
        // unfiltered list.
        _text = "";
        await Toggle(row);
    }

    async Task RowClicked(SerialStockRow row)
    {
        if (Mode == SerialPanelMode.Lookup)
        {
            // Only the row's Id leaves the panel, and nothing is ticked.
            await OnStory.InvokeAsync(row.Id);
            return;
        }
        await Toggle(row);

        // The box goes back to the reader, so the next piece can be scanned straight away.
        await _input.FocusAsync();
    }

    /// <summary>Ticks the row, or unticks it if it was already ticked.</summary>
    async Task Toggle(SerialStockRow row)
    {
        // Matching ignores case, so a number differing only in case toggles the same entry;
        // removing keeps the rest in their ticked order.
        var at = Picked.FindIndex(p => string.Equals(p, row.Number, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) Picked.RemoveAt(at);
        else Picked.Add(row.Number);

        // The first row not yet ticked is marked as the next one.
        _topId = Shown.FirstOrDefault(r => !IsPicked(r))?.Id;
        await PickedChanged.InvokeAsync();
    }

    Task Close() => OnClose.InvokeAsync();
}
