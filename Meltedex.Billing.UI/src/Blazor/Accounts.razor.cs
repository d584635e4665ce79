/*
 * Builds the ledgers screen as a hand-written Blazor render tree with four parts: a searchable
 * index of ledgers in groups, some of them folded, a set of money cards when no ledger is chosen,
 * the chosen ledger's statement for a period, and a drawer that creates or edits a ledger. All
 * state is held in private fields. Reload fills _snapshot and _lines from the accounts engine.
 * Select sets _selected and the period, then runs ApplyPeriod and LoadStatement, which fills _rows
 * from the report service. In the statement, the first row is the opening balance and the rest are
 * movements, and every figure is turned into the ledger's natural sign before it is shown. Session
 * permissions decide what is rendered and which handlers act, and the host bridge carries
 * navigation, document opening and exports out of the component.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Domain.Accounting;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Ledgers — the index of ledgers by group → a chosen ledger's readable page
/// (opening → rows → closing) whose entries open the document, plus the edit drawer.
/// </summary>
public class Accounts : ComponentBase
{
    /// <summary>
    /// The screen key is passed to the localizer with every text key, so each lookup stays within
    /// this screen's set of texts.
    /// </summary>
    private const string Screen = "Accounts";

    /// <summary>
    /// The host bridge is optional, and most uses go through ?. so a missing host does nothing. The
    /// entry-link handler uses Host!, which works because OpenTarget only returns a target when
    /// Host.OpenRecordsWired is true.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    /// <summary>
    /// Used for the script calls that focus elements and toggle the theme.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;
    [Inject] private ReportService Reports { get; set; } = null!;
    [Inject] private AccountsService AccountsEngine { get; set; } = null!;

    /// <summary>
    /// Captured on every render so that the first OnAfterRenderAsync can focus the root div and its
    /// onkeydown receives keystrokes.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Holds the overview figures and the account list from the last Reload that succeeded.
    /// RenderOverview reads its Overview directly.
    /// </summary>
    private AccountsSnapshot? _snapshot;
    /// <summary>
    /// The flat list that grouping, search, SelectBiggest, the footer count and every lookup by id
    /// or name work on.
    /// </summary>
    private List<AccountLine> _lines = new();
    /// <summary>
    /// When null, the main area shows the cards or the pick hint. Reload replaces it with the fresh
    /// line that has the same LedgerId, so its balance follows new entries.
    /// </summary>
    private AccountLine? _selected;

    // The index filter and which settled groups are open.
    private string _query = "";
    /// <summary>
    /// Keyboard cursor into the flattened visible rows, where -1 means no row. It is reset whenever
    /// the query changes so it cannot point past a shorter list.
    /// </summary>
    private int _cur = -1;
    /// <summary>
    /// Keys of the groups the user has expanded. They last as long as the component. Groups ignores
    /// them while searching, because a search opens every group anyway.
    /// </summary>
    private readonly HashSet<string> _open = new();

    // The statement and its period (Today / This month / This year / All / Dates…).
    private List<LedgerStatementRow> _rows = new();
    /// <summary>
    /// Always one of the keys in Periods. ApplyPeriod turns it into _from and _to, and RenderLedger
    /// uses it to choose the date controls.
    /// </summary>
    private string _period = "year";
    /// <summary>
    /// The bounds passed to the statement calls. In "dates" mode ApplyPeriod keeps an existing
    /// _from, while the other modes recompute it.
    /// </summary>
    private DateTime _from;
    private DateTime _to;
    /// <summary>
    /// Only used for party ledgers, because only PartyStatement takes this flag. Select resets it
    /// for each newly chosen ledger.
    /// </summary>
    private bool _showCancelled;

    private sealed record PeriodChoice(string Key, string Label);
    /// <summary>
    /// The array order is the button order. Each key must match a case in ApplyPeriod's switch and
    /// the "dates" and "all" checks in RenderLedger.
    /// </summary>
    private static readonly PeriodChoice[] Periods =
    {
        new("today", "Today"), new("month", "This month"), new("year", "This year"),
        new("all", "All"), new("dates", "Dates…"),
    };

    /// <summary>
    /// Message shown under the bar. Failures set it. It is cleared by a successful statement load,
    /// a successful save or closing the drawer.
    /// </summary>
    private string? _notify;

    /// <summary>The ledger drawer's working copy (null = closed).</summary>
    private EditState? _edit;
    /// <summary>
    /// One-shot flag read by OnAfterRenderAsync. Focusing the opening-balance input has to wait
    /// until the drawer has been rendered into the DOM, so the request is only flagged here.
    /// </summary>
    private bool _focusOpening;

    /// <summary>
    /// OneAccountOnly already requires the report permission to be missing. So this reduces to "has
    /// the report permission, or the host handed over an initial ledger": a user without the
    /// permission still sees that one ledger's figures.
    /// </summary>
    private bool ShowMoney => Session.Can("AccountsReports", PermissionAction.View) || OneAccountOnly;
    /// <summary>
    /// Edit and Add are separate permissions. SaveEdit checks whichever one matches the working
    /// copy's Id.
    /// </summary>
    private bool CanEdit => Session.Can("Ledgers", PermissionAction.Edit);
    private bool CanCreate => Session.Can("Ledgers", PermissionAction.Create);

    /// <summary>Opened on one ledger and may not browse: nothing to navigate to.</summary>
    private bool OneAccountOnly => Host?.InitialLedgerId != null && !Session.Can("AccountsReports", PermissionAction.View);

    /// <summary>
    /// Used to hide links, buttons and cards that lead to screens the user may not open.
    /// </summary>
    private bool CanOpen(string key) => DashboardNavigation.CanOpen(key, Session);

    /// <summary>
    /// The sequence numbers are fixed per source position so Blazor's diff can match elements
    /// between renders. Elements built inside loops reuse their numbers on each pass. The order is:
    /// bar, optional notice, body (index unless single, then the main area), and finally the
    /// drawer.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app accapp");
        // tabindex 0 makes the div focusable, so it can receive the key events that OnKey handles.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, "Ledgers ");
        // Local returns only the second-language text, or null when there is none, so the dim span
        // is added only when a translation exists.
        var title = Local("Nav_Ledgers");
        if (title != null)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "hi");
            builder.AddAttribute(11, "style", "color:var(--dim);font-weight:500;font-size:14px");
            builder.AddContent(12, title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    <span class=\"sp\"></span>");
        // Shown under the same conditions that ExportExcel checks, so the button and Ctrl+E agree.
        if (_selected != null && ShowMoney)
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "id", "accExcel");
            builder.AddAttribute(16, "class", "tb");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
            builder.AddMarkupContent(18, "<kbd>Ctrl+E</kbd> Excel");
            builder.CloseElement();
        }
        // In the single-ledger view there is no index to add a ledger to, so the button is hidden
        // even when the user has Add permission.
        if (CanCreate && !OneAccountOnly)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "id", "accNew");
            builder.AddAttribute(21, "class", "tb accnew");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAccount));
            builder.AddMarkupContent(23, "＋ New ledger");
            builder.CloseElement();
        }
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "tbtn");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(27, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "notify");
            builder.AddContent(30, _notify);
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        // The "single" class lets the style give the main area the full width when the index is
        // left out.
        builder.AddAttribute(32, "class", "accbody " + (OneAccountOnly ? "single" : ""));
        if (!OneAccountOnly) RenderIndex(builder);
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "accmain");
        // With nothing chosen, users who may see figures get the money cards. Everyone else gets a
        // hint to pick or create a ledger.
        if (_selected == null)
        {
            if (!ShowMoney) RenderPickHint(builder);
            else RenderOverview(builder);
        }
        else
        {
            RenderLedger(builder, _selected);
        }
        builder.CloseElement();
        builder.CloseElement();

        // Rendered last so the scrim and drawer sit over the body.
        if (_edit != null) RenderDrawer(builder, _edit);
        builder.CloseElement();
    }

    /// <summary>The find box and the grouped list of ledgers.</summary>
    private void RenderIndex(RenderTreeBuilder builder)
    {
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "acclist");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "accfind");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "id", "accFind");
        builder.AddAttribute(39, "autocomplete", "off");
        builder.AddAttribute(40, "placeholder", "Find a ledger (Ctrl+F)");
        builder.AddAttribute(41, "value", _query);
        // Each keystroke replaces the query and resets the cursor. The callback rerenders the
        // component, which regroups and refilters through Groups.
        builder.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _query = e.Value?.ToString() ?? string.Empty;
            _cur = -1;
        }));
        builder.AddAttribute(43, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnFindKey));
        // Stops key events in the find box from reaching the root OnKey. Without this, Escape
        // would both clear the search and leave the screen, and Ctrl+N or Ctrl+E would also fire
        // while typing.
        builder.AddEventStopPropagationAttribute(44, "onkeydown", true);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n        ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "accscroll");
        // Groups is recomputed on every call. This count is only used to decide whether to show
        // the no-match message after the loop.
        var visible = VisibleRows();
        // Counts rows across all groups in display order, which is the same order FlatVisible
        // gives. So i == _cur highlights exactly the row that Enter would pick.
        var index = 0;
        foreach (var group in Groups())
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "accgrp");
            builder.OpenElement(50, "span");
            builder.AddContent(51, Two(group.TitleKey));
            builder.CloseElement();
            // The group total appears only when figures may be shown and the group's total
            // function returned a value, which it does not for a zero sum.
            if (ShowMoney && group.Total is { } total)
            {
                builder.OpenElement(52, "b");
                builder.AddAttribute(53, "class", total.Css);
                builder.AddContent(54, total.Text);
                builder.CloseElement();
            }
            builder.CloseElement();

            foreach (var line in group.Rows)
            {
                var i = index++;
                // Words phrases the balance in the ledger's own terms. It also reports warn, which
                // adds a ⚠ and the "bad" class, and unusual, which flips the collect and pay
                // colours in AmountCss.
                var words = AccountsService.Words(line.Kind, line.Balance, out var warn, out var unusual);
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "id", "acc-" + line.LedgerId.ToString());
                // "on" marks the chosen ledger and "cur" marks the keyboard cursor. Both can apply
                // to the same row.
                builder.AddAttribute(58, "class", "accrow " + (_selected?.LedgerId == line.LedgerId ? "on" : "") + " " + (i == _cur ? "cur" : ""));
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(line)));
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "n");
                builder.AddContent(62, line.Name);
                builder.CloseElement();
                if (ShowMoney)
                {
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "amt " + AmountCss(line.Kind, warn, unusual));
                    builder.AddContent(65, words);
                    builder.AddContent(66, warn ? " ⚠" : "");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Folded counts the rows Groups held back. Clicking adds the group key to _open, and
            // the next render lists every row in that group.
            if (group.Folded > 0)
            {
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "type", "button");
                builder.AddAttribute(69, "class", "accmore");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open.Add(group.Key)));
                builder.AddContent(71, group.FoldedText);
                builder.AddMarkupContent(72, " ▸");
                builder.CloseElement();
            }
        }
        // Reached both when a search matches nothing and when there are no ledgers at all.
        if (visible == 0)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "accnone");
            builder.AddContent(75, Two("Accounts_NoMatch"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n        ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "accfoot");
        // Counts every loaded ledger, not just the visible ones, so the footer does not change
        // while filtering.
        builder.AddContent(79, _lines.Count);
        builder.AddContent(80, " ledgers");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Nothing chosen and no figures to show: a hint to pick one or make one.</summary>
    private void RenderPickHint(RenderTreeBuilder builder)
    {
        // Only reached when no ledger is chosen and the user may not see figures, so the page
        // gives no amounts at all.
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "empty");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "big");
        builder.AddContent(87, Two("Accounts_PickToEdit"));
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n            ");
        builder.OpenElement(89, "div");
        builder.AddContent(90, "Or press ");
        builder.AddMarkupContent(91, "<kbd>Ctrl+N</kbd> for a new one.");
        var hint = Local("Accounts_NewHint");
        if (hint != null)
        {
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "acclocal");
            builder.AddAttribute(94, "data-i18n-business-data");
            builder.AddContent(95, hint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The cards: to collect, to pay, cash, bank, expenses and GST.</summary>
    private void RenderOverview(RenderTreeBuilder builder)
    {
        // When Reload could not fill _snapshot, only the notice is shown.
        if (_snapshot is null) return;
        var s = _snapshot.Overview;
        // Words is called here only for its warn flag, which decides whether the cash card shows
        // the below-zero layout. Its text is not used.
        AccountsService.Words(AccountKind.Cash, s.Cash, out var cashWarn, out _);
        // The bank text is kept because it is shown in place of the plain amount when the bank is
        // in warning.
        var bankWords = AccountsService.Words(AccountKind.Bank, s.Bank, out var bankWarn, out _);

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "accover");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "acchead2");
        builder.AddAttribute(100, "data-i18n-business-data");
        builder.AddContent(101, "Your money today ");
        builder.AddMarkupContent(102, "<span>· pick a card or a ledger</span>");
        var today = Local("Accounts_MoneyToday");
        if (today != null)
        {
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "acclocal");
            builder.AddAttribute(105, "data-i18n-business-data");
            builder.AddContent(106, today);
            builder.AddMarkupContent(107, " · ");
            builder.AddContent(108, Local("Accounts_PickCard"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "acccards");

        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "id", "accCardCollect");
        builder.AddAttribute(115, "class", "acccard");
        // Each card opens the ledger of its kind with the largest balance, through SelectBiggest.
        // It does nothing when no ledger of that kind exists.
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBiggest(AccountKind.Customer)));
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "lbl");
        // The singular key is used only when the count is exactly one. The count is passed as the
        // format argument either way.
        builder.AddContent(119, Two(s.CustomersOwing == 1 ? "Accounts_CardCollectOne" : "Accounts_CardCollect", s.CustomersOwing));
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n                ");
        builder.OpenElement(121, "span");
        builder.AddAttribute(122, "class", "fig collect");
        builder.AddContent(123, AccountsService.Rupees(s.ToCollect));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n              ");

        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "id", "accCardPay");
        builder.AddAttribute(128, "class", "acccard");
        builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBiggest(AccountKind.Supplier)));
        builder.OpenElement(130, "span");
        builder.AddAttribute(131, "class", "lbl");
        builder.AddContent(132, Two(s.SuppliersOwed == 1 ? "Accounts_CardPayOne" : "Accounts_CardPay", s.SuppliersOwed));
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                ");
        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "fig pay");
        builder.AddContent(136, AccountsService.Rupees(s.ToPay));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n              ");

        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "type", "button");
        builder.AddAttribute(140, "id", "accCardCash");
        builder.AddAttribute(141, "class", "acccard " + (cashWarn ? "warn" : ""));
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBiggest(AccountKind.Cash)));
        builder.OpenElement(143, "span");
        builder.AddAttribute(144, "class", "lbl");
        builder.AddContent(145, Two("Accounts_CardCash"));
        builder.CloseElement();
        // In warning, the cash figure is negated so it reads as a positive amount next to "below
        // zero". For example, cash of -500 shows Rupees(500) followed by "below zero".
        if (cashWarn)
        {
            builder.OpenElement(146, "span");
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "fig bad");
            builder.AddContent(149, AccountsService.Rupees(-s.Cash));
            builder.CloseElement();
            builder.AddContent(150, " ");
            builder.AddMarkupContent(151, "<b class=\"bad\">below zero</b>");
            builder.CloseElement();
            builder.AddMarkupContent(152, "\n                  ");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "lbl bad");
            builder.AddMarkupContent(155, "More paid out than recorded in - check today's entries ▸");
            var below = Local("Accounts_CashBelowZero");
            if (below != null)
            {
                builder.OpenElement(156, "span");
                builder.AddAttribute(157, "class", "acclocal");
                builder.AddAttribute(158, "data-i18n-business-data");
                builder.AddContent(159, below);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "fig");
            builder.AddContent(162, AccountsService.Rupees(s.Cash));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n              ");

        builder.OpenElement(164, "button");
        builder.AddAttribute(165, "type", "button");
        builder.AddAttribute(166, "id", "accCardBank");
        builder.AddAttribute(167, "class", "acccard " + (bankWarn ? "warn" : ""));
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBiggest(AccountKind.Bank)));
        builder.OpenElement(169, "span");
        builder.AddAttribute(170, "class", "lbl");
        builder.AddContent(171, Two("Accounts_CardBank"));
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n                ");
        builder.OpenElement(173, "span");
        builder.AddAttribute(174, "class", "fig " + (bankWarn ? "bad" : ""));
        // A bank in warning is shown in Words' phrasing for that state. Otherwise the plain amount
        // is shown.
        builder.AddContent(175, bankWarn ? bankWords : AccountsService.Rupees(s.Bank));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(176, "\n              ");

        builder.OpenElement(177, "button");
        builder.AddAttribute(178, "type", "button");
        builder.AddAttribute(179, "id", "accCardExpenses");
        builder.AddAttribute(180, "class", "acccard");
        builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBiggest(AccountKind.Expense)));
        builder.OpenElement(182, "span");
        builder.AddAttribute(183, "class", "lbl");
        builder.AddContent(184, Two("Accounts_CardExpenses"));
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n                ");
        builder.OpenElement(186, "span");
        builder.AddAttribute(187, "class", "fig");
        builder.AddContent(188, AccountsService.Rupees(s.ExpensesThisYear));
        builder.CloseElement();
        builder.CloseElement();

        // The GST card needs both permission to open the filing screen and a host that can open
        // records. Otherwise it is left out entirely.
        if (CanOpen("filegst") && Host?.OpenRecordsWired == true)
        {
            builder.OpenElement(189, "button");
            builder.AddAttribute(190, "type", "button");
            builder.AddAttribute(191, "id", "accCardGst");
            builder.AddAttribute(192, "class", "acccard");
            builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host?.RequestOpenRecord("filegst", null)));
            builder.AddMarkupContent(194, "<span class=\"lbl\">GST</span>");
            builder.OpenElement(195, "span");
            builder.AddAttribute(196, "class", "lnk");
            builder.AddMarkupContent(197, "See what you owe in File GST ▸");
            var gst = Local("Accounts_SeeGst");
            if (gst != null)
            {
                builder.OpenElement(198, "span");
                builder.AddAttribute(199, "class", "acclocal");
                builder.AddAttribute(200, "data-i18n-business-data");
                builder.AddContent(201, gst);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The chosen ledger's page: its head, period, summary and statement table.</summary>
    private void RenderLedger(RenderTreeBuilder builder, AccountLine selected)
    {
        var kind = selected.Kind;
        // Column headings depend on the kind, so the increase and decrease columns read in the
        // ledger's own terms rather than as debit and credit.
        var (growsHead, shrinksHead, runningHead) = AccountsService.Columns(kind);
        // Closing is already in natural sign. The same text and flags are used in the header and
        // in the summary's "Now" figure.
        var closingWords = AccountsService.Words(kind, Closing, out var warn, out var unusual);

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "acctop");
        builder.OpenElement(204, "span");
        builder.AddAttribute(205, "class", "accname");
        builder.AddContent(206, selected.Name);
        builder.CloseElement();
        builder.AddMarkupContent(207, "\n          ");
        builder.OpenElement(208, "span");
        builder.AddAttribute(209, "class", "acckind");
        // The tooltip shows the accounting group behind the friendly kind label.
        builder.AddAttribute(210, "title", "Accountant's group: " + selected.GroupName);
        builder.AddContent(211, KindLabel(kind));
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n          <span class=\"sp\"></span>");
        if (ShowMoney)
        {
            builder.OpenElement(213, "span");
            builder.AddAttribute(214, "class", "accbig " + AmountCss(kind, warn, unusual));
            builder.AddContent(215, closingWords);
            builder.CloseElement();
        }
        // Party ledgers are edited on the party screen, and only when that screen may be opened
        // and the host can open records. Other ledgers use the drawer when CanEdit is true, so a
        // party ledger never gets the drawer button.
        if (selected.IsParty)
        {
            if (CanOpen("parties") && Host?.OpenRecordsWired == true)
            {
                builder.OpenElement(216, "button");
                builder.AddAttribute(217, "id", "accEditParty");
                builder.AddAttribute(218, "class", "tb");
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditParty));
                builder.AddMarkupContent(220, "✎ Edit ");
                builder.AddContent(221, kind == AccountKind.Supplier ? "supplier" : "customer");
                builder.CloseElement();
            }
        }
        else if (CanEdit)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "id", "accEdit");
            builder.AddAttribute(224, "class", "tb");
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAccount(selected.LedgerId)));
            builder.AddMarkupContent(226, "✎ Edit");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Without figures, only the head and a permission message are shown, and the method
        // returns before the period, summary and table. The sequence numbers here sit outside the
        // rest of the method's range, but they are still constant per position.
        if (!ShowMoney)
        {
            builder.OpenElement(369, "div");
            builder.AddAttribute(370, "class", "empty");
            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "big");
            builder.AddContent(373, Two("Accounts_NeedPermission"));
            builder.CloseElement();
            builder.OpenElement(374, "div");
            builder.AddContent(375, Two("Accounts_AskOwner"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "accperiod");
        builder.OpenElement(229, "span");
        builder.AddAttribute(230, "class", "seg");
        builder.AddAttribute(231, "role", "group");
        builder.AddAttribute(232, "aria-label", "Period");
        // Each iteration's foreach variable is a fresh capture, so each button's lambda sets its
        // own period key.
        foreach (var p in Periods)
        {
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "type", "button");
            builder.AddAttribute(235, "class", _period == p.Key ? "on" : "");
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(p.Key)));
            builder.AddContent(237, p.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        // In "dates" mode there are two date boxes filled in ISO form. A change reloads only when
        // TryDate succeeds, so a value that cannot be parsed leaves the previous date and
        // statement in place.
        if (_period == "dates")
        {
            builder.OpenComponent<DateBox>(238);
            builder.AddComponentParameter(239, "id", "accFrom");
            builder.AddComponentParameter(240, "Value", _from.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(241, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                if (TryDate(e, out var d)) { _from = d; LoadStatement(); }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(242, "\n              ");
            builder.AddMarkupContent(243, "<span class=\"dim\">to</span>\n              ");
            builder.OpenComponent<DateBox>(244);
            builder.AddComponentParameter(245, "id", "accTo");
            builder.AddComponentParameter(246, "Value", _to.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(247, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                if (TryDate(e, out var d)) { _to = d; LoadStatement(); }
            }));
            builder.CloseComponent();
        }
        else if (_period == "all")
        {
            builder.AddMarkupContent(248, "<span class=\"dim\">All dates</span>");
        }
        else
        {
            builder.OpenElement(249, "span");
            builder.AddAttribute(250, "class", "dim");
            builder.AddContent(251, _from.ToString("dd-MM-yyyy"));
            builder.AddContent(252, " to ");
            builder.AddContent(253, _to.ToString("dd-MM-yyyy"));
            builder.CloseElement();
        }
        builder.AddMarkupContent(254, "<span class=\"sp\"></span>");
        // The cancelled toggle is offered only for party ledgers, because only the party statement
        // call takes the flag.
        if (selected.IsParty)
        {
            builder.OpenElement(255, "label");
            builder.AddAttribute(256, "class", "acccx");
            builder.OpenElement(257, "input");
            builder.AddAttribute(258, "id", "accShowCancelled");
            builder.AddAttribute(259, "type", "checkbox");
            builder.AddAttribute(260, "checked", _showCancelled);
            builder.AddAttribute(261, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A checkbox change event carries a boolean value, so the cast reads the new
                // checked state before reloading.
                _showCancelled = (bool)e.Value!;
                LoadStatement();
            }));
            builder.CloseElement();
            builder.AddContent(262, " Show cancelled");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(263, "\n          ");

        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "summary accsum");
        builder.OpenElement(266, "span");
        builder.AddContent(267, "Opening ");
        builder.OpenElement(268, "b");
        // The opening figure is never marked as a warning. It takes the unusual colour only when
        // it is negative in natural sign.
        builder.AddAttribute(269, "class", AmountCss(kind, false, Opening < 0m));
        builder.AddContent(270, OpeningWords);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(271, "\n            ");
        builder.OpenElement(272, "span");
        builder.AddContent(273, growsHead);
        builder.AddContent(274, " ");
        builder.OpenElement(275, "b");
        // Grows and Shrinks pick debit or credit by kind. For a kind that grows on debit, a row
        // with debit 100 and credit 0 adds 100 here and 0 to the next sum.
        builder.AddContent(276, AccountsService.Rupees(Movements.Sum(r => Grows(r))));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(277, "\n            ");
        builder.OpenElement(278, "span");
        builder.AddContent(279, shrinksHead);
        builder.AddContent(280, " ");
        builder.OpenElement(281, "b");
        builder.AddContent(282, AccountsService.Rupees(Movements.Sum(r => Shrinks(r))));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(283, "\n            ");
        builder.OpenElement(284, "span");
        builder.AddContent(285, "Now ");
        builder.OpenElement(286, "b");
        builder.AddAttribute(287, "class", AmountCss(kind, warn, unusual));
        builder.AddContent(288, closingWords);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(289, "\n            ");
        builder.OpenElement(290, "span");
        builder.AddAttribute(291, "class", "dim");
        // The count leaves out the opening row, so a statement of 5 rows reports "4 entries".
        builder.AddContent(292, EntryCount);
        builder.AddContent(293, " ");
        builder.AddContent(294, EntryCount == 1 ? "entry" : "entries");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n          ");

        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "wrap accwrap");
        builder.OpenElement(298, "table");
        builder.AddAttribute(299, "class", "acctbl");
        builder.OpenElement(300, "thead");
        builder.OpenElement(301, "tr");
        builder.AddMarkupContent(302, "<th class=\"l\">Date</th>");
        builder.AddMarkupContent(303, "<th class=\"l\">Entry</th>\n                ");
        builder.OpenElement(304, "th");
        builder.AddContent(305, growsHead);
        builder.CloseElement();
        builder.OpenElement(306, "th");
        builder.AddContent(307, shrinksHead);
        builder.CloseElement();
        builder.OpenElement(308, "th");
        builder.AddContent(309, runningHead);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(310, "\n              ");

        builder.OpenElement(311, "tbody");
        // An opening row is shown only when the opening is nonzero. It is dated at the period
        // start.
        if (Opening != 0m)
        {
            builder.OpenElement(312, "tr");
            builder.AddAttribute(313, "class", "openrow");
            builder.OpenElement(314, "td");
            builder.AddAttribute(315, "class", "l num");
            builder.AddContent(316, _from.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(317, "\n                    ");
            builder.OpenElement(318, "td");
            builder.AddAttribute(319, "class", "l");
            builder.AddMarkupContent(320, "<b>Opening balance</b>");
            builder.OpenElement(321, "span");
            builder.AddAttribute(322, "class", "accnote");
            builder.AddContent(323, OpeningNote);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(324, "<td></td><td></td>\n                    ");
            builder.OpenElement(325, "td");
            builder.AddAttribute(326, "class", "num");
            builder.AddContent(327, RunningText(Opening));
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var row in Movements)
        {
            // A row whose document cannot be opened gets a plain label instead of a button.
            var open = OpenTarget(row);
            builder.OpenElement(328, "tr");
            // Superseded rows are styled apart. Their link text also loses the "live" class below.
            builder.AddAttribute(329, "class", row.Superseded ? "superseded" : "");
            builder.OpenElement(330, "td");
            builder.AddAttribute(331, "class", "l num dim");
            builder.AddContent(332, row.Date.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(333, "\n                    ");
            builder.OpenElement(334, "td");
            builder.AddAttribute(335, "class", "l");
            if (open is { } go)
            {
                builder.OpenElement(336, "button");
                builder.AddAttribute(337, "type", "button");
                builder.AddAttribute(338, "class", "idlink");
                builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host!.RequestOpenRecord(go.screen, go.target)));
                builder.AddContent(340, EntryLabel(row));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(341, "span");
                builder.AddContent(342, EntryLabel(row));
                builder.CloseElement();
            }
            if (row.Link != null)
            {
                builder.OpenElement(343, "span");
                builder.AddAttribute(344, "class", "stlink " + (row.Superseded ? "" : "live"));
                builder.AddContent(345, row.Link);
                builder.CloseElement();
            }
            // Note turns known narrations into short phrases. An empty result adds no note.
            var note = Note(row);
            if (!string.IsNullOrEmpty(note))
            {
                builder.OpenElement(346, "span");
                builder.AddAttribute(347, "class", "accnote");
                builder.AddContent(348, note);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n                    ");
            builder.OpenElement(350, "td");
            builder.AddAttribute(351, "class", "num");
            // A zero amount leaves the cell blank instead of showing a zero figure.
            builder.AddContent(352, Grows(row) != 0m ? AccountsService.Rupees(Grows(row)) : "");
            builder.CloseElement();
            builder.AddMarkupContent(353, "\n                    ");
            builder.OpenElement(354, "td");
            builder.AddAttribute(355, "class", "num");
            builder.AddContent(356, Shrinks(row) != 0m ? AccountsService.Rupees(Shrinks(row)) : "");
            builder.CloseElement();
            builder.AddMarkupContent(357, "\n                    ");
            builder.OpenElement(358, "td");
            builder.AddAttribute(359, "class", "num");
            builder.OpenElement(360, "b");
            // Each row's Balance is the running balance after that row. It is turned into natural
            // sign so the running column reads the same way as the opening and closing figures.
            builder.AddContent(361, RunningText(AccountsService.Natural(kind, row.Balance)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The table head is still shown above this message when the period has no entries.
        if (EntryCount == 0)
        {
            builder.OpenElement(362, "div");
            builder.AddAttribute(363, "class", "empty");
            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "big");
            builder.AddContent(366, Two("Accounts_NoEntries"));
            builder.CloseElement();
            builder.OpenElement(367, "div");
            builder.AddContent(368, Two("Accounts_PickLonger"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The new/edit ledger drawer over its scrim.</summary>
    private void RenderDrawer(RenderTreeBuilder builder, EditState edit)
    {
        // Clicking the scrim closes the drawer and drops the working copy without saving.
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "accscrim");
        builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEdit));
        builder.CloseElement();
        builder.AddMarkupContent(379, "\n    ");

        builder.OpenElement(380, "div");
        builder.AddAttribute(381, "class", "accdrawer");
        builder.AddAttribute(382, "role", "dialog");
        // An Id of 0 marks a new ledger and decides both the title and which permission SaveEdit
        // requires.
        builder.AddAttribute(383, "aria-label", edit.Id == 0 ? "New ledger" : "Edit ledger");
        builder.OpenElement(384, "div");
        builder.AddAttribute(385, "class", "dh");
        builder.AddContent(386, edit.Id == 0 ? "New ledger" : "Edit ledger");
        builder.CloseElement();
        builder.AddMarkupContent(387, "\n      ");

        builder.OpenElement(388, "div");
        builder.AddAttribute(389, "class", "db");
        builder.OpenElement(390, "div");
        builder.AddAttribute(391, "class", "fld");
        builder.AddMarkupContent(392, "<label>What is it?</label>\n          ");
        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "class", "chips");
        // One chip per creatable kind. They are disabled when the group is fixed, and PickKind
        // checks the same flag, so the kind cannot change from either side.
        foreach (var k in AccountsService.NewKinds)
        {
            builder.OpenElement(395, "button");
            builder.AddAttribute(396, "type", "button");
            builder.AddAttribute(397, "id", "accKind-" + k.Key);
            builder.AddAttribute(398, "class", "chipb " + (edit.KindKey == k.Key ? "on" : ""));
            builder.AddAttribute(399, "disabled", edit.GroupFixed);
            builder.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickKind(k)));
            builder.AddContent(401, k.Label);
            builder.CloseElement();
        }
        // KindKey is empty when the ledger's group matches no creatable kind. A static chip then
        // shows the kind the ledger actually has.
        if (edit.KindKey.Length == 0)
        {
            builder.OpenElement(402, "span");
            builder.AddAttribute(403, "class", "chipb on");
            builder.AddAttribute(404, "style", "cursor:default");
            builder.AddContent(405, KindLabel(edit.Kind));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(406, "\n          ");
        builder.OpenElement(407, "span");
        builder.AddAttribute(408, "class", "hint");
        builder.AddContent(409, "Accountant's group: ");
        builder.AddContent(410, edit.GroupName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(411, "\n        ");

        builder.OpenElement(412, "div");
        builder.AddAttribute(413, "class", "fld");
        builder.AddMarkupContent(414, "<label for=\"accName\">Name</label>\n          ");
        builder.OpenElement(415, "input");
        builder.AddAttribute(416, "id", "accName");
        builder.AddAttribute(417, "value", edit.Name);
        // System ledgers cannot be renamed here. SaveEdit still sends _edit.Name, which keeps the
        // loaded name because the input cannot change it.
        builder.AddAttribute(418, "disabled", edit.IsSystem);
        // Typing writes straight into the working copy. Nothing is stored until SaveEdit runs.
        builder.AddAttribute(419, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _edit!.Name = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        if (edit.IsSystem)
        {
            builder.OpenElement(420, "span");
            builder.AddAttribute(421, "class", "hint");
            builder.AddContent(422, Two("Accounts_SystemName"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The opening field is shown when the kind's balance carries across years, or when there
        // is already a nonzero opening, so an existing opening can always be seen and cleared.
        if (!AccountsService.IsForThisYear(edit.Kind) || edit.Opening != 0m)
        {
            var (natural, verso) = OpeningSides(edit.Kind);
            builder.OpenElement(423, "div");
            builder.AddAttribute(424, "class", "fld");
            builder.OpenElement(425, "label");
            builder.AddAttribute(426, "for", "accOpening");
            builder.AddContent(427, Two("Accounts_OpeningLabel"));
            builder.CloseElement();
            builder.AddMarkupContent(428, "\n            ");
            builder.OpenElement(429, "input");
            builder.AddAttribute(430, "id", "accOpening");
            builder.AddAttribute(431, "class", "num");
            builder.AddAttribute(432, "inputmode", "decimal");
            builder.AddAttribute(433, "data-min", "0");
            builder.AddAttribute(434, "data-decimals", "2");
            // Formatted with the invariant culture and at most two decimals: 1500.5 shows as
            // "1500.5" and 0 shows as "0".
            builder.AddAttribute(435, "value", edit.Opening.ToString("0.##", CultureInfo.InvariantCulture));
            builder.AddAttribute(436, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Text that cannot be parsed becomes 0. The side chips, not the sign of the
                // number, decide which way the balance lies.
                _edit!.Opening = decimal.TryParse(e.Value?.ToString(), out var v) ? v : 0m;
            }));
            builder.CloseElement();
            builder.AddMarkupContent(437, "\n            ");
            builder.OpenElement(438, "div");
            builder.AddAttribute(439, "class", "chips");
            builder.OpenElement(440, "button");
            builder.AddAttribute(441, "type", "button");
            // A true value means the balance is on the side the ledger naturally holds. SaveEdit
            // maps this to Debit or Credit through GrowsOnDebit.
            builder.AddAttribute(442, "class", "chipb " + (edit.NaturalSide ? "on" : ""));
            builder.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit!.NaturalSide = true));
            builder.AddContent(444, natural);
            builder.CloseElement();
            builder.AddMarkupContent(445, "\n              ");
            builder.OpenElement(446, "button");
            builder.AddAttribute(447, "type", "button");
            builder.AddAttribute(448, "class", "chipb " + (!edit.NaturalSide ? "on" : ""));
            builder.AddAttribute(449, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit!.NaturalSide = false));
            builder.AddContent(450, verso);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Hiding is offered only for existing ledgers. It is disabled when the group is fixed, so
        // system ledgers and linked payment accounts stay active.
        if (edit.Id != 0)
        {
            builder.OpenElement(451, "label");
            builder.AddAttribute(452, "class", "acccx");
            builder.OpenElement(453, "input");
            builder.AddAttribute(454, "type", "checkbox");
            builder.AddAttribute(455, "checked", edit.Hidden);
            builder.AddAttribute(456, "disabled", edit.GroupFixed);
            builder.AddAttribute(457, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _edit!.Hidden = (bool)e.Value!));
            builder.CloseElement();
            builder.AddContent(458, " Hide this ledger");
            builder.CloseElement();
        }
        builder.OpenElement(459, "span");
        builder.AddAttribute(460, "class", "hint");
        builder.AddContent(461, Two("Accounts_PartiesHint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(462, "\n      ");

        builder.OpenElement(463, "div");
        builder.AddAttribute(464, "class", "da");
        builder.OpenElement(465, "button");
        builder.AddAttribute(466, "id", "accSave");
        builder.AddAttribute(467, "class", "abtn primary");
        builder.AddAttribute(468, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEdit));
        builder.AddMarkupContent(469, "<kbd>Ctrl+S</kbd> Save");
        builder.CloseElement();
        builder.AddMarkupContent(470, "\n        ");
        builder.OpenElement(471, "button");
        builder.AddAttribute(472, "class", "abtn");
        builder.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEdit));
        builder.AddMarkupContent(474, "<kbd>Esc</kbd> Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reload runs first because every entry path below looks up _lines. The entry modes are tried
    /// in order: finishing a ledger by sync id, opening a given ledger id, or arriving from the
    /// cash book.
    /// </summary>
    protected override void OnInitialized()
    {
        Reload();
        // The sync-id path takes priority and skips the others. It applies only when that ledger
        // is in the loaded list.
        if (Host?.InitialLedgerSyncId is { } sync && _lines.FirstOrDefault(l => l.SyncId == sync) is { } found)
        {
            // Opened to finish one ledger: straight into its drawer.
            EditAccount(found.LedgerId);
            // The drawer does not exist yet, so focusing its opening input is left to
            // OnAfterRenderAsync.
            _focusOpening = _edit != null && (!AccountsService.IsForThisYear(_edit.Kind) || _edit.Opening != 0m); // After the first paint.
            return;
        }
        if (Host?.InitialLedgerId is { } ledgerId)
        {
            // A system ledger (Cash, Bank A/C) is in no group, so the grouping never
            // lists it — look it up on its own.
            var pick = _lines.FirstOrDefault(l => l.LedgerId == ledgerId) ?? OneLedger(ledgerId);
            // When the id matches nothing in the list or in the data, the screen stays on its
            // overview.
            if (pick != null) Select(pick);
        }
        else if (Host?.CashBookMode == true && _lines.FirstOrDefault(l => l.Kind == AccountKind.Cash) is { } cash)
        {
            // Opened from the cash book, which hands over its context:
            //   • "newbank"    = putting a bank a/c in - open a new ledger;
            //   • "ledger:<N>" = the bank they were reading;
            //   • from/to      = the dates they were reading that book over.
            var opts = ReportPeriodHandoff.TakeRequest("cashbook");
            // "newbank" selects cash and then opens the new-ledger drawer. NewAccount returns
            // early without Add permission, so such a user only sees the cash ledger.
            if (opts?.Item3 == "newbank") { Select(cash); NewAccount(); return; }
            // For "ledger:12" the text after the prefix parses to 12, which is looked up in _lines
            // and then through OneLedger. A missing or non-numeric suffix yields null and falls
            // back to cash.
            var which = opts?.Item3 is string n && n.StartsWith("ledger:", StringComparison.Ordinal)
                        && int.TryParse(n["ledger:".Length..], out var bankId) ? _lines.FirstOrDefault(l => l.LedgerId == bankId)
                                                                                    // A system bank a/c is in no group: find it on its own.
                                                                                 ?? OneLedger(bankId) : null;
            Select(which ?? cash);
            // Select has already loaded the default period, so the cash book's dates replace it in
            // "dates" mode and the statement is loaded again for that range.
            if (opts != null) { _period = "dates"; _from = opts.Value.Item1; _to = opts.Value.Item2; LoadStatement(); }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The one-shot opening focus takes priority over focusing the root. The flag is cleared
        // before the await so the request is never repeated.
        if (_focusOpening)
        {
            _focusOpening = false;
            await JS.InvokeVoidAsync("dalrovioFocus", "accOpening");
            return;
        }

        // Only the first render focuses the root, so later renders do not pull focus away from the
        // find box or the drawer.
        if (firstRender)
            await _root.FocusAsync();
    }

    private void Reload()
    {
        try
        {
            // Balances run from the year start to Until, so a screen viewing a finished year does
            // not count entries after its end.
            _snapshot = AccountsEngine.Snapshot(Until, YearStart);
            // Re-read the selected one so its figures track later entries.
            _lines = _snapshot.Accounts.ToList();
            // The selection is matched by id against the fresh list. If the ledger is gone, the
            // old object is kept so the page does not drop the user's place.
            if (_selected != null)
                _selected = _lines.FirstOrDefault(l => l.LedgerId == _selected.LedgerId) ?? _selected;
        }
        catch (Exception ex)
        {
            // On failure the previous snapshot and list stay, and only the message changes.
            _notify = UiErrorReporter.Report(ex, "Could not load accounts");
        }
    }

    private DateTime Today => DateTime.Today;
    private DateTime YearStart
    {
        // With no financial year in the session, the year starts on day 1 of month 4. If today is
        // in month 2 of year Y, the start falls in year Y-1; from month 4 onward it falls in year
        // Y.
        get { var fy = Session.CurrentFinancialYear; return fy is not null ? fy.StartDate.Date : new DateTime(Today.Month >= 4 ? Today.Year : Today.Year - 1, 4, 1); }
    }
    private DateTime YearEnd
    {
        // The fallback end is one day before the next start, so the year covers twelve months
        // inclusive.
        get { var fy = Session.CurrentFinancialYear; return fy is not null ? fy.EndDate.Date : YearStart.AddYears(1).AddDays(-1); }
    }

    /// <summary>Balances are computed up to NOW — and never past the financial year's end.</summary>
    private DateTime Until => Today >= YearStart && Today <= YearEnd ? Today : YearEnd;

    /// <summary>The side-by-side bilingual text.</summary>
    private static string Pair(string key, params object[] args)
        => UiLocalizer.BilingualFormat(key, Screen, args);

    /// <summary>The second-language part of the text alone.</summary>
    private static string Local(string key, params object[] args)
        => UiLocalizer.BilingualParts(key, Screen, args).Item2;

    /// <summary>One key rendered bilingually — the plain text first, the second language after it.</summary>
    private static RenderFragment Two(string key, params object[] args) => builder =>
    {
        // The plain text is always added. The second-language span is added only when the
        // localizer returns one, and it is marked as business data for the page's translation
        // handling.
        var (plain, italic) = UiLocalizer.BilingualParts(key, Screen, args);
        builder.AddContent(0, plain);
        if (italic == null) return;
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "acclocal");
        builder.AddAttribute(3, "data-i18n-business-data", true);
        builder.AddContent(4, italic);
        builder.CloseElement();
    };

    //
    // The index.
    //

    private List<AccountLine> FlatVisible()
        => Groups().SelectMany(g => g.Rows).ToList();

    /// <summary>
    /// Counts the rows Groups would show, so folded rows are not counted.
    /// </summary>
    private int VisibleRows() => Groups().Sum(g => g.Rows.Count);

    private void OnFindKey(KeyboardEventArgs e)
    {
        // The cursor moves over the same flattened order that RenderIndex numbers, including only
        // rows that are not folded.
        var rows = FlatVisible();
        switch (e.Key)
        {
            case "ArrowDown":
                // The move down is clamped to the last row. With no rows, Count - 1 is -1, so the
                // cursor stays at -1 and Enter finds nothing.
                _cur = Math.Min(rows.Count - 1, _cur + 1);
                return;
            case "ArrowUp":
                // Moving up from -1 gives Math.Max(0, -2) = 0, so the first press of ArrowUp also
                // lands on the first row.
                _cur = Math.Max(0, _cur - 1);
                return;
            case "Enter":
                // Enter picks the cursor row when it is in range. Otherwise a search left with
                // exactly one match picks that match, and any other case does nothing.
                var pick = _cur >= 0 && _cur < rows.Count ? rows[_cur]
                         : rows.Count == 1 ? rows[0] : null;
                if (pick != null) Select(pick);
                return;
            case "Escape":
                // The first Escape clears the search. The next one leaves the chosen ledger for
                // the overview. The root handler never sees either, because the find box stops
                // propagation.
                if (_query.Length > 0) { _query = ""; _cur = -1; }
                else if (_selected != null) BackToOverview();
                return;
        }
    }

    private sealed record GroupTotal(string Text, string Css);

    private sealed record ListGroup(string Key, string TitleKey, List<AccountLine> Rows, int Folded, string FoldedText, GroupTotal? Total);

    /// <summary>The ledgers by group, in display order, with settled ones folded away.</summary>
    private List<ListGroup> Groups()
    {
        // The trimmed query is matched as a case-insensitive substring of the name, and all
        // surrounding spaces are ignored.
        var q = _query.Trim();
        var searching = q.Length > 0;
        // Finding one means showing every match — even in a folded group.
        // Matches are expanded, not hidden.
        var lines = searching ? _lines.Where(l => l.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList() : _lines;
        var result = new List<ListGroup>();

        // Members are sorted by absolute balance, largest first, then by name, and an empty group
        // is skipped. An open group folds nothing, a fold-all group folds every row, and a
        // fold-zero group folds rows whose balance is exactly zero.
        void Settled(string key, string title, Func<AccountLine, bool> member, bool foldZero, bool foldAll,
                     Func<List<AccountLine>, GroupTotal?> total)
        {
            var all = lines.Where(member).OrderByDescending(l => Math.Abs(l.Balance))
                           .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (all.Count == 0) return;
            var open = searching || _open.Contains(key);
            var folded = open ? new List<AccountLine>()
                       : foldAll ? all
                       : foldZero ? all.Where(l => l.Balance == 0m).ToList()
                       : new List<AccountLine>();
            // The rows shown are the members left after removing the folded ones, still in sorted
            // order.
            var rows = all.Except(folded).ToList();
            // A fold-zero group with 3 zero-balance ledgers and figures visible reads "+ 3
            // settled". Fold-all groups, and any group when figures are hidden, read "3 ledgers"
            // so the label does not reveal that the balances are zero.
            var text = folded.Count > 0
                ? (foldAll || !ShowMoney ? $"{folded.Count} {(folded.Count == 1 ? "ledger" : "ledgers")}"
                                          : $"+ {folded.Count} settled")
                : "";
            // The total is computed over every member, including folded ones, so folding never
            // changes the group figure.
            result.Add(new ListGroup(key, title, rows, folded.Count, text, total(all)));
        }

        // The customer, supplier, money, expense, income, trade and other groups are added in this
        // order, which is the display order.
        Settled("customers", "Accounts_GroupCustomers", l => l.Kind == AccountKind.Customer, foldZero: true, foldAll: false, rows =>
        {
            // Only positive balances count as owed, so advances do not reduce the total. Balances
            // of 500, -200 and 0 give 500.
            var owing = rows.Where(r => r.Balance > 0m).Sum(r => r.Balance);
            return owing == 0m ? null
                : new GroupTotal(AccountsService.Words(AccountKind.Customer, owing, out _, out _),
                                 AccountKind.Customer == AccountKind.Customer ? "collect" : "pay");
        });
        Settled("suppliers", "Accounts_GroupSuppliers", l => l.Kind == AccountKind.Supplier, foldZero: true, foldAll: false, rows =>
        {
            // The same rule as customers: supplier balances below zero are left out of the owed
            // total.
            var owing = rows.Where(r => r.Balance > 0m).Sum(r => r.Balance);
            return owing == 0m ? null
                : new GroupTotal(AccountsService.Words(AccountKind.Supplier, owing, out _, out _),
                                 AccountKind.Supplier == AccountKind.Customer ? "collect" : "pay");
        });
        // This is where your money sits — never folded away.
        Settled("money", "Accounts_GroupMoney", l => l.Kind is AccountKind.Cash or AccountKind.Bank, foldZero: false, foldAll: false, _ => null);
        // Only non-system expense ledgers are listed here. System income and expense ledgers go to
        // the "other" group.
        Settled("expenses", "Accounts_GroupExpenses", l => l.Kind == AccountKind.Expense && !l.IsSystem, foldZero: true, foldAll: false, rows =>
        {
            // The expense total is the plain sum of all member balances, shown with the neutral
            // colour and no total when it is zero.
            var total = rows.Sum(r => r.Balance);
            return total == 0m ? null : new GroupTotal(AccountsService.Rupees(total), "neutral");
        });
        Settled("income", "Accounts_GroupIncome", l => l.Kind == AccountKind.Income && !l.IsSystem, foldZero: true, foldAll: false, rows =>
        {
            var total = rows.Sum(r => r.Balance);
            return total == 0m ? null : new GroupTotal(AccountsService.Rupees(total), "neutral");
        });
        // The sales and purchase registers — always folded.
        Settled("trade", "Accounts_GroupTrade", l => l.Kind is AccountKind.Sales or AccountKind.Purchases,
            foldZero: false, foldAll: true, _ => null);
        // The books' own ledgers — capital, profit kept, tax, assets, we-owe, and the system
        // income/expense ledgers.
        Settled("other", "Accounts_GroupOther", l => l.Kind is AccountKind.Capital or AccountKind.ProfitKept or AccountKind.Tax
                                                                          or AccountKind.OtherAsset or AccountKind.OtherLiability
                                                   || (l.IsSystem && l.Kind is AccountKind.Income or AccountKind.Expense),
            foldZero: false, foldAll: true, _ => null);
        // A ledger whose kind matches none of these predicates appears in no group, and so cannot
        // be found through the index.
        return result;
    }

    //
    // Selecting a ledger - its readable page.
    //

    private void Select(AccountLine line)
    {
        // Selection also chooses the starting period: cash and bank ledgers open on today, and all
        // other kinds open on the financial year.
        _selected = line;
        _period = line.Kind is AccountKind.Cash or AccountKind.Bank ? "today" : line.ForThisYear ? "year" : "year";
        // The cancelled toggle does not carry over from one ledger to the next.
        _showCancelled = false;
        // ApplyPeriod must run before LoadStatement, because the load reads _from and _to.
        ApplyPeriod();
        LoadStatement();
    }

    private void SelectBiggest(AccountKind kind)
    {
        // Picks the highest signed balance, not the largest absolute value. Ties take the first
        // line in _lines order, and a kind with no ledgers does nothing.
        var go = _lines.Where(l => l.Kind == kind).OrderByDescending(l => l.Balance).FirstOrDefault();
        if (go != null) Select(go);
    }

    private void BackToOverview()
    {
        _selected = null;
        // The rows are cleared along with the selection, so Movements, Opening and Closing read
        // empty rather than showing the previous ledger's statement.
        _rows = new();
    }

    private void SetPeriod(string key)
    {
        _period = key;
        ApplyPeriod();
        LoadStatement();
    }

    private void ApplyPeriod()
    {
        // The end is always reset to Until, including in "dates" mode. Switching into "dates"
        // therefore keeps an earlier start but moves the end back to Until.
        _to = Until;
        // For "month", if Until falls in month M, the start is day 1 of month M. For "dates", a
        // _from that was never set falls back to the year start.
        _from = _period switch
        {
            "today" => _to,
            "month" => new DateTime(_to.Year, _to.Month, 1),
            "all"   => new DateTime(2000, 1, 1),
            "dates" => _from == default ? YearStart : _from,
            _       => YearStart,
        };
    }

    private void LoadStatement()
    {
        // With no selection or no permission to see figures, the rows are emptied so every
        // statement-derived value reads as zero or empty.
        if (_selected is null || !ShowMoney) { _rows = new(); return; }
        try
        {
            // Party ledgers use the party statement, which can include cancelled documents. Other
            // ledgers use the plain ledger statement.
            _rows = _selected.IsParty
                ? Reports.PartyStatement(_selected.LedgerId, _from, _to, _showCancelled)
                : Reports.LedgerStatement(_selected.LedgerId, _from, _to);
            // A successful load clears any earlier error. A failed one keeps the old rows and
            // shows a message instead.
            _notify = null;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not load the entries");
        }
    }

    /// <summary>
    /// Skips the first row, which carries the opening balance and is not an entry.
    /// </summary>
    private IEnumerable<LedgerStatementRow> Movements => _rows.Skip(1);
    /// <summary>
    /// Five rows give 4 entries, and an empty list gives 0 instead of -1.
    /// </summary>
    private int EntryCount => _rows.Count == 0 ? 0 : _rows.Count - 1;

    /// <summary>The opening balance is the first row's.</summary>
    private decimal Opening => _rows.Count > 0 && _selected != null
        ? AccountsService.Natural(_selected.Kind, _rows[0].Balance) : 0m;

    /// <summary>
    /// With rows, the closing balance is the last row's running balance in natural sign. A
    /// statement holding only the opening row therefore closes at the opening. With no rows it
    /// falls back to the index line's balance.
    /// </summary>
    private decimal Closing => _rows.Count > 0 && _selected != null
        ? AccountsService.Natural(_selected.Kind, _rows[^1].Balance) : _selected?.Balance ?? 0m;

    /// <summary>
    /// A zero opening shows as a plain ₹0, not in Words' phrasing.
    /// </summary>
    private string OpeningWords => _selected is not { } s ? ""
        : Opening != 0m ? AccountsService.Words(s.Kind, Opening, out _, out _) : "₹0";

    private string OpeningNote => _selected?.Kind switch
    {
        AccountKind.Customer => "Owed before this period",
        AccountKind.Supplier => "Owed before this period",
        _ => "Before this period",
    };

    /// <summary>
    /// Grows and Shrinks read _selected without a check. They are only called while a ledger is
    /// being rendered.
    /// </summary>
    private decimal Grows(LedgerStatementRow r) => AccountsService.GrowsOnDebit(_selected!.Kind) ? r.Debit : r.Credit;
    private decimal Shrinks(LedgerStatementRow r) => AccountsService.GrowsOnDebit(_selected!.Kind) ? r.Credit : r.Debit;

    /// <summary>A negative running balance reads in the ledger's own words (an advance, overdrawn…).</summary>
    private string RunningText(decimal natural)
    {
        // The absolute value is formatted and the sign is replaced by a phrase for the kind. Cash
        // of -250 reads Rupees(250) followed by " below zero"; for kinds without a phrase it gets
        // a leading minus sign.
        var text = AccountsService.Rupees(Math.Abs(natural));
        if (natural >= 0m) return text;
        return _selected?.Kind switch
        {
            AccountKind.Customer => text + " advance",
            AccountKind.Supplier => text + " paid ahead",
            AccountKind.Cash => text + " below zero",
            AccountKind.Bank => text + " overdrawn",
            _ => "−" + text,
        };
    }

    /// <summary>
    /// Maps the voucher type name to a friendly prefix. An unknown or unmapped type leaves the
    /// voucher number alone.
    /// </summary>
    private static string EntryLabel(LedgerStatementRow r)
    {
        // The voucher's kind leads its number.
        var kind = Enum.TryParse<VoucherType>(r.VoucherType, out var t) ? t switch
        {
            VoucherType.SalesInvoice => "Sales bill",
            VoucherType.Purchase => "Purchase bill",
            VoucherType.Receipt => "Money in",
            VoucherType.Payment => "Money out",
            VoucherType.Journal => "Journal",
            VoucherType.CreditNote => "Sales return",
            VoucherType.DebitNote => "Purchase return",
            VoucherType.Expense => "Expense",
            VoucherType.ExpensePayment => "Expense paid",
            VoucherType.StockAdjustment => "Stock correction",
            VoucherType.OpeningStock => "Opening",
            _ => "",
        } : "";
        // For example, a Receipt numbered R-7 is labelled "Money in R-7".
        return string.IsNullOrEmpty(kind) ? r.VoucherNumber : kind + " " + r.VoucherNumber;
    }

    /// <summary>Credit sales and paid-at-billing vouchers say what they did in their narration.</summary>
    private static string? Note(LedgerStatementRow r)
    {
        // A null narration becomes an empty string, which the caller treats as having no note.
        var nar = r.Narration ?? "";
        if (nar.StartsWith("Balance due", StringComparison.Ordinal)) return "On credit";
        // Both kinds of narration use the same "received/paid" phrase, so the voucher type decides
        // whether it reads as paid at purchase or received at billing.
        if (nar.Contains("received/paid", StringComparison.Ordinal))
            return r.VoucherType == nameof(VoucherType.Purchase) ? "Paid at purchase" : "Received at billing";
        if (nar.StartsWith("Cancellation of", StringComparison.Ordinal)) return "Cancelled";
        // A narration that matches no known phrase is shown as it is.
        return nar;
    }

    private (string screen, DocumentTarget target)? OpenTarget(LedgerStatementRow r)
    {
        // A row links to its document only when the host can open records and the row refers to an
        // actual voucher id.
        if (Host?.OpenRecordsWired != true || r.VoucherId == 0) return null;
        (string screen, DocumentTarget target)? go = Enum.TryParse<VoucherType>(r.VoucherType, out var t) ? t switch
        {
            VoucherType.SalesInvoice => ("sales", new DocumentTarget(DocumentKind.SalesInvoice, r.VoucherId)),
            VoucherType.Purchase => ("purchases", new DocumentTarget(DocumentKind.PurchaseInvoice, r.VoucherId)),
            VoucherType.Receipt => ("vouchers", new DocumentTarget(DocumentKind.Receipt, r.VoucherId, r.Date)),
            VoucherType.Payment => ("vouchers", new DocumentTarget(DocumentKind.Payment, r.VoucherId, r.Date)),
            VoucherType.Journal => ("vouchers", new DocumentTarget(DocumentKind.Journal, r.VoucherId, r.Date)),
            VoucherType.CreditNote => ("returnlist", new DocumentTarget(DocumentKind.SalesReturn, r.VoucherId, r.Date)),
            VoucherType.DebitNote => ("purchasereturnlist", new DocumentTarget(DocumentKind.PurchaseReturn, r.VoucherId, r.Date)),
            VoucherType.Expense or VoucherType.ExpensePayment => ("expenses", new DocumentTarget(DocumentKind.Expense, r.VoucherId)),
            _ => null,
        } : null;
        // The target is dropped when the user may not open the destination screen, so the row
        // falls back to a plain label.
        return go is { } g && CanOpen(g.screen) ? g : null;
    }

    //
    // Presentation.
    //

    private static string KindLabel(AccountKind kind) => kind switch
    {
        AccountKind.Customer => "Customer",
        AccountKind.Supplier => "Supplier",
        AccountKind.Cash => "Cash",
        AccountKind.Bank => "Bank",
        AccountKind.Expense => "Expense",
        AccountKind.Income => "Income",
        AccountKind.Sales => "Sales",
        AccountKind.Purchases => "Purchases",
        AccountKind.Capital => "Owner's capital",
        AccountKind.ProfitKept => "Profit kept",
        AccountKind.Tax => "GST / tax",
        AccountKind.OtherLiability => "We owe",
        _ => "Asset",
    };

    /// <summary>
    /// A warning always wins. Customers normally show "collect" and suppliers "pay", each flipped
    /// when the balance is unusual, and every other kind is neutral.
    /// </summary>
    private static string AmountCss(AccountKind kind, bool warn, bool unusual) =>
        warn ? "bad"
        : kind == AccountKind.Customer ? (unusual ? "pay" : "collect")
        : kind == AccountKind.Supplier ? (unusual ? "collect" : "pay")
        : "neutral";

    /// <summary>
    /// Parses with the current culture. The ISO text that DateBox is given in RenderLedger parses
    /// the same way back.
    /// </summary>
    private static bool TryDate(ChangeEventArgs e, out DateTime d) => DateTime.TryParse(e.Value?.ToString(), out d);

    //
    // The edit drawer.
    //

    /// <summary>The drawer's working copy — the kind picker writes the group name.</summary>
    private sealed class EditState
    {
        /// <summary>
        /// An Id of 0 marks a new ledger, which SaveEdit builds from a fresh Ledger instead of
        /// re-reading one.
        /// </summary>
        public int Id;            // 0 = New
        public string Name = "";
        public AccountKind Kind;
        /// <summary>
        /// Empty when the ledger's group matches no creatable kind. The drawer then shows a static
        /// chip instead of selecting one.
        /// </summary>
        public string KindKey = "";
        public string GroupName = "";
        /// <summary>
        /// True when the opening lies on the side the kind naturally holds, expressed in the labels
        /// from OpeningSides rather than as debit or credit.
        /// </summary>
        public bool NaturalSide = true;  // What the balance is
        public decimal Opening;
        public bool Hidden;
        public bool IsSystem;
        /// <summary>
        /// When set, the kind chips and the hide box are disabled, and PickKind ignores clicks.
        /// </summary>
        public bool GroupFixed;   // System, or linked as a payment account: kind may not change
    }

    private void NewAccount()
    {
        // The Ctrl+N shortcut reaches this method too, so the permission is checked here as well
        // as when rendering the button.
        if (!CanCreate) return;
        // A new ledger starts on the first creatable kind. Its Kind is derived from that group's
        // nature, the same way PickKind does it.
        var first = AccountsService.NewKinds[0];
        _edit = new EditState { KindKey = first.Key, GroupName = first.GroupName, Kind = KindForGroup(first.GroupName) };
        // Unlike the sync-id entry path, a new ledger does not jump focus to the opening field.
        _focusOpening = false;
    }

    private void EditAccount(int ledgerId)
    {
        // The method returns early without Edit permission, so the drawer never opens for a user
        // who could not save it.
        if (!CanEdit) return;
        var ledger = Data.Ledgers(true).FirstOrDefault(l => l.Id == ledgerId);
        // A ledger id that is no longer in the data leaves the drawer closed.
        if (ledger is null) return;
        var group = ledger.LedgerGroup?.Name ?? "";
        var kind = AccountsService.KindOf(ledger.Name, group, ledger.LedgerGroup?.Nature, null);
        // A ledger whose sync id appears among the linked payment accounts has its kind fixed, so
        // it cannot be moved out of its group.
        var hasEntries = Data.LinkedPaymentAccountNames().ContainsKey(ledger.SyncId);
        // The working copy is built once from the stored ledger. Later edits change only this copy
        // until SaveEdit.
        _edit = new EditState
        {
            Id = ledger.Id,
            Name = ledger.Name,
            GroupName = group,
            Kind = kind,
            KindKey = AccountsService.NewKinds.FirstOrDefault(k => k.GroupName == group)?.Key ?? "",
            Opening = ledger.OpeningBalance,
            // The stored debit/credit side, answered in the words of what the ledger holds.
            NaturalSide = (ledger.OpeningBalanceType == BalanceType.Debit) == AccountsService.GrowsOnDebit(kind),
            Hidden = !ledger.IsActive,
            IsSystem = ledger.IsSystem,
            GroupFixed = ledger.IsSystem || hasEntries,
        };
    }

    /// <summary>The kind a ledger in this group would be.</summary>
    private AccountKind KindForGroup(string groupName)
    {
        // The name is passed empty so only the group and its nature decide the kind.
        var group = Data.LedgerGroups().FirstOrDefault(g => g.Name == groupName);
        return AccountsService.KindOf("", groupName, group?.Nature, null);
    }

    private void PickKind(NewAccountKind k)
    {
        // Ignored with no drawer open or when the group is fixed, which matches the disabled
        // chips.
        if (_edit is null || _edit.GroupFixed) return;
        _edit.KindKey = k.Key;
        _edit.GroupName = k.GroupName;
        _edit.Kind = KindForGroup(k.GroupName);
    }

    /// <summary>The drawer works in the words of what the ledger HOLDS, never debit/credit.</summary>
    private static (string natural, string verso) OpeningSides(AccountKind kind) => kind switch
    {
        AccountKind.Cash => ("In hand", "Below zero"),
        AccountKind.Bank => ("In the bank", "Overdrawn"),
        AccountKind.Capital => ("Put in", "Taken out"),
        AccountKind.ProfitKept => ("Profit", "Loss"),
        AccountKind.OtherLiability => ("We owe", "Owed to us"),
        AccountKind.OtherAsset => ("Owed to us / value", "We owe"),
        AccountKind.Tax => ("Collected", "Paid"),
        AccountKind.Expense or AccountKind.Purchases => ("Spent", "Reversed"),
        _ => ("Earned", "Reversed"),
    };

    /// <summary>
    /// Clearing the notice as well stops a drawer error from staying visible after the drawer is
    /// gone.
    /// </summary>
    private void CloseEdit() { _edit = null; _notify = null; }

    private void SaveEdit()
    {
        if (_edit is null) return;
        // A new ledger needs Add permission and an existing one needs Edit permission, even if the
        // drawer was opened some other way.
        if (_edit.Id == 0 ? !CanCreate : !CanEdit)
        {
            _notify = Pair("Accounts_NoPermissionSave");
            return;
        }
        var group = Data.LedgerGroups().FirstOrDefault(g => g.Name == _edit.GroupName);
        // The group is found by exact name. No match shows the choose-a-kind message and keeps the
        // drawer open.
        if (group is null) { _notify = Pair("Accounts_ChooseKind"); return; }

        // The stored side follows from the kind. If the kind grows on debit, the natural side is
        // saved as Debit and the other side as Credit. If it grows on credit, the natural side is
        // saved as Credit.
        var debit = AccountsService.GrowsOnDebit(_edit.Kind);
        // An existing ledger is re-read so the system, party and bank-or-cash flags come from the
        // stored record rather than from the working copy.
        var ledger = _edit.Id == 0 ? new Ledger() : Data.Ledgers(true).FirstOrDefault(l => l.Id == _edit.Id);
        if (ledger is null) { _notify = Pair("Accounts_Gone"); return; }
        var record = new Ledger
        {
            Id = ledger.Id,
            Name = _edit.Name.Trim(),
            LedgerGroupId = group.Id,
            OpeningBalance = _edit.Opening,
            OpeningBalanceType = (_edit.NaturalSide == debit) ? BalanceType.Debit : BalanceType.Credit,
            IsBankCash = AccountsService.NewKinds.Any(k => k.GroupName == group.Name && k.BankOrCash) || ledger.IsBankCash,
            IsActive = !_edit.Hidden,
            IsSystem = ledger.IsSystem,
            IsPartyLedger = ledger.IsPartyLedger,
        };
        try
        {
            var res = Data.SaveLedger(record);
            // A save that is refused shows the service's error and leaves the drawer open so the
            // user can correct it.
            if (!res.Success) { _notify = res.Error; return; }
            var saved = record.Name;
            _edit = null;
            _notify = null;
            Reload();
            // After reloading, the saved ledger is found again by exact name. If several ledgers
            // share the name, the first one is selected.
            var line = _lines.FirstOrDefault(l => l.Name == saved);
            if (line != null) Select(line);
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not save");
        }
    }

    //
    // Export, edit party, keys, theme.
    //

    private void EditParty()
    {
        if (_selected is null) return;
        // The party is found by its ledger id among the parties listed with these arguments. When
        // none matches, nothing opens.
        var party = Data.Parties(null, null, 2000).FirstOrDefault(p => p.LedgerId == _selected.LedgerId);
        // The record key is "party:" followed by the invariant id, for example "party:42".
        if (party != null) Host?.RequestOpenRecord($"party:{party.Id.ToString(CultureInfo.InvariantCulture)}", null);
    }

    private void ExportExcel()
    {
        if (_selected is null || !ShowMoney) return;
        // The export uses the ledger id as invariant text and the current period. The kind tag
        // switches when cancelled documents are shown, so the export matches what is on screen.
        Host?.RequestExport(new SalesExportRequest(_from, _to, _selected.LedgerId.ToString(CultureInfo.InvariantCulture),
            _showCancelled ? "accounts-cancelled" : "accounts"));
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // While the drawer is open, only Escape and Ctrl+S are handled. Every other shortcut is
        // blocked so it cannot act behind the drawer.
        if (_edit is not null)
        {
            if (e.Key == "Escape") CloseEdit();
            else if (e.CtrlKey && (e.Key == "s" || e.Key == "S")) SaveEdit();
            return;
        }
        // Focusing the find box goes through the script call by element id.
        if (e.CtrlKey && (e.Key == "f" || e.Key == "F")) { await JS.InvokeVoidAsync("dalrovioFocus", "accFind"); return; }
        if (e.CtrlKey && (e.Key == "n" || e.Key == "N")) { NewAccount(); return; }
        if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) { ExportExcel(); return; }
        if (e.Key == "Escape")
        {
            // Back to the overview first, then away. A screen opened on one ledger has no
            // overview to go back to, so Esc leaves at once.
            if (_selected != null && OneAccountOnly is false && Host?.InitialLedgerId is null) BackToOverview();
            else Host?.RequestNavigate("close");
        }
    }

    private AccountLine? OneLedger(int ledgerId)
    {
        // Builds an index line for a ledger outside the grouping. An unknown id gives null.
        var ledger = Data.Ledgers(true).FirstOrDefault(l => l.Id == ledgerId);
        if (ledger is null) return null;
        // A party pointing at this ledger makes the line a party line and passes its party type,
        // which helps decide the kind.
        var counterpart = Data.Parties(null, null, 2000).FirstOrDefault(p => p.LedgerId == ledgerId);
        var kind = AccountsService.KindOf(ledger.Name, ledger.LedgerGroup?.Name, ledger.LedgerGroup?.Nature, counterpart?.PartyType);
        // The balance is 0 because the ledger is not in the snapshot. Closing falls back to this
        // value only when the statement has no rows.
        return new AccountLine(ledger.Id, ledger.SyncId, ledger.Name, kind, 0m,
            ledger.LedgerGroup?.Name ?? "", ledger.IsSystem, counterpart != null,
            AccountsService.IsForThisYear(kind));
    }
}
