/*
 * Renders a keyboard-driven palette as a Blazor component whose markup is built by hand with
 * RenderTreeBuilder, switching between a screen and record search list and a question panel.
 * Search mode sends each typed query to the search service and hands the chosen row to the host
 * bridge. Ask mode first checks whether the question is a stock update, then routes it through the
 * ask flow and shows whichever result comes back: figures, a document lookup, guidance, a stock
 * guide, a clarification or a confirmation. Handlers set private fields and Blazor re-renders from
 * them. Focus and scroll requests are raised as flags and carried out after the next render, and
 * every offer is checked against the session's permissions first.
 */
using System.Globalization;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.Ask;
using Meltedex.Billing.Services.Knowledge;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Domain;
using SearchService = Meltedex.Billing.Services.CommandSearchService;
using SearchRow = Meltedex.Billing.Services.CommandSearchRow;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using KeyboardEventArgs = Microsoft.AspNetCore.Components.Web.KeyboardEventArgs;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// All navigation and closing in this class goes through Host: Select for screens and documents,
/// SelectTour, SelectStockGuide and Cancel. The component itself only changes its own fields and
/// asks JavaScript to move focus or scroll.
/// </summary>
public class CommandSearch : ComponentBase
{
    /// <summary>
    /// Trimmed text of the search box. OnInitialized calls Refresh before anything is typed, so the
    /// first list comes from this initial value.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Rows for the current query. _current indexes into this list, and Choose reads the key and
    /// target from it.
    /// </summary>
    private List<SearchRow> _rows = [];
    /// <summary>
    /// Used for focus and scroll calls that address elements by id: globalSearch, askNaturalInput,
    /// askAnswer and the first option button.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    /// <summary>
    /// StockWorkflow plans stock updates, Tours and Knowledge supply guidance, Locator finds
    /// documents, Flow routes typed questions, Orchestrator reruns built plans and suggests
    /// follow-ups, AskService runs the fixed grid questions, and SearchService searches and answers
    /// screen-permission checks.
    /// </summary>
    [Inject] private AskMeltedexStockWorkflow StockWorkflow { get; set; } = null!;
    [Inject] private TourResolver Tours { get; set; } = null!;
    [Inject] private DocumentLocator Locator { get; set; } = null!;
    [Inject] private KnowledgeBase Knowledge { get; set; } = null!;
    [Inject] private CloudAskInterpreter CloudAsk { get; set; } = null!;
    [Inject] private AskQuestionFlow Flow { get; set; } = null!;
    [Inject] private AskOrchestrator Orchestrator { get; set; } = null!;
    [Inject] private AskDalrovioService AskService { get; set; } = null!;
    [Inject] private SearchService SearchService { get; set; } = null!;
    /// <summary>
    /// Required bridge to the window hosting the palette; every selection, tour, stock guide and
    /// cancel is handed to it.
    /// </summary>
    [Parameter, EditorRequired] public CommandPaletteBridge Host { get; set; } = null!;
    /// <summary>
    /// Asks for the question panel at start. OnInitialized honours it only when CanAsk is true, so
    /// users without Reports View always get search.
    /// </summary>
    [Parameter] public bool StartInAskMode { get; set; }
    /// <summary>
    /// Index of the highlighted row, or -1 when the list is empty. Refresh resets it to 0 after
    /// each search, and OnKey keeps it within 0 to Count-1.
    /// </summary>
    private int _current;
    /// <summary>
    /// Chooses which panel BuildRenderTree draws and whether OnKey handles arrows and Enter. It is
    /// set in OnInitialized.
    /// </summary>
    private bool _askMode;
    /// <summary>
    /// Question picked in the browse grid. RunAsk builds its query from this intent and its
    /// AcceptsDateRange flag, and the grid marks it as selected.
    /// </summary>
    private AskDalrovioIntentDefinition? _selected;
    /// <summary>
    /// Result of a grid question from RunAsk, kept apart from _ask, which holds answers to typed
    /// questions. RunAsk clears _ask and ShowAsk clears this field, so the two are not shown
    /// together.
    /// </summary>
    private AskDalrovioAnswer? _answer;
    /// <summary>
    /// Date range for grid questions that accept one. SetDefaultDates seeds it, and the date boxes
    /// overwrite it only when DateText can read the typed value.
    /// </summary>
    private System.DateTime _from;
    private System.DateTime _to;
    /// <summary>
    /// Top-results count for grid questions. The input suggests 1 to 50 and RunAsk clamps to the
    /// same range, so a typed 0 becomes 1 and 500 becomes 50.
    /// </summary>
    private int _limit = 10;
    /// <summary>
    /// Days ahead for the expiring-batches question. RunAsk clamps it to 1 to 365 whatever the box
    /// held.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// True while a typed question or a built plan is running. It disables the Ask button, draws
    /// the skeleton, hides the start screen and the typed answer, and makes RunNaturalAsk return at
    /// once, so a second Enter cannot start a second run.
    /// </summary>
    private bool _naturalBusy;
    /// <summary>
    /// Status for a typed question that produced no answer section: "unsupported_script",
    /// "no_guide", or a route's RejectedReason copied as is. BuildAskPanel has its own message only
    /// for the first two, but any value counts in HasAnswer.
    /// </summary>
    private string? _naturalCode;
    /// <summary>
    /// Text of the ask box, bound on every keystroke. AskThis and FollowDrill overwrite it, so the
    /// box and the back button show the question that was actually run.
    /// </summary>
    private string _naturalQuestion = "";
    /// <summary>
    /// Result of a document search for a question routed to Document. A single hit is opened at
    /// once, several are listed as numbered buttons, and none shows DocumentMissText.
    /// </summary>
    private DocumentLookup? _lookup;
    /// <summary>
    /// Screens offered as places to do a task, filled by ShowGuidance. It holds either the one
    /// screen named by the guidance catalog or up to four untargeted rows from a keyword search.
    /// </summary>
    private List<SearchRow> _howTo = [];
    /// <summary>
    /// Recently typed questions, newest first, at most five, compared without regard to case. They
    /// are held on this instance and drawn as chips on the start screen.
    /// </summary>
    private readonly List<string> _recent = [];
    /// <summary>
    /// Coach tour matched by ShowGuidance. It is kept only when the session allows the tour's
    /// module and required action.
    /// </summary>
    private CoachTour? _tour;
    /// <summary>
    /// Knowledge article shown as guidance, either from ShowGuidance or as the heading of a
    /// stock-update answer.
    /// </summary>
    private KnowledgeArticle? _article;
    /// <summary>
    /// True when the article names a screen that the search service says the user can open. It
    /// gates the Open screen button, and when the article has a screen the user cannot open,
    /// ShowGuidance offers no other screens.
    /// </summary>
    private bool _articleCanNavigate;
    private bool _articleNavigationReplaced;
    /// <summary>
    /// Set when guidance or a stock guide exists but the user may not use it. It counts as an
    /// answer by itself, so the panel shows the not-permitted note instead of the start screen.
    /// </summary>
    private bool _guidancePermissionDenied;
    /// <summary>
    /// Latest plan from StockWorkflow for a stock-update question. ConfirmStockItem and
    /// ConfirmStockBatch replace it as the user narrows the request down to one item and one batch.
    /// </summary>
    private StockGuideMatch? _stockGuide;
    /// <summary>
    /// Answer to a typed question, a clarification choice, a record pick or a drill. Its Kind
    /// decides how BuildAskAnswer draws it.
    /// </summary>
    private AskAnswer? _ask;
    /// <summary>
    /// Plan and context of the last answer whose kind was "answer". They are passed with the next
    /// typed question into Flow.AskAsync so a follow-up can build on it. RunNaturalAsk and
    /// ResetAnswer leave them in place when they clear everything else.
    /// </summary>
    private AskPlan? _askPrevious;
    private AskContext? _askContext;
    /// <summary>
    /// Earlier answers with the question that produced each, newest last, at most five. PushBack
    /// adds one before a choice, pick or drill replaces the answer, GoBack removes it again, and a
    /// new typed question clears the list.
    /// </summary>
    private readonly List<(string Question, AskAnswer Shown)> _back = [];
    /// <summary>
    /// Up to two suggested next questions for the current answer, from Orchestrator.FollowUps using
    /// the same View check. Only answers of kind "answer" get any.
    /// </summary>
    private IReadOnlyList<string> _followUps = Array.Empty<string>();
    /// <summary>
    /// Shows the grid of fixed questions and, once one is selected, its parameter form. The toggle
    /// stays visible while browsing even when an answer is on screen.
    /// </summary>
    private bool _browsing;
    /// <summary>
    /// Whether a long article body is drawn in full instead of clamped. A new typed question and
    /// ResetAnswer turn it off again.
    /// </summary>
    private bool _articleMore;
    /// <summary>
    /// Request to put the caret in the ask box after the next render. AfterAnswer and GoBack set
    /// it, and OnAfterRenderAsync clears it; _focusOptions is checked first when both are set.
    /// </summary>
    private bool _focusInput;
    // An answer with real choices lands the highlight on the first one,
    // so "Enter" picks the offered reading instead of firing Ask again.
    private bool _focusOptions;
    /// <summary>
    /// Kind of request the question was taken as. Together with a non-empty _understoodDetail it
    /// draws the strip with the Ask again button.
    /// </summary>
    private AskMeltedexCapability? _understood;
    /// <summary>
    /// Filter summary from DescribeFilter. ShowAsk sets it to null, so the strip appears only when
    /// a route carried a document filter and the result was not shown through ShowAsk.
    /// </summary>
    private string? _understoodDetail;
    // Which part of the layer read the question.
    private RouteSource? _routeSource;
    /// <summary>
    /// Set by ShowAsk. OnAfterRenderAsync scrolls to the askAnswer section once that answer is
    /// drawn and nothing is running, then clears the flag.
    /// </summary>
    private bool _scrollToAnswer;

    /// <summary>
    /// True when any answer section has something to draw, including the state-only cases of a
    /// permission denial and a status code. It hides the start screen and the browse toggle, and
    /// the back button needs it.
    /// </summary>
    private bool HasAnswer =>
        _lookup is not null || _article is not null || _tour is not null || _answer is not null
        || _howTo.Count > 0 || _guidancePermissionDenied || _stockGuide is not null
        || _naturalCode is not null || _ask is not null;

    private bool ShowSecondLanguage => false;

    // Asking reads money from every module, so it costs Reports View.
    private bool CanAsk =>
        Session.Can("Reports", PermissionAction.View);

    /// <summary>
    /// Handed as a delegate to Flow, Orchestrator and FollowUps, so they use this session's View
    /// permission for any module they touch.
    /// </summary>
    private bool CanView(string module) => Session.Can(module, PermissionAction.View);

    /// <summary>
    /// Fixed questions offered in the grid. The expiring-batches question is kept only when the
    /// current company's business type is PharmaMedical; with no company selected the pattern fails
    /// and it is dropped.
    /// </summary>
    private IEnumerable<AskDalrovioIntentDefinition> Questions =>
        AskService.SupportedQuestions().Where(x =>
            x.Intent != AskDalrovioIntent.ExpiringBatches
            || Session.CurrentCompany?.BusinessType is BusinessType.Pharmacy);

    /// <summary>
    /// Facts of the grid answer without the period start and end, which PeriodText shows in the
    /// header instead. It is empty when there is no grid answer.
    /// </summary>
    private IEnumerable<AskDalrovioFact> VisibleFacts =>
        _answer?.Facts.Where(x => x.LabelKey is not "AskDalrovio_PeriodStart" and not "AskDalrovio_PeriodEnd") ?? [];

    /// <summary>
    /// Draws the root with its header and close button, then one of the two panels. The keydown
    /// handler sits on the root so Escape works from any element inside it. Sequence numbers are
    /// literal per call site because Blazor's diff matches frames by them. Loop bodies reuse the
    /// same numbers on every pass, and new markup needs a literal of its own rather than one
    /// computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "palette" + (_askMode ? " askmode" : ""));
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "paltabs");
        if (_askMode)
        {
            builder.AddMarkupContent(6, "<span class=\"askspark\" aria-hidden=\"true\">✦</span>");
            builder.AddMarkupContent(7, "<strong>Ask Meltedex</strong>");
        }
        else
        {
            builder.AddMarkupContent(8, "<strong>⌕ Search</strong>");
        }
        builder.AddMarkupContent(9, "<span class=\"sp\"></span>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "palclose");
        builder.AddAttribute(12, "aria-label", "Close");
        // The close button does the same as Escape in OnKey: it hands the cancel to the host.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.Cancel()));
        builder.AddContent(14, "Close ");
        builder.AddMarkupContent(15, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.CloseElement();

        // Only one panel exists in the DOM at a time, so the ids globalSearch and askNaturalInput
        // that OnAfterRenderAsync focuses are never both present.
        if (!_askMode) BuildSearchPanel(builder);
        else BuildAskPanel(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Search box and result list. Each input event reruns the search through Search, so the list
    /// follows every keystroke. The row at _current gets the cur class and aria-selected, and a
    /// click or Enter opens it through Choose.
    /// </summary>
    private void BuildSearchPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "palhead");
        builder.AddMarkupContent(18, "<span class=\"palicon\">⌕</span>");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "id", "globalSearch");
        builder.AddAttribute(21, "placeholder", "Search screen, customer, item or bill number…");
        builder.AddAttribute(22, "value", _query);
        builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(25, "<div class=\"palhint\">Type at least 2 letters for customer, item and bill results · ग्राहक, माल या बिल खोजें</div>");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "palrows");
        builder.AddAttribute(28, "role", "listbox");
        if (_rows.Count == 0)
            builder.AddMarkupContent(29, "<div class=\"palempty\">No match found · कुछ नहीं मिला</div>");
        for (var i = 0; i < _rows.Count; i++)
        {
            // The loop variable is copied so each click handler keeps its own row; a captured
            // for-loop variable would hold its final value by the time of the click.
            var index = i;
            var row = _rows[i];
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "palrow " + (index == _current ? "cur" : ""));
            builder.AddAttribute(32, "role", "option");
            builder.AddAttribute(33, "aria-selected", index == _current);
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(index)));
            builder.OpenElement(35, "span");
            builder.AddContent(36, row.Text);
            builder.CloseElement();
            builder.AddMarkupContent(37, "<span class=\"palenter\">Open <kbd>Enter</kbd></span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(39, "<div class=\"palfoot\"><span>↑ ↓ move</span><span>Enter open</span><span>Esc close</span></div>");
    }

    /// <summary>
    /// Ask box and button, then each answer section whose field is set, in a fixed order: warnings,
    /// start screen or skeleton, back button, understood strip, no-guide note, lookup, article,
    /// stock guide, tour, screens, denial, typed answer, grid answer and the browse grid. Several
    /// sections can appear together, such as an article above its stock guide.
    /// </summary>
    private void BuildAskPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "asknatural");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "id", "askNaturalInput");
        builder.AddAttribute(44, "maxlength", "500");
        builder.AddAttribute(45, "placeholder", "Ask about sales, stock or bills · English or Hinglish");
        builder.AddAttribute(46, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNaturalKey));
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_naturalQuestion));
        // The binder with SetUpdatesAttributeName keeps _naturalQuestion current on each
        // keystroke, so the button's enabled state and OnNaturalKey both see the text as typed.
        builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _naturalQuestion = value, _naturalQuestion));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", _naturalBusy ? "busy" : "");
        // The button is disabled under two trimmed characters, the same floor RunNaturalAsk
        // checks, so Enter on a shorter question does nothing either.
        builder.AddAttribute(52, "disabled", _naturalBusy || _naturalQuestion.Trim().Length < 2);
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunNaturalAsk));
        if (_naturalBusy)
        {
            builder.AddMarkupContent(54, "<span class=\"askspin\" aria-hidden=\"true\"></span>");
            builder.OpenElement(55, "span");
            builder.AddContent(56, L("AskMeltedex_Working"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(57, "<span>Ask</span>");
            builder.AddMarkupContent(58, "<span class=\"askenter\" aria-hidden=\"true\">↵</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Set only by RunNaturalAsk when the question contains Devanagari. The warning sits above
        // the answer area, and the start screen still shows below it.
        if (_naturalCode == "unsupported_script")
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "askaih");
            builder.AddAttribute(61, "role", "alert");
            builder.AddMarkupContent(62, "<span>⚠</span> ");
            builder.AddContent(63, L("AskDalrovio_ScriptUnsupported"));
            builder.CloseElement();
        }

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "askifti");

        // The start screen appears only while idle and with no answer of any kind.
        if (!HasAnswer && !_naturalBusy) BuildStart(builder);

        if (_naturalBusy)
        {
            builder.AddMarkupContent(98,
                "<div class=\"askanswer askbusy askskeleton\" role=\"status\" aria-live=\"polite\">"
                + "<div class=\"askskl w40\"></div>"
                + "<div class=\"askskrow\"><div></div><div></div><div></div></div>"
                + "<div class=\"askskl w70\"></div>"
                + "<div class=\"askskl w55\"></div>"
                + "<span class=\"askslow\">Reading your question…</span></div>");
        }

        // The back button is labelled with the question it will restore, the newest entry in
        // _back, and is hidden while a run is in progress.
        if (_back.Count > 0 && !_naturalBusy && HasAnswer)
        {
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "askback");
            builder.AddAttribute(101, "id", "askBack");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(103, "← ");
            builder.AddContent(104, _back[^1].Question);
            builder.CloseElement();
        }

        if (_understood is { } understood && !string.IsNullOrEmpty(_understoodDetail))
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "askunderstood");
            builder.OpenElement(107, "span");
            builder.AddContent(108, L("AskMeltedex_Understood"));
            builder.CloseElement();
            builder.OpenElement(110, "b");
            builder.AddContent(111, CapabilityIcon(understood));
            builder.AddContent(112, " ");
            builder.AddContent(113, UnderstoodText(understood));
            builder.CloseElement();
            builder.OpenElement(114, "em");
            builder.AddContent(115, _understoodDetail);
            builder.CloseElement();
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "class", "asklink");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAnswer));
            builder.AddContent(119, L("AskMeltedex_AskAgain"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // A question that found nothing shows the note followed by the example chips, so there is
        // always a next thing to click.
        if (_naturalCode == "no_guide" && !_naturalBusy)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "askaih");
            builder.AddAttribute(122, "role", "note");
            builder.AddMarkupContent(123, "<span>⚠</span> ");
            builder.AddContent(124, L("AskMeltedex_NothingFound"));
            builder.AddContent(125, " - ");
            builder.AddContent(126, L("AskMeltedex_NoGuide"));
            builder.CloseElement();
            BuildExamples(builder);
        }

        if (_lookup is not null) BuildLookup(builder, _lookup);
        if (_article is not null) BuildArticle(builder, _article);
        if (_stockGuide is { } guide) BuildStockGuide(builder, guide);

        // A tour with no article gets its own section here. When an article is also set,
        // BuildArticle draws the steps and the step-by-step button inside the article instead, so
        // the tour is not shown twice.
        if (_tour is not null && _article is null)
        {
            builder.OpenElement(298, "section");
            builder.AddAttribute(299, "class", "askanswer");
            builder.AddAttribute(300, "aria-live", "polite");
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "askanswerhead");
            builder.OpenElement(303, "b");
            builder.AddContent(304, L(_tour.TitleKey));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddContent(306, TourSteps(_tour));
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "askactions");
            builder.OpenElement(310, "button");
            builder.AddAttribute(311, "class", "askprimary");
            builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectTour(_tour!.Id)));
            builder.AddContent(313, "✨ ");
            builder.AddContent(314, L("AskMeltedex_ShowStepByStep"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_howTo.Count > 0)
        {
            builder.OpenElement(315, "section");
            builder.AddAttribute(316, "class", "askanswer");
            builder.AddAttribute(317, "aria-live", "polite");
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "askanswerhead");
            builder.OpenElement(320, "b");
            builder.AddContent(321, L("AskMeltedex_WhereToDoThis"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(323, "div");
            builder.AddAttribute(324, "class", "askquestions askoptions");
            builder.AddAttribute(325, "role", "listbox");
            // The first nine screens carry a 1 to 9 key label; the rest are drawn without one.
            for (var i = 0; i < _howTo.Count; i++)
            {
                var screen = _howTo[i];
                builder.OpenElement(326, "button");
                builder.AddAttribute(327, "class", "askquestion");
                builder.AddAttribute(328, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.Select(screen.Key, screen.Target)));
                if (i < 9)
                {
                    builder.OpenElement(329, "kbd");
                    builder.AddContent(330, i + 1);
                    builder.CloseElement();
                }
                builder.OpenElement(331, "span");
                builder.AddContent(332, screen.Text);
                builder.CloseElement();
                builder.AddMarkupContent(333, "<span class=\"askamt\">↗</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_guidancePermissionDenied)
        {
            builder.OpenElement(334, "section");
            builder.AddAttribute(335, "class", "askanswer");
            builder.AddAttribute(336, "aria-live", "polite");
            builder.OpenElement(337, "p");
            builder.AddAttribute(338, "class", "askerror");
            builder.AddAttribute(339, "role", "note");
            builder.AddContent(340, L("Coach_NotPermitted"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_ask is { } shown && !_naturalBusy) BuildAskAnswer(builder, shown);
        if (_answer is not null) BuildFigureAnswer(builder, _answer);

        // The browse toggle is offered on the start screen and while browsing, never during a run.
        if (!_naturalBusy && (!HasAnswer || _browsing))
        {
            builder.OpenElement(572, "button");
            builder.AddAttribute(573, "class", "askchip askall askbrowse");
            builder.AddAttribute(574, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _browsing = !_browsing; }));
            builder.AddContent(575, _browsing ? L("AskMeltedex_HideAll") : L("AskMeltedex_BrowseAll"));
            builder.AddContent(576, " ");
            builder.AddContent(577, _browsing ? "▴" : "▾");
            builder.CloseElement();
        }

        if (_browsing)
        {
            builder.OpenElement(578, "div");
            builder.AddAttribute(579, "class", "askquestions askgrid");
            builder.AddAttribute(580, "role", "listbox");
            foreach (var question in Questions)
            {
                // Copied so each click selects its own question rather than the last one
                // enumerated.
                var chosen = question;
                builder.OpenElement(581, "button");
                builder.AddAttribute(582, "class", "askquestion " + (chosen.Intent == _selected?.Intent ? "selected" : ""));
                builder.AddAttribute(583, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectQuestion(chosen)));
                builder.AddContent(584, L(chosen.TitleKey));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The parameter form is drawn only while the grid is open, so closing the grid hides it
        // without clearing _selected.
        if (_selected is not null && _browsing) BuildQuestionParameters(builder, _selected);

        builder.CloseElement();
    }

    /// <summary>
    /// Start screen: the recent questions with a clear link, then the example chips. Every chip
    /// runs through AskThis, which puts its text in the box and asks it as if typed.
    /// </summary>
    private void BuildStart(RenderTreeBuilder builder)
    {
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "askstart");
        if (_recent.Count > 0)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "askstartgroup");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "askstarthead");
            builder.OpenElement(72, "span");
            builder.AddContent(73, L("AskMeltedex_Recent"));
            builder.CloseElement();
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "asklink");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearRecent));
            builder.AddContent(78, L("AskMeltedex_ClearRecent"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "askchips");
            foreach (var past in _recent)
            {
                var question = past;
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "class", "askchip askchippast");
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskThis(question)));
                builder.AddContent(85, "↺ ");
                builder.AddContent(86, question);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        BuildExamples(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// One group per capability from the example catalog, each showing at most its first two
    /// examples. It is drawn on the start screen and under the no-guide note.
    /// </summary>
    private void BuildExamples(RenderTreeBuilder builder)
    {
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "askcaps");
        foreach (var group in AskMeltedexExamples.Groups)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "askcap");
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "askcaplabel");
            builder.AddContent(93, CapabilityName(group.Capability));
            builder.CloseElement();
            foreach (var example in group.Examples.Take(2))
            {
                var text = example.Text;
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "askchip");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskThis(text)));
                builder.AddContent(97, text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// With hits, a numbered list in which each button opens that document. With none, the miss
    /// text, plus a button to open the fallback screen when the lookup supplied a fallback key.
    /// Amounts print with grouping and no decimals, dates as dd-MM-yyyy.
    /// </summary>
    private void BuildLookup(RenderTreeBuilder builder, DocumentLookup lookup)
    {
        builder.OpenElement(139, "section");
        builder.AddAttribute(140, "class", "askanswer");
        builder.AddAttribute(141, "aria-live", "polite");
        if (lookup.Hits.Count > 0)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "askanswerhead");
            builder.OpenElement(144, "b");
            builder.AddContent(145, DocumentHeading);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "askquestions askoptions");
            builder.AddAttribute(149, "role", "listbox");
            for (var i = 0; i < lookup.Hits.Count; i++)
            {
                var hit = lookup.Hits[i];
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "class", "askquestion askdoc");
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument(hit)));
                if (i < 9)
                {
                    builder.OpenElement(153, "kbd");
                    builder.AddContent(154, i + 1);
                    builder.CloseElement();
                }
                builder.OpenElement(155, "b");
                builder.AddContent(156, hit.Number);
                builder.CloseElement();
                builder.OpenElement(157, "span");
                builder.AddContent(158, hit.Date.ToString("dd-MM-yyyy"));
                builder.AddContent(159, " · ");
                builder.AddContent(160, hit.Party);
                builder.CloseElement();
                // The challan number is printed only when the hit has one.
                if (!string.IsNullOrWhiteSpace(hit.ChallanNumber))
                {
                    builder.OpenElement(161, "span");
                    builder.AddContent(162, "challan ");
                    builder.AddContent(163, hit.ChallanNumber);
                    builder.CloseElement();
                }
                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "askamt");
                builder.AddContent(166, "₹");
                builder.AddContent(167, hit.Amount.ToString("N0"));
                builder.AddContent(168, " ↗");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "askerror");
            builder.AddContent(171, DocumentMissText);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(lookup.FallbackNavigationKey))
            {
                builder.OpenElement(172, "button");
                builder.AddAttribute(173, "class", "askopen");
                builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLookupFallback));
                builder.AddContent(175, L("AskDalrovio_OpenReport"));
                builder.AddContent(176, " ↗");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Topic heading, with a Not available tag for unsupported topics, then the body. Bodies over
    /// 260 characters start clamped and get a More/Less toggle; shorter ones have no toggle. Tour
    /// steps follow when a tour matched.
    /// </summary>
    private void BuildArticle(RenderTreeBuilder builder, KnowledgeArticle article)
    {
        builder.OpenElement(177, "section");
        builder.AddAttribute(178, "class", "askanswer");
        builder.AddAttribute(179, "aria-live", "polite");
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "askanswerhead");
        builder.OpenElement(182, "b");
        builder.AddContent(183, article.Topic);
        builder.CloseElement();
        if (!article.Supported)
            builder.AddMarkupContent(184, "<span class=\"asknot\">Not available</span>");
        builder.CloseElement();

        builder.OpenElement(186, "p");
        builder.AddAttribute(187, "class", "askknow " + (_articleMore ? "" : "askclamp"));
        builder.AddContent(188, article.Body);
        builder.CloseElement();
        if (article.Body.Length > 260)
        {
            builder.OpenElement(189, "button");
            builder.AddAttribute(190, "class", "asklink askmore");
            builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _articleMore = !_articleMore; }));
            builder.AddContent(192, _articleMore ? "Less" : "More");
            builder.CloseElement();
        }

        if (_tour is not null) builder.AddContent(193, TourSteps(_tour));

        // Actions appear when there is a tour or an openable screen. Otherwise an article naming a
        // screen the user cannot open shows the not-permitted note, unless a stock guide has taken
        // over its navigation; the stock guide carries its own action.
        if (_tour is not null || article.NavKey is not null && _articleCanNavigate)
        {
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "askactions");
            if (_tour is not null)
            {
                builder.OpenElement(196, "button");
                builder.AddAttribute(197, "class", "askprimary");
                builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectTour(_tour!.Id)));
                builder.AddContent(199, "✨ ");
                builder.AddContent(200, L("AskMeltedex_ShowStepByStep"));
                builder.CloseElement();
            }
            // Copied so the click opens the screen of the article that was drawn, even if _article
            // changes before the click.
            var navKey = article.NavKey;
            if (navKey is not null && _articleCanNavigate)
            {
                builder.OpenElement(201, "button");
                builder.AddAttribute(202, "class", "askopen");
                builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.Select(navKey)));
                builder.AddContent(204, "Open screen ↗");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (article.NavKey is not null && !_articleNavigationReplaced)
        {
            builder.OpenElement(205, "p");
            builder.AddAttribute(206, "class", "askerror");
            builder.AddAttribute(207, "role", "note");
            builder.AddContent(208, L("Coach_NotPermitted"));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one StockGuideMatch outcome. Ready with a plan shows the item, any batch, the reason
    /// for the chosen mode and the button that hands the plan to the host. The two selection states
    /// list numbered choices that plan again through ConfirmStockItem or ConfirmStockBatch. The two
    /// not-found states echo the requested text. Any other status draws an empty section.
    /// </summary>
    private void BuildStockGuide(RenderTreeBuilder builder, StockGuideMatch guide)
    {
        builder.OpenElement(209, "section");
        builder.AddAttribute(210, "class", "askanswer");
        builder.AddAttribute(211, "aria-live", "polite");
        if (guide.Status == StockGuideMatchStatus.Ready && guide.Plan is { } plan)
        {
            // The plan's mode picks both the mode tag and the reason text: opening stock, or
            // otherwise a physical count.
            var opening = plan.Mode == StockEntryMode.OpeningStock;
            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "askanswerhead");
            builder.OpenElement(214, "b");
            builder.AddContent(215, L("AskMeltedex_StockGuideReady"));
            builder.CloseElement();
            builder.OpenElement(217, "span");
            builder.AddAttribute(218, "class", "askper");
            builder.AddContent(219, opening ? L("AskMeltedex_OpeningStockMode") : L("AskMeltedex_PhysicalCountMode"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(221, "p");
            builder.AddAttribute(222, "class", "askknow");
            builder.OpenElement(223, "b");
            builder.AddContent(224, plan.ItemName);
            builder.CloseElement();
            builder.AddContent(225, " - ");
            builder.AddContent(226, plan.ItemCode);
            builder.CloseElement();

            if (plan.BatchDisplay is not null)
            {
                builder.OpenElement(227, "p");
                builder.AddAttribute(228, "class", "askknow");
                builder.OpenElement(229, "b");
                builder.AddContent(230, L("AskMeltedex_SelectedBatch"));
                builder.AddContent(231, ":");
                builder.CloseElement();
                builder.AddContent(232, " ");
                builder.AddContent(233, plan.BatchDisplay);
                builder.CloseElement();
            }

            builder.OpenElement(234, "p");
            builder.AddAttribute(235, "class", "askknow");
            builder.AddContent(236, opening ? L("AskMeltedex_OpeningStockReason") : L("AskMeltedex_PhysicalCountReason"));
            builder.CloseElement();

            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "askactions");
            builder.OpenElement(240, "button");
            builder.AddAttribute(241, "class", "askprimary");
            builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectStockGuide(plan)));
            builder.AddContent(243, L("AskMeltedex_OpenExactStockGuide"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (guide.Status == StockGuideMatchStatus.ConfirmItem)
        {
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "askanswerhead");
            builder.OpenElement(246, "b");
            builder.AddContent(247, L("AskMeltedex_ChooseExactItem"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(249, "p");
            builder.AddAttribute(250, "class", "asknote");
            builder.AddContent(251, L("AskMeltedex_ChooseExactItemHint"));
            builder.CloseElement();
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "askquestions askoptions");
            builder.AddAttribute(255, "role", "listbox");
            for (var i = 0; i < guide.ItemChoices.Count; i++)
            {
                var item = guide.ItemChoices[i];
                builder.OpenElement(256, "button");
                builder.AddAttribute(257, "class", "askquestion");
                builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmStockItem(item.ItemId)));
                if (i < 9)
                {
                    builder.OpenElement(259, "kbd");
                    builder.AddContent(260, i + 1);
                    builder.CloseElement();
                }
                builder.OpenElement(261, "span");
                builder.AddContent(262, item.Name);
                builder.AddContent(263, " - ");
                builder.AddContent(264, item.Code);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (guide.Status == StockGuideMatchStatus.ConfirmBatch)
        {
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "askanswerhead");
            builder.OpenElement(267, "b");
            builder.AddContent(268, L("AskMeltedex_ChooseExactBatch"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(270, "p");
            builder.AddAttribute(271, "class", "asknote");
            builder.AddContent(272, L("AskMeltedex_ChooseExactBatchHint"));
            builder.CloseElement();
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "askquestions askoptions");
            builder.AddAttribute(276, "role", "listbox");
            for (var i = 0; i < guide.BatchChoices.Count; i++)
            {
                var batch = guide.BatchChoices[i];
                builder.OpenElement(277, "button");
                builder.AddAttribute(278, "class", "askquestion");
                builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmStockBatch(batch.Key)));
                if (i < 9)
                {
                    builder.OpenElement(280, "kbd");
                    builder.AddContent(281, i + 1);
                    builder.CloseElement();
                }
                builder.OpenElement(282, "span");
                builder.AddContent(283, batch.Display);
                builder.AddContent(284, " - ");
                // The quantity is shown with up to four decimals and no trailing zeros: 3 prints
                // as 3, 12.5 as 12.5 and 0.123456 as 0.1235.
                builder.AddContent(285, batch.Quantity.ToString("0.####"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (guide.Status == StockGuideMatchStatus.ItemNotFound)
        {
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "askerror");
            builder.AddContent(288, L("AskMeltedex_StockItemNotFound"));
            builder.AddContent(289, " \"");
            builder.AddContent(290, guide.RequestedItem);
            builder.AddContent(291, "\"");
            builder.CloseElement();
        }
        else if (guide.Status == StockGuideMatchStatus.BatchNotFound)
        {
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "askerror");
            builder.AddContent(294, L("AskMeltedex_StockBatchNotFound"));
            builder.AddContent(295, " \"");
            builder.AddContent(296, guide.RequestedItem);
            builder.AddContent(297, "\"");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a typed answer by its Kind: confirm, clarify, unsupported or answer. Any other kind
    /// gives an empty section. Follow-up chips come after the section and run as new typed
    /// questions through AskThis.
    /// </summary>
    private void BuildAskAnswer(RenderTreeBuilder builder, AskAnswer shown)
    {
        builder.OpenElement(341, "section");
        builder.AddAttribute(342, "id", "askAnswer");
        builder.AddAttribute(343, "class", "askanswer");
        builder.AddAttribute(344, "aria-live", "polite");
        switch (shown.Kind)
        {
            // A confirmation shows how the question was read and asks before running. Run executes
            // the stored interpretation through ConfirmAsk, and Rephrase sends the user back to
            // the box.
            case "confirm":
                builder.OpenElement(345, "div");
                builder.AddAttribute(346, "class", "askanswerhead");
                builder.OpenElement(347, "b");
                builder.AddContent(348, L("AskMeltedex_ConfirmHead"));
                builder.CloseElement();
                builder.CloseElement();
                if (shown.Understood is { Length: > 0 } readAs)
                {
                    builder.OpenElement(349, "div");
                    builder.AddAttribute(350, "class", "askread");
                    builder.OpenElement(351, "span");
                    builder.AddContent(352, L("AskMeltedex_ReadAs"));
                    builder.CloseElement();
                    builder.AddContent(353, " ");
                    builder.OpenElement(354, "b");
                    builder.AddContent(355, readAs);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Only the middle lines are drawn as notes: with four lines, the second and third
                // show; with two or fewer, none do.
                foreach (var line in shown.Lines.Skip(1).SkipLast(1))
                {
                    builder.OpenElement(356, "p");
                    builder.AddAttribute(357, "class", "asknote");
                    builder.AddContent(358, line);
                    builder.CloseElement();
                }
                builder.OpenElement(359, "div");
                builder.AddAttribute(360, "class", "askactions askpair");
                builder.OpenElement(361, "button");
                builder.AddAttribute(362, "class", "askprimary");
                builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsk));
                builder.AddContent(364, L("AskMeltedex_ConfirmRun"));
                builder.AddContent(365, " ");
                builder.AddMarkupContent(366, "<kbd>Enter</kbd>");
                builder.CloseElement();
                builder.OpenElement(368, "button");
                builder.AddAttribute(369, "class", "askopen");
                builder.AddAttribute(370, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RephraseAsk));
                builder.AddContent(371, L("AskMeltedex_Rephrase"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            // The first line is the prompt. Each choice reruns the question with that choice's
            // plan, and the hint counts up to at most nine, so twelve choices read "1–9".
            case "clarify":
                builder.OpenElement(372, "div");
                builder.AddAttribute(373, "class", "askanswerhead");
                builder.OpenElement(374, "b");
                builder.AddContent(375, shown.Lines[0]);
                builder.CloseElement();
                builder.CloseElement();
                if (shown.Choices is { Count: > 0 } choices)
                {
                    builder.OpenElement(376, "div");
                    builder.AddAttribute(377, "class", "askquestions askoptions");
                    for (var i = 0; i < choices.Count; i++)
                    {
                        var choice = choices[i];
                        builder.OpenElement(378, "button");
                        builder.AddAttribute(379, "class", "askquestion");
                        builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunChoice(choice)));
                        if (i < 9)
                        {
                            builder.OpenElement(381, "kbd");
                            builder.AddContent(382, i + 1);
                            builder.CloseElement();
                        }
                        builder.OpenElement(383, "span");
                        builder.AddContent(384, choice.Label);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(386, "p");
                    builder.AddAttribute(387, "class", "askmuted");
                    builder.AddContent(388, "↑ ↓ or 1–");
                    builder.AddContent(389, Math.Min(9, choices.Count));
                    builder.AddContent(390, ", then Enter");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(391, "p");
                    builder.AddAttribute(392, "class", "asknote");
                    builder.AddContent(393, L("AskMeltedex_SayMore"));
                    builder.CloseElement();
                }
                break;

            case "unsupported":
                builder.OpenElement(394, "div");
                builder.AddAttribute(395, "class", "askerror");
                builder.AddAttribute(396, "role", "note");
                builder.AddContent(397, shown.Lines[0]);
                builder.CloseElement();
                break;

            // The plan's reading goes on the first card only, and only when it is not empty. A
            // compose summary follows, then an Open report button when ReportFor maps the plan to
            // a screen the user can open.
            case "answer":
                var reading = AskText.Reading(shown.Interpretation.Plan, shown.Context);
                var first = true;
                // A null card list draws no cards, but the actions row still appears.
                foreach (var card in shown.Cards ?? Array.Empty<AskCard>())
                {
                    BuildAskCard(builder, card, first && reading.Length > 0 ? reading : null);
                    first = false;
                }
                if (shown.Run?.Compose is { } compose)
                {
                    builder.OpenElement(516, "p");
                    builder.AddAttribute(517, "class", "askknow");
                    builder.OpenElement(518, "b");
                    builder.AddContent(519, AskText.Compose(compose));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(520, "div");
                builder.AddAttribute(521, "class", "askactions");
                if (ReportFor(shown) is { } report)
                {
                    builder.OpenElement(522, "button");
                    builder.AddAttribute(523, "class", "askopen");
                    builder.AddAttribute(524, "id", "askOpenReport");
                    builder.AddAttribute(525, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.Select(report.Key)));
                    builder.AddContent(526, "Open ");
                    builder.AddContent(527, report.Label);
                    builder.AddContent(528, " ↗");
                    builder.CloseElement();
                }
                builder.OpenElement(529, "button");
                builder.AddAttribute(530, "class", "asklink askrephrase");
                builder.AddAttribute(531, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RephraseAsk));
                builder.AddContent(532, "Not this? Rephrase");
                builder.CloseElement();
                builder.CloseElement();
                break;
        }
        builder.CloseElement();

        // Follow-ups sit outside the answer section, so scrolling to askAnswer brings the answer
        // to the top with the chips below it.
        if (_followUps.Count > 0)
        {
            builder.OpenElement(533, "div");
            builder.AddAttribute(534, "class", "asknext");
            builder.AddAttribute(535, "id", "askNext");
            builder.AddMarkupContent(536, "<span>Ask next</span>");
            foreach (var next in _followUps)
            {
                var question = next;
                builder.OpenElement(537, "button");
                builder.AddAttribute(538, "class", "askchip");
                builder.AddAttribute(539, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskThis(question)));
                builder.AddContent(540, question);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    // The reading is shown on the first card only.
    private void BuildAskCard(RenderTreeBuilder builder, AskCard card, string? reading)
    {
        // A card is one of three things: record choices when a step needs a selection, an error
        // note when it carries a message, or a body of figures, notes and a table.
        builder.OpenElement(398, "div");
        builder.AddAttribute(399, "class", "askcard");
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "askanswerhead");
        builder.OpenElement(402, "b");
        builder.AddContent(403, card.Title);
        builder.CloseElement();
        if (card.Period.Length > 0)
        {
            builder.OpenElement(404, "span");
            builder.AddAttribute(405, "class", "askper");
            builder.AddContent(406, card.Period);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (reading is not null)
        {
            builder.OpenElement(407, "div");
            builder.AddAttribute(408, "class", "askread");
            builder.OpenElement(409, "span");
            builder.AddContent(410, L("AskMeltedex_ReadAs"));
            builder.CloseElement();
            builder.AddContent(411, " ");
            builder.OpenElement(412, "b");
            builder.AddContent(413, reading);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Each ambiguous mention gets its own list of candidates, and picking one reruns the plan
        // for this step with that record through PickRecord. When Total is larger than the
        // candidates listed, a note says there are more matches.
        if (card.Status == AskStepStatus.NeedsChoice)
        {
            foreach (var resolution in card.Choices)
            {
                // Copied so the click handlers below pass the mention being drawn, not the loop's
                // last one.
                var mention = resolution;
                builder.OpenElement(414, "p");
                builder.AddAttribute(415, "class", "asknote");
                builder.AddContent(416, L("AskMeltedex_WhichOne"));
                builder.AddContent(417, " ");
                builder.OpenElement(418, "b");
                builder.AddContent(419, "“");
                builder.AddContent(420, mention.Mention);
                builder.AddContent(421, "”");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(423, "div");
                builder.AddAttribute(424, "class", "askquestions askoptions");
                for (var i = 0; i < mention.Candidates.Count; i++)
                {
                    var candidate = mention.Candidates[i];
                    builder.OpenElement(425, "button");
                    builder.AddAttribute(426, "class", "askquestion");
                    builder.AddAttribute(427, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickRecord(card.StepId, mention, candidate)));
                    if (i < 9)
                    {
                        builder.OpenElement(428, "kbd");
                        builder.AddContent(429, i + 1);
                        builder.CloseElement();
                    }
                    builder.OpenElement(430, "span");
                    builder.AddContent(431, candidate.Name);
                    builder.CloseElement();
                    if (candidate.Detail is { Length: > 0 } detail)
                    {
                        builder.OpenElement(432, "span");
                        builder.AddAttribute(433, "class", "askmuted");
                        builder.AddContent(434, " · ");
                        builder.AddContent(435, detail);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (mention.Total > mention.Candidates.Count)
                {
                    builder.OpenElement(436, "p");
                    builder.AddAttribute(437, "class", "askmuted");
                    builder.AddContent(438, L("AskMeltedex_MoreMatches"));
                    builder.CloseElement();
                }
            }
        }
        else if (card.Message is { } message)
        {
            builder.OpenElement(439, "div");
            builder.AddAttribute(440, "class", "askerror");
            builder.AddAttribute(441, "role", "note");
            // Messages pass through Sentence, so one that starts in lower case is shown with its
            // first letter capitalised.
            builder.AddContent(442, Sentence(message));
            builder.CloseElement();
        }
        else
        {
            BuildAskCardBody(builder, card);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Body order is fixed: headline figures, then comparison figures under the compare period,
    /// then details, notes, the table and footers. The comparison block needs both a period and at
    /// least one figure.
    /// </summary>
    private void BuildAskCardBody(RenderTreeBuilder builder, AskCard card)
    {
        if (card.Figures.Count > 0)
        {
            builder.OpenElement(443, "div");
            builder.AddAttribute(444, "class", "askfacts");
            foreach (var figure in card.Figures)
            {
                builder.OpenElement(445, "div");
                builder.AddAttribute(446, "class", "askfact");
                builder.OpenElement(447, "span");
                builder.AddAttribute(448, "title", figure.Label);
                builder.AddContent(449, figure.Label);
                builder.CloseElement();
                builder.OpenElement(450, "b");
                builder.AddContent(451, figure.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (card.ComparePeriod is { } comparePeriod && card.Compare.Count > 0)
        {
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "askcomparehead");
            builder.AddContent(454, L("AskMeltedex_ComparedWith"));
            builder.AddContent(455, " ");
            builder.AddContent(456, comparePeriod);
            builder.CloseElement();
            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "askfacts");
            foreach (var figure in card.Compare)
            {
                builder.OpenElement(460, "div");
                builder.AddAttribute(461, "class", "askfact askprev");
                builder.OpenElement(462, "span");
                builder.AddAttribute(463, "title", figure.Label);
                builder.AddContent(464, figure.Label);
                builder.CloseElement();
                builder.OpenElement(465, "b");
                builder.AddContent(466, figure.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (card.Details.Count > 0)
        {
            builder.OpenElement(467, "div");
            builder.AddAttribute(468, "class", "askfacts");
            foreach (var figure in card.Details)
            {
                builder.OpenElement(469, "div");
                builder.AddAttribute(470, "class", "askfact");
                builder.OpenElement(471, "span");
                builder.AddAttribute(472, "title", figure.Label);
                builder.AddContent(473, figure.Label);
                builder.CloseElement();
                builder.OpenElement(474, "b");
                // Detail values also carry a title, so a value cut off by the layout can be read
                // in full on hover.
                builder.AddAttribute(475, "title", figure.Value);
                builder.AddContent(476, figure.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        foreach (var note in card.Notes)
        {
            builder.OpenElement(477, "p");
            builder.AddAttribute(478, "class", "asknote askinfo");
            builder.AddContent(479, note);
            builder.CloseElement();
        }

        if (card.Rows.Count > 0) BuildAskTable(builder, card);

        foreach (var footer in card.Footer)
        {
            builder.OpenElement(513, "p");
            builder.AddAttribute(514, "class", "askmuted");
            builder.AddContent(515, footer);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The header holds the group labels, one numeric column per card column, and a Change column
    /// when any row has a change. Each row writes its labels, with the tags after the first label,
    /// then looks up each column's value by label. Drills is read at the same position as Labels,
    /// so every row needs a drill slot (null allowed) for each label.
    /// </summary>
    private void BuildAskTable(RenderTreeBuilder builder, AskCard card)
    {
        var showChange = card.Rows.Any(r => r.Change != null);
        builder.OpenElement(480, "div");
        builder.AddAttribute(481, "class", "asktablewrap");
        builder.OpenElement(482, "table");
        builder.AddAttribute(483, "class", "asktable");

        builder.OpenElement(484, "thead");
        builder.OpenElement(485, "tr");
        foreach (var groupLabel in card.GroupLabels)
        {
            builder.OpenElement(486, "th");
            builder.AddContent(487, groupLabel);
            builder.CloseElement();
        }
        foreach (var column in card.Columns)
        {
            builder.OpenElement(488, "th");
            builder.AddAttribute(489, "class", "num");
            builder.AddContent(490, column);
            builder.CloseElement();
        }
        if (showChange)
        {
            builder.OpenElement(491, "th");
            builder.AddAttribute(492, "class", "num");
            builder.AddContent(493, L("AskMeltedex_Change"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(495, "tbody");
        foreach (var row in card.Rows)
        {
            builder.OpenElement(496, "tr");
            for (var col = 0; col < row.Labels.Count; col++)
            {
                var drill = row.Drills[col];
                var label = row.Labels[col];
                builder.OpenElement(497, "td");
                if (drill is not null && CanFollow(drill))
                {
                    builder.OpenElement(498, "button");
                    // Document drills are marked "out" because they open a screen; other drills
                    // are marked "in" because they ask again inside the palette.
                    builder.AddAttribute(499, "class", "asklink askdrill " + (drill.Kind == "document" ? "out" : "in"));
                    builder.AddAttribute(500, "title", DrillHint(drill));
                    builder.AddAttribute(501, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FollowDrill(drill)));
                    builder.AddContent(502, label);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(503, label);
                }
                if (col == 0)
                {
                    foreach (var tag in row.Tags)
                    {
                        builder.OpenElement(504, "span");
                        builder.AddAttribute(505, "class", "asktag");
                        builder.AddContent(506, tag);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            foreach (var column in card.Columns)
            {
                builder.OpenElement(507, "td");
                builder.AddAttribute(508, "class", "num");
                // Cells are matched by label, not by position: with columns Qty and Amount, a row
                // holding only an Amount figure gets an empty Qty cell.
                builder.AddContent(509, row.Figures.FirstOrDefault(f => f.Label == column)?.Value ?? "");
                builder.CloseElement();
            }
            if (showChange)
            {
                builder.OpenElement(510, "td");
                builder.AddAttribute(511, "class", "num");
                builder.AddContent(512, row.Change);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A failed grid answer shows only the not-available message. A successful one shows its title,
    /// the period when both ends are known, the visible facts and an open-report button when the
    /// answer names a screen.
    /// </summary>
    private void BuildFigureAnswer(RenderTreeBuilder builder, AskDalrovioAnswer answer)
    {
        builder.OpenElement(541, "section");
        builder.AddAttribute(542, "class", "askanswer");
        builder.AddAttribute(543, "aria-live", "polite");
        if (!answer.Success)
        {
            builder.OpenElement(544, "div");
            builder.AddAttribute(545, "class", "askerror");
            builder.AddContent(546, L("AskDalrovio_NotAvailable"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(547, "div");
            builder.AddAttribute(548, "class", "askanswerhead");
            builder.OpenElement(549, "b");
            builder.AddContent(550, L(answer.TitleKey));
            builder.CloseElement();
            if (PeriodText is { } period)
            {
                builder.OpenElement(551, "span");
                builder.AddAttribute(552, "class", "askper");
                builder.AddContent(553, period);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(555, "div");
            builder.AddAttribute(556, "class", "askfacts");
            foreach (var fact in VisibleFacts)
            {
                builder.OpenElement(557, "div");
                builder.AddAttribute(558, "class", "askfact");
                builder.OpenElement(559, "span");
                builder.AddAttribute(560, "title", FactLabel(fact));
                builder.AddContent(561, FactLabel(fact));
                builder.CloseElement();
                builder.OpenElement(563, "b");
                builder.AddContent(564, FactValue(fact));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(answer.NavigationKey))
            {
                builder.OpenElement(565, "div");
                builder.AddAttribute(566, "class", "askactions");
                builder.OpenElement(567, "button");
                builder.AddAttribute(568, "class", "askopen");
                builder.AddAttribute(569, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReport));
                builder.AddContent(570, L("AskDalrovio_OpenReport"));
                builder.AddContent(571, " ↗");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Inputs follow the intent's flags: a date range, a result limit, and days ahead for expiring
    /// batches. Values are stored in fields and read only when Run is pressed. RunAsk clamps the
    /// numbers again because the min and max on an input do not stop a typed value.
    /// </summary>
    private void BuildQuestionParameters(RenderTreeBuilder builder, AskDalrovioIntentDefinition selected)
    {
        builder.OpenElement(585, "div");
        builder.AddAttribute(586, "class", "askparams");
        if (selected.AcceptsDateRange)
        {
            builder.OpenElement(587, "label");
            builder.AddContent(588, L("AskDalrovio_From"));
            builder.OpenComponent<DateBox>(589);
            builder.AddComponentParameter(590, "id", "askFirstInput");
            builder.AddComponentParameter(591, "Value", _from.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(592, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // An unreadable date leaves _from as it was, so the box can show text that the
                // query will not use.
                if (DateText.TryRead(e.Value?.ToString(), out var from)) _from = from;
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(594, "label");
            builder.AddContent(595, L("AskDalrovio_To"));
            builder.OpenComponent<DateBox>(596);
            builder.AddComponentParameter(597, "Value", _to.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(598, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                if (DateText.TryRead(e.Value?.ToString(), out var to)) _to = to;
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (selected.AcceptsLimit)
        {
            builder.OpenElement(599, "label");
            builder.AddContent(600, L("AskDalrovio_TopResults"));
            builder.OpenElement(601, "input");
            builder.AddAttribute(602, "id", "askFirstInput");
            builder.AddAttribute(603, "type", "number");
            builder.AddAttribute(604, "min", "1");
            builder.AddAttribute(605, "max", "50");
            builder.AddAttribute(606, "step", "1");
            builder.AddAttribute(607, "value", BindConverter.FormatValue(_limit, CultureInfo.InvariantCulture));
            builder.AddAttribute(608, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _limit = value, _limit, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (selected.Intent == AskDalrovioIntent.ExpiringBatches)
        {
            builder.OpenElement(609, "label");
            builder.AddContent(610, L("AskDalrovio_DaysAhead"));
            builder.OpenElement(611, "input");
            builder.AddAttribute(612, "type", "number");
            builder.AddAttribute(613, "min", "1");
            builder.AddAttribute(614, "max", "365");
            builder.AddAttribute(615, "step", "1");
            builder.AddAttribute(616, "value", BindConverter.FormatValue(_days, CultureInfo.InvariantCulture));
            builder.AddAttribute(617, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _days = value, _days, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(618, "button");
        builder.AddAttribute(619, "class", "askrun");
        builder.AddAttribute(620, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsk));
        builder.AddContent(621, L("AskDalrovio_Run"));
        builder.AddContent(622, " ");
        builder.AddMarkupContent(623, "<kbd>Enter</kbd>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Dates and the search list are prepared before the mode is chosen. When ask mode is granted,
    /// the first grid question is preselected so Run has an intent.
    /// </summary>
    protected override void OnInitialized()
    {
        SetDefaultDates();
        Refresh();
        _askMode = StartInAskMode && CanAsk;
        if (_askMode) _selected = Questions.FirstOrDefault();
    }

    /// <summary>
    /// Focus and scroll need the rendered DOM, so requests raised during handlers are carried out
    /// here. The first render only focuses the active panel's input. Later renders scroll to a
    /// fresh typed answer, then move focus to the first option or back to the ask box; options are
    /// checked first, so only one focus call runs.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) { await JS.InvokeVoidAsync("dalrovioFocus", _askMode ? "askNaturalInput" : "globalSearch"); return; }

        // A new answer pulls the page down to where it now appears.
        if (_scrollToAnswer && _ask is not null && !_naturalBusy)
        {
            _scrollToAnswer = false;
            await JS.InvokeVoidAsync("dalrovioScrollStart", "askAnswer");
        }

        if (_focusOptions)
        {
            _focusOptions = false;
            // A confirmation has no option list; its Run button takes the focus instead.
            if (_ask is { Kind: "confirm" }) await JS.InvokeVoidAsync("dalrovioFocus", ".askpair .askprimary");
            else await JS.InvokeVoidAsync("dalrovioAskFocusOption");
        }
        else if (_focusInput)
        {
            _focusInput = false;
            await JS.InvokeVoidAsync("dalrovioFocus", "askNaturalInput");
        }
    }

    /// <summary>
    /// The default range is the month containing the end date, kept inside the current financial
    /// year. _to is today or the year's end, whichever is earlier, and _from is the first of _to's
    /// month or the year's start, whichever is later. With no financial year it is the first of
    /// this month to today. When the year starts partway through _to's month, _from is that start
    /// day instead of the first.
    /// </summary>
    private void SetDefaultDates()
    {
        var year = Session.CurrentFinancialYear;
        var today = System.DateTime.Today;
        _to = year is null ? today : Min(today, year.EndDate.Date);
        var monthStart = new System.DateTime(_to.Year, _to.Month, 1);
        _from = year is null ? monthStart : Max(monthStart, year.StartDate.Date);
    }

    private void Search(ChangeEventArgs e)
    {
        // The text is trimmed, so leading or trailing spaces never change the results.
        _query = e.Value?.ToString()?.Trim() ?? "";
        Refresh();
    }

    private void Refresh()
    {
        // Each search replaces the whole list and moves the highlight to the first row, or to -1
        // when nothing matched.
        _rows = SearchService.Search(_query);
        _current = _rows.Count == 0 ? -1 : 0;
    }

    private void Choose(int index)
    {
        // Out-of-range indexes are ignored, including the -1 that Refresh sets for an empty list,
        // so Enter with no results does nothing.
        if (index < 0 || index >= _rows.Count) return;
        Host.Select(_rows[index].Key, _rows[index].Target);
    }

    private async Task ShowSearch()
    {
        _askMode = false;
        _answer = null;
        _naturalCode = null;
        _ask = null;
        await Task.Yield();
        await JS.InvokeVoidAsync("dalrovioFocus", "globalSearch");
    }

    private async Task ShowAsk()
    {
        _askMode = true;
        _selected ??= Questions.FirstOrDefault();
        _answer = null;
        _naturalCode = null;
        _ask = null;
        await Task.Yield();
        await JS.InvokeVoidAsync("dalrovioFocus", "askNaturalInput");
    }

    /// <summary>
    /// Choosing another grid question clears earlier answers, so a result is never shown under the
    /// wrong question.
    /// </summary>
    private void SelectQuestion(AskDalrovioIntentDefinition question)
    {
        _selected = question;
        _answer = null;
        _naturalCode = null;
        _ask = null;
    }

    /// <summary>
    /// Runs synchronously through AskService and clears any typed answer. Dates are passed only to
    /// intents that accept a range, and the limit and days are clamped whatever the inputs held: a
    /// limit of 0 becomes 1, and 400 days become 365.
    /// </summary>
    private void RunAsk()
    {
        if (_selected is null) return;
        _ask = null;
        _answer = AskService.Execute(new AskDalrovioQuery(_selected.Intent,
            _selected.AcceptsDateRange ? _from : null,
            _selected.AcceptsDateRange ? _to : null,
            Math.Clamp(_limit, 1, 50), Math.Clamp(_days, 1, 365)));
    }

    /// <summary>
    /// Routing order: a stock-update question goes to the stock workflow first, then everything
    /// else goes through Flow. A Document route searches documents, a Guidance route tries guidance
    /// and then falls back to any answer the flow gave, and any other route shows the answer and
    /// falls back to guidance. When nothing fits, the result is "no_guide".
    /// </summary>
    private async Task RunNaturalAsk()
    {
        if (_naturalBusy || _naturalQuestion.Trim().Length < 2) return;
        // Devanagari text is refused before anything runs. The answer state is cleared and only
        // the script warning is set; busy is never raised and no focus request is made.
        if (AskMeltedexRouter.ContainsDevanagari(_naturalQuestion))
        {
            _answer = null; _lookup = null; _howTo = []; _tour = null; _article = null;
            _articleCanNavigate = false; _articleNavigationReplaced = false; _guidancePermissionDenied = false; _stockGuide = null; _ask = null; _understood = null; _understoodDetail = null; _routeSource = null;
            _naturalCode = "unsupported_script";
            return;
        }
        // The whole answer state is cleared so nothing from the previous question survives into
        // this one. The carried plan and context are kept on purpose, for Flow to use.
        _naturalBusy = true;
        _answer = null; _naturalCode = null; _lookup = null; _howTo = []; _tour = null; _article = null;
        _articleCanNavigate = false; _articleNavigationReplaced = false; _articleMore = false;
        // A new typed question starts a fresh history, so Back only walks through choices, picks
        // and drills made from this question.
        _back.Clear(); _followUps = Array.Empty<string>();
        _guidancePermissionDenied = false; _stockGuide = null; _ask = null; _understood = null; _understoodDetail = null; _routeSource = null;
        // Saved before the run, so a question that fails still appears among the recent chips.
        Remember(_naturalQuestion);
        // The forced render plus the yield lets the skeleton and the disabled button appear before
        // the awaited work begins.
        StateHasChanged();
        await Task.Yield();
        try
        {
            // Stock updates are detected through the knowledge article's action id. The workflow
            // then has the final say: NotStockUpdate falls through to normal routing.
            var knowledge = Knowledge.Find(_naturalQuestion)?.Article;
            if (knowledge?.ActionId == "stock.update")
            {
                var stockGuide = StockWorkflow.Plan(_naturalQuestion);
                if (stockGuide.Status != StockGuideMatchStatus.NotApplicable)
                {
                    _routeSource = RouteSource.Rules;
                    _understood = AskMeltedexCapability.HowTo;
                    _article = knowledge; _articleNavigationReplaced = true;
                    // Permission denied keeps the article but shows the denial instead of a guide.
                    // Each return inside the try still runs the finally block below.
                    if (stockGuide.Status == StockGuideMatchStatus.PermissionDenied) { _guidancePermissionDenied = true; return; }
                    _stockGuide = stockGuide;
                    return;
                }
            }
            var asked = await Flow.AskAsync(_naturalQuestion, CanView, _askPrevious, _askContext);
            var answer = asked.Answer;
            _routeSource = asked.Source;
            var route = asked.Route;
            // With no route, the flow's answer is shown as it is.
            if (route is null) { ShowAsk(answer); return; }
            // A rejected route is shown only as a status code, with no answer section.
            if (route.RejectedReason is not null) { _naturalCode = route.RejectedReason; return; }
            _understood = route.Capability;
            _understoodDetail = DescribeFilter(route.Document);
            if (route.Capability == AskMeltedexCapability.FindDocument && route.Document is { } filter)
            {
                _lookup = Locator.Find(filter);
                // A single hit is opened immediately; the list still renders with the "opening"
                // heading.
                if (_lookup.IsSingle) OpenDocument(_lookup.Hits[0]);
                return;
            }
            if (route.Capability == AskMeltedexCapability.HowTo)
            {
                // Guidance uses the route's topic, not the raw question. If no guidance is found,
                // a drawable answer from the flow is shown as a figure answer.
                if (ShowGuidance(route.HowToTopic)) return;
                if (HasSomethingToSay(answer))
                {
                    _understood = AskMeltedexCapability.Report;
                    ShowAsk(answer);
                    return;
                }
                _naturalCode = "no_guide";
                return;
            }
            if (HasSomethingToSay(answer)) { ShowAsk(answer); return; }
            // Here the raw question is the guidance topic, and a hit relabels the understood strip
            // as guidance.
            if (ShowGuidance(_naturalQuestion)) { _understood = AskMeltedexCapability.HowTo; return; }
            _naturalCode = "no_guide";
        }
        finally { _naturalBusy = false; AfterAnswer(); }
    }

    // A ready reading lands the highlight on its own buttons; anything else
    // puts the caret back in the box so the next question is one keystroke away.
    private void AfterAnswer()
    {
        // Options get focus when there is something to pick: a confirmation waiting to run, a
        // clarification with choices, a card waiting for a record, more than one document hit, or
        // a stock guide asking for an item or batch. A single hit, an answer or an error sends
        // focus back to the box.
        var buttons = _ask is { Kind: "confirm" } || _ask is { Kind: "clarify", Choices.Count: > 0 }
            || _ask?.Cards?.Any(c => c.Status == AskStepStatus.NeedsChoice) == true
            || _lookup?.Hits.Count > 1 || _stockGuide?.Status is StockGuideMatchStatus.ConfirmItem or StockGuideMatchStatus.ConfirmBatch;
        if (buttons) _focusOptions = true;
        else _focusInput = true;
    }

    /// <summary>
    /// These are the kinds BuildAskAnswer can draw. Any other kind counts as no answer, and the
    /// caller falls back to guidance or to "no_guide".
    /// </summary>
    private static bool HasSomethingToSay(AskAnswer asked) =>
        asked.Kind is "answer" or "confirm" or "clarify" or "unsupported";

    // A question is a sentence or a command, never a caption - so it always
    // reads that way, whichever case the user typed it in.
    private static string Sentence(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private void ShowAsk(AskAnswer asked)
    {
        // Showing a typed answer clears the grid answer and any status code, and labels the
        // request as a figure.
        _ask = asked; _scrollToAnswer = true;
        _understood = AskMeltedexCapability.Report; _understoodDetail = null;
        _naturalCode = null; _answer = null;
        // Only a kind of "answer" replaces the carried plan and context and gets follow-ups, so a
        // clarification or confirmation keeps the earlier context for the next question.
        if (asked.Kind == "answer") { _askPrevious = asked.Interpretation.Plan; _askContext = asked.Context; }
        _followUps = asked.Kind == "answer" ? Orchestrator.FollowUps(asked, CanView, 2) : Array.Empty<string>();

        // One filter, one bill: the answer opens that bill on its own, not only
        // when they press the bill link.
        if (asked.Kind == "answer" && asked.Interpretation.Plan.Outcome == "lookup"
            && asked.Cards is [{ Rows: [var row] }]
            && row.Drills.OfType<AskDrill>().FirstOrDefault(x => x.Kind == "document") is { Document: { } kind } d
            && CanFollow(d))
            Host.Select(NavigationKeyOf(kind),
                new DocumentTarget(kind, d.Id));
    }

    // Run what was shown, exactly as it was read, without asking again.
    private async Task ConfirmAsk()
    {
        // Does nothing unless a confirmation is on screen. It reruns the original question text
        // with the stored interpretation and context.
        if (_ask is not { Kind: "confirm" } shown) return;
        await RunPlan(shown.Question, shown.Interpretation, shown.Context);
    }

    // The reading was wrong - back to the box, the question intact.
    private async Task RephraseAsk()
    {
        // The question text is left in the box. Yielding lets the render remove the answer before
        // the caret moves back.
        _ask = null; _understood = null;
        await Task.Yield();
        await JS.InvokeVoidAsync("dalrovioFocus", "askNaturalInput");
    }

    private async Task RunChoice(AskChoice choice)
    {
        // The chosen reading runs as certain, with "rules" as its source, against the original
        // question and context. The current answer is pushed first so Back returns to the choices.
        if (_ask is null) return;
        PushBack(_naturalQuestion, _ask);
        await RunPlan(_ask.Question,
            new AskInterpretation(choice.Plan, RouteConfidence.Confident, Array.Empty<string>(), null, "rules"),
            _ask.Context);
    }

    // One record away from an answer that names several of them: that one,
    // before restating the lot.
    private async Task PickRecord(string stepId, AskEntityResolution choice, AskEntityCandidate candidate)
    {
        // When AskFollowUps.Pick cannot apply the chosen record it returns null and nothing
        // changes. Otherwise the new plan and context run against the original question, after the
        // current answer is pushed for Back.
        if (_ask is null || AskFollowUps.Pick(_ask.Interpretation, _ask.Context, stepId, choice, candidate) is not { } picked) return;
        var (plan, context) = picked;
        PushBack(_naturalQuestion, _ask);
        await RunPlan(_ask.Question, plan, context);
    }

    // A column is worth a second look when pressing it takes them somewhere:
    // a record to inspect here, or a bill or challan to find.
    private bool CanFollow(AskDrill drill) =>
        drill.Kind != "document"
            ? true
            : drill.Document is { } kind && SearchService.CanOpenScreen(NavigationKeyOf(kind));

    private string DrillHint(AskDrill drill) =>
        drill.Kind == "document" ? L("AskMeltedex_OpenBill") : L("AskMeltedex_ShowCard");

    // A column is always worth a second look, and the same question asked
    // about one row is exactly what somebody means.
    private async Task FollowDrill(AskDrill drill)
    {
        // Document drills never reach the orchestrator; they open the document's screen with that
        // record as the target.
        if (drill.Kind == "document" && drill.Document is { } kind)
        {
            // A bill is not a question: there is nothing to ask about it, only
            // to open it.
            Host.Select(NavigationKeyOf(kind), new DocumentTarget(kind, drill.Id));
            return;
        }
        // The context comes from the answer on screen, or from the carried context when none is
        // shown. If AskFollowUps.Card builds no plan, the click does nothing.
        if (AskFollowUps.Card(drill, _ask?.Context ?? _askContext) is not { } next) return;
        var (plan, context) = next;
        if (_ask is not null) PushBack(_naturalQuestion, _ask);
        // The drilled label becomes the question, so the box and any later back button name the
        // record that was asked about.
        _naturalQuestion = drill.Label;
        await RunPlan(drill.Label, plan, context);
    }

    private async Task RunPlan(string question, AskInterpretation interpretation, AskContext context)
    {
        // Same busy cycle as RunNaturalAsk: render the skeleton, run the orchestrator with an
        // interpretation that is already built, show the result, then clear busy and set focus in
        // finally. It skips routing, guidance and the recent list, and keeps the back stack.
        _naturalBusy = true; StateHasChanged(); await Task.Yield();
        try
        {
            var asked = await Orchestrator.RunAsync(question, interpretation, CanView, context);
            ShowAsk(asked);
        }
        finally { _naturalBusy = false; AfterAnswer(); }
    }

    /// <summary>
    /// Fills the article, tour, screens and denial for a topic and returns whether any of them has
    /// content. Stock-guide state is cleared first so a guidance answer never carries an earlier
    /// guide.
    /// </summary>
    private bool ShowGuidance(string topic)
    {
        _articleNavigationReplaced = false; _stockGuide = null; _guidancePermissionDenied = false;
        _article = Knowledge.Find(topic)?.Article;
        _articleCanNavigate = _article?.NavKey is { } knowledgeKey && SearchService.CanOpenScreen(knowledgeKey);
        var catalog = AskMeltedexGuidanceCatalog.Match(topic);
        // Tour precedence: the article's own tour id, then the guidance catalog's tour id, then a
        // match on the topic text.
        var tour = _article?.TourId is { } aliasedTourId
            ? Tours.Resolve(aliasedTourId)
            : catalog?.Definition.TourId is { } tourId ? Tours.Resolve(tourId) : Tours.Match(topic);
        _tour = tour is not null && Session.Can(tour.ModuleKey, tour.RequiredAction) ? tour : null;
        // No screens are offered when the article is marked unsupported or names a screen the user
        // cannot open. With no article screen, a catalog match offers its one screen if the search
        // service can find it. With neither, a keyword search supplies up to four rows that have
        // no record target. An article with an openable screen offers none here, because
        // BuildArticle shows its own button.
        _howTo = _article?.Supported == false || _article?.NavKey is not null && !_articleCanNavigate
            ? []
            : _article?.NavKey is null && catalog is not null
                ? SearchService.FindScreen(catalog.Definition.NavKey) is { } screen
                    ? [screen]
                    : []
                : _article?.NavKey is null
                    ? SearchService.Search(HowToKeywords(topic)).Where(r => r.Target is null).Take(4).ToList()
                    : [];
        // Denied means the catalog named a screen that exists among all screen keys, but
        // FindScreen returned nothing for this user and no article was found.
        _guidancePermissionDenied = _article is null && catalog is not null
            && _howTo.Count == 0
            && SearchService.AllScreenKeys.Contains(catalog.Definition.NavKey);
        return _article is not null || _tour is not null || _howTo.Count > 0 || _guidancePermissionDenied;
    }

    private async Task AskThis(string question)
    {
        // Sets the box text first, so RunNaturalAsk, the recent list and the box all use the
        // chip's text.
        _naturalQuestion = question;
        await RunNaturalAsk();
    }

    private void ConfirmStockItem(int itemId)
    {
        // Plans again with the chosen item id. A denial replaces the guide with the not-permitted
        // note; otherwise the result may go on to ask for a batch.
        var result = StockWorkflow.Plan(_naturalQuestion, itemId);
        if (result.Status == StockGuideMatchStatus.PermissionDenied) { _stockGuide = null; _guidancePermissionDenied = true; return; }
        _stockGuide = result;
    }

    private void ConfirmStockBatch(string batchKey)
    {
        // A batch can be confirmed only after an item has been resolved; without one the click is
        // ignored.
        if (_stockGuide?.ResolvedItemId is not { } itemId) return;
        var result = StockWorkflow.Plan(_naturalQuestion, itemId, batchKey);
        if (result.Status == StockGuideMatchStatus.PermissionDenied) { _stockGuide = null; _guidancePermissionDenied = true; return; }
        _stockGuide = result;
    }

    private void ResetAnswer()
    {
        // Returns to a blank ask panel: every answer field, the box text, the back stack and the
        // follow-ups are cleared. The carried plan and context are left as they were.
        _answer = null; _naturalCode = null; _lookup = null; _howTo = []; _tour = null; _article = null;
        _articleCanNavigate = false; _articleNavigationReplaced = false; _guidancePermissionDenied = false; _stockGuide = null; _ask = null; _understood = null; _understoodDetail = null; _routeSource = null; _naturalQuestion = ""; _back.Clear(); _followUps = Array.Empty<string>(); _articleMore = false;
    }

    private void PushBack(string question, AskAnswer shown)
    {
        _back.Add((question, shown));
        // With five entries already stored, a sixth push drops the oldest, so Back can go at most
        // five answers deep.
        if (_back.Count > 5) _back.RemoveAt(0);
    }

    private void GoBack()
    {
        // Restores the newest stored answer and its question without running anything again. An
        // "answer" also becomes the context for the next question, and its follow-ups are computed
        // again.
        if (_back.Count == 0) return;
        var (question, shown) = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        _naturalQuestion = question; _ask = shown;
        if (shown.Kind == "answer") { _askPrevious = shown.Interpretation.Plan; _askContext = shown.Context; }
        _followUps = shown.Kind == "answer" ? Orchestrator.FollowUps(shown, CanView, 2) : Array.Empty<string>();
        _focusInput = true;
    }

    /// <summary>
    /// Any capability other than Report and FindDocument is labelled How to.
    /// </summary>
    private static string CapabilityName(AskMeltedexCapability capability) => capability switch
    {
        AskMeltedexCapability.Report => "Figures",
        AskMeltedexCapability.FindDocument => "Find a bill",
        _ => "How to",
    };

    private (string Key, string Label)? ReportFor(AskAnswer answer)
    {
        // Only a report plan with exactly one step maps to a screen. That step's dataset picks the
        // screen key, and no button is offered when the dataset has no mapping or the user cannot
        // open the screen.
        if (answer.Interpretation.Plan is not { Outcome: "report", Steps.Count: 1 } plan) return null;
        (string Key, string Label)? report = plan.Steps[0].Dataset switch
        {
            "sales" or "salesLines" or "salesReturns" => ("sales", "Sales report"),
            "purchases" or "purchaseLines" or "purchaseReturns" => ("purchases", "Purchase report"),
            "expenses" => ("expenses", "Expenses"),
            "outstanding" => ("outstanding", "Outstanding"),
            "stock" or "batches" => ("stock", "Stock report"),
            "gst" => ("gstsummary", "GST Summary"),
            "profitLoss" => ("pnl", "Profit & Loss"),
            "cashBank" => ("cashbook", "Cash Book"),
            _ => null,
        };
        return report is { } found && SearchService.CanOpenScreen(found.Key) ? found : null;
    }

    /// <summary>
    /// Fragment listing a tour's steps, numbered from one, each marked Menu or Screen by its
    /// surface. It is used on its own and inside an article, with its own range of sequence
    /// numbers.
    /// </summary>
    private RenderFragment TourSteps(CoachTour tour) => builder =>
    {
        builder.OpenElement(624, "div");
        builder.AddAttribute(625, "class", "askstepshead");
        builder.AddContent(626, L(tour.TitleKey));
        builder.AddContent(627, " · ");
        builder.AddContent(628, tour.Steps.Count);
        builder.AddContent(629, " ");
        builder.AddContent(630, L("AskMeltedex_Steps").ToLowerInvariant());
        builder.CloseElement();
        builder.OpenElement(632, "ol");
        builder.AddAttribute(633, "class", "asksteps");
        for (var i = 0; i < tour.Steps.Count; i++)
        {
            var showStep = tour.Steps[i];
            builder.OpenElement(634, "li");
            builder.OpenElement(635, "i");
            builder.AddContent(636, i + 1);
            builder.CloseElement();
            builder.OpenElement(638, "span");
            builder.AddAttribute(639, "class", "askstepwhere");
            builder.AddContent(640, showStep.Surface == CoachSurface.SidebarKey ? "Menu" : "Screen");
            builder.CloseElement();
            builder.OpenElement(642, "span");
            builder.AddAttribute(643, "class", "askstepwhat");
            builder.AddContent(644, L(showStep.InstructionKey));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private static string SourceText(RouteSource source) => source switch
    {
        RouteSource.Model => "AI",
        RouteSource.ModelDeclined => "rules (AI declined)",
        _ => "rules",
    };

    private string SourceTooltip(RouteSource source) => source switch
    {
        RouteSource.Model => L("AskMeltedex_SourceModel"),
        RouteSource.ModelDeclined => L("AskMeltedex_SourceDeclined"),
        _ => L("AskMeltedex_SourceRules"),
    };

    private void ClearRecent() => _recent.Clear();

    private void Remember(string question)
    {
        // Example: with "stock" and "sales today" stored, asking "Sales Today" removes the old
        // entry regardless of case and puts the new spelling first. Text shorter than two
        // characters after trimming is not kept, and the list is cut back to five.
        var kept = question.Trim();
        if (kept.Length < 2) return;
        _recent.RemoveAll(x => string.Equals(x, kept, StringComparison.OrdinalIgnoreCase));
        _recent.Insert(0, kept);
        if (_recent.Count > 5) _recent.RemoveRange(5, _recent.Count - 5);
    }

    /// <summary>
    /// Any capability other than Report and FindDocument gets the how-to icon.
    /// </summary>
    private static string CapabilityIcon(AskMeltedexCapability capability) => capability switch
    {
        AskMeltedexCapability.Report => "📊",
        AskMeltedexCapability.FindDocument => "🧾",
        _ => "💡",
    };

    /// <summary>
    /// The same fallback as CapabilityIcon: anything other than Report and FindDocument reads as
    /// guidance.
    /// </summary>
    private string UnderstoodText(AskMeltedexCapability capability) => capability switch
    {
        AskMeltedexCapability.Report => L("AskMeltedex_UnderstoodFigure"),
        AskMeltedexCapability.FindDocument => L("AskMeltedex_UnderstoodDocument"),
        _ => L("AskMeltedex_UnderstoodGuidance"),
    };

    // So the panel can show what it actually matched. "Show bill 1458" and
    // "show invoice 12" read the same at a glance; the filter is what differs,
    // and that difference is exactly what a wrong answer hinges on.
    private static string? DescribeFilter(DocumentFilter? filter)
    {
        // Parts are joined with " · " in a fixed order: number, challan, supplier bill, party,
        // amount with no decimals, then the period by its enum name unless it is WholeFy. A filter
        // with none of these gives null, which hides the strip.
        if (filter is null) return null;
        var parts = new List<string>();
        if (filter.DocumentNumber is not null) parts.Add(filter.DocumentNumber);
        if (filter.ChallanNumber is not null) parts.Add("challan " + filter.ChallanNumber);
        if (filter.SupplierBillNumber is not null) parts.Add("bill " + filter.SupplierBillNumber);
        if (filter.PartyText is not null) parts.Add(filter.PartyText);
        if (filter.Amount is { } amount) parts.Add($"₹{amount:N0}");
        if (filter.Period != RelativePeriod.None) parts.Add(filter.Period.ToString());
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    // Drops the ask vocabulary so the screen search gets the substance, not the
    // cue word.
    private static string HowToKeywords(string topic) => AskMeltedexRouter.TopicOf(topic);

    /// <summary>
    /// The heading is drawn only when there are hits. One hit reads as "opening" because
    /// RunNaturalAsk opens a single hit at once.
    /// </summary>
    private string DocumentHeading => _lookup is null ? ""
        : _lookup.Hits.Count != 1
            ? $"{_lookup.Hits.Count} documents match · कौन सा चाहिए?"
            : "Opening this document · यह खुल रहा है";

    private string DocumentMissText
    {
        get
        {
            // An amount given with no other clue gets its own hint, and any other rejection gets
            // the generic message. Otherwise the text echoes what was searched, such as "Nothing
            // matched number X, about ₹Y." The date range is added only when both ends are known.
            if (_lookup is null) return "";
            if (_lookup.RejectedReason == DocumentFilterRules.AmountNeedsCompany)
                return "Add who the bill belongs to, or when it was — an amount alone matches too much. · रकम के साथ नाम या तारीख़ भी बताएँ।";
            if (_lookup.RejectedReason is not null) return L("AskDalrovio_NotAvailable");
            var filter = _lookup.Understood;
            var parts = new List<string>();
            if (filter.DocumentNumber is not null) parts.Add("number " + filter.DocumentNumber);
            if (filter.ChallanNumber is not null) parts.Add("challan " + filter.ChallanNumber);
            if (filter.SupplierBillNumber is not null) parts.Add("supplier bill " + filter.SupplierBillNumber);
            if (filter.PartyText is not null) parts.Add("‘" + filter.PartyText + "’");
            if (filter.Amount is { } value) parts.Add($"about ₹{value:N0}");
            if (filter.From is not null && filter.To is not null) parts.Add($"{filter.From:dd-MM-yyyy} to {filter.To:dd-MM-yyyy}");
            return parts.Count == 0 ? "Nothing matched. · कुछ नहीं मिला।" : "Nothing matched " + string.Join(", ", parts) + ". · कुछ नहीं मिला।";
        }
    }

    /// <summary>
    /// The document kind chooses the screen, and the target carries the kind and id so the host can
    /// open that record.
    /// </summary>
    private void OpenDocument(DocumentHit hit) =>
        Host.Select(NavigationKeyOf(hit.Kind), new DocumentTarget(hit.Kind, hit.Id));

    private void OpenLookupFallback()
    {
        if (_lookup?.FallbackNavigationKey is { } key) Host.Select(key);
    }

    /// <summary>
    /// Purchases and purchase orders have their own screens; every other kind opens the sales
    /// screen.
    /// </summary>
    private static string NavigationKeyOf(DocumentKind kind) => kind switch
    {
        DocumentKind.PurchaseInvoice => "purchases",
        DocumentKind.PurchaseOrder => "purchaseorderlist",
        _ => "sales",
    };

    private async Task OnNaturalKey(KeyboardEventArgs e)
    {
        // Enter in the ask box runs the question; other keys just type. RunNaturalAsk applies its
        // own guards for busy and short text.
        if (e.Key == "Enter") await RunNaturalAsk();
    }

    private void OpenReport()
    {
        // Opens the screen named by the grid answer, if it named one.
        if (_answer?.NavigationKey is { Length: > 0 } key) Host.Select(key);
    }

    private string? PeriodText
    {
        get
        {
            // Both the start and end facts are needed; with either missing, the header shows no
            // period.
            var start = _answer?.Facts.FirstOrDefault(x => x.LabelKey == "AskDalrovio_PeriodStart")?.Date;
            var end = _answer?.Facts.FirstOrDefault(x => x.LabelKey == "AskDalrovio_PeriodEnd")?.Date;
            return start is null || end is null ? null : $"{start:dd-MM-yyyy} → {end:dd-MM-yyyy}";
        }
    }

    /// <summary>
    /// The sign goes before the symbol, with two decimals in en-IN grouping: -123456.5 gives
    /// -₹1,23,456.50.
    /// </summary>
    private static string Money(decimal value) => (value < 0 ? "-₹" : "₹") + Math.Abs(value).ToString("N2", In);

    /// <summary>
    /// Known fact keys map to shorter shared labels. Unknown keys use the fact's own text, or a
    /// generic Total when it has none.
    /// </summary>
    private string FactLabel(AskDalrovioFact fact) => fact.LabelKey switch
    {
        "AskDalrovio_BillCount" or "AskDalrovio_OpenBillCount" => L("AskDalrovio_Bills"),
        "AskDalrovio_GrossSales" => L("AskDalrovio_GrossSales"),
        "AskDalrovio_SalesReturns" => L("Nav_SalesReturn"),
        "AskDalrovio_NetSales" => L("AskDalrovio_NetSales"),
        "AskDalrovio_GrossPurchases" => L("AskDalrovio_GrossPurchases"),
        "AskDalrovio_PurchaseReturns" => L("Nav_PurchaseReturn"),
        "AskDalrovio_NetPurchases" => L("AskDalrovio_NetPurchases"),
        "AskDalrovio_ExpenseCount" => L("AskDalrovio_Entries"),
        "AskDalrovio_TotalExpenses" => L("AskDalrovio_TotalExpenses"),
        "AskDalrovio_TotalReceivable" => L("Dashboard_ToCollect"),
        "AskDalrovio_TotalPayable" => L("Dashboard_ToPay"),
        "AskDalrovio_LowStockCount" => L("Dashboard_LowStock"),
        "AskDalrovio_ExpiringBatchCount" => L("Nav_Expiry"),
        "AskDalrovio_OutwardTaxable" => L("AskDalrovio_OutwardTaxable"),
        "AskDalrovio_InwardTaxable" => L("AskDalrovio_InwardTaxable"),
        "AskDalrovio_GstPayable" => L("AskDalrovio_GstPayable"),
        "AskDalrovio_ItcCarryForward" => L("AskDalrovio_ItcCarryForward"),
        _ => fact.Text ?? L("Common_Total"),
    };

    /// <summary>
    /// Every part the fact carries is joined with " · " in the order text, count, amount, date. A
    /// count of 12 with an amount of 5000 gives "12 · ₹5,000.00", and a fact with nothing gives an
    /// empty string.
    /// </summary>
    private static string FactValue(AskDalrovioFact fact)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(fact.Text)) parts.Add(fact.Text);
        if (fact.Count is not null) parts.Add(fact.Count.Value.ToString("N0", In));
        if (fact.Amount is not null) parts.Add(Money(fact.Amount.Value));
        if (fact.Date is not null) parts.Add(fact.Date.Value.ToString("dd-MM-yyyy"));
        return string.Join(" · ", parts);
    }

    private void OnKey(KeyboardEventArgs e)
    {
        // Escape closes in both modes. In ask mode no other key is handled here, so the ask box
        // and its buttons keep their own Enter behaviour.
        if (e.Key == "Escape") { Host.Cancel(); return; }
        if (_askMode) return;
        // Arrows stop at the ends instead of wrapping: on the last row ArrowDown stays put, and on
        // the first row ArrowUp stays at 0.
        if (e.Key == "ArrowDown" && _rows.Count > 0) { _current = Math.Min(_rows.Count - 1, _current + 1); return; }
        if (e.Key == "ArrowUp" && _rows.Count > 0) { _current = Math.Max(0, _current - 1); return; }
        if (e.Key == "Enter") Choose(_current);
    }

    private static System.DateTime Min(System.DateTime a, System.DateTime b) => a <= b ? a : b;

    private static System.DateTime Max(System.DateTime a, System.DateTime b) => a >= b ? a : b;
    /// <summary>
    /// en-IN formatting for money and counts, whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// The single lookup point for every label key in this component, so changing it changes every
    /// L call above.
    /// </summary>
    private static string L(string key) => UiLocalizer.EnglishOnly(key);
}
