/*
 * Walks the owner through four steps held in _step: choose a completed period, run pre-filing
 * checks, create review files, and lock the books up to the period end. The registration in
 * _filingIdentity decides whether the period is a single month (regular scheme) or a calendar
 * quarter (composition). The inclusive dates in _from and _to feed every service call. Next,
 * CreateFiles and LockMonth each re-check that the firm is registered and the period has ended
 * before they call the filing, credit-reversal, export or company services. Changing the
 * registration, month or quarter clears the download, acknowledgement and composition review
 * flags, so later steps must be redone for the new period. Root-level key handling maps Escape to
 * Back and Enter to Next or the lock.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Guided, non-intimidating GST filing. The owner never sees GSTR data structures:
/// they pick a period, we check, we hand them review files for the portal,
/// and then they (optionally) lock the period.</summary>
public class FileGstWizard : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting page; used for navigation (home, portal) and for writing the export
    /// package through TryExport.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Only read for its connection status, which is shown on the regular-scheme download step.
    /// </summary>
    [Inject] private IGstComplianceGateway GstGateway { get; set; } = default!;
    [Inject] private AuditService Audit { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private CompanyService Companies { get; set; } = default!;
    [Inject] private ItcReversalService Itc { get; set; } = default!;
    [Inject] private GstFilingService Filing { get; set; } = default!;

    private int _step = 1;                      // 1 period · 2 checks · 3 download · 4 lock
    private string _month = "";                 // "yyyy-MM" from the month input
    /// <summary>
    /// Inclusive period bounds at midnight: _from is the first day of the month or quarter and _to
    /// is its last day, which also becomes the lock date.
    /// </summary>
    private DateTime _from, _to;
    /// <summary>
    /// Results of the last PreFilingChecks call, rendered on step 2; refreshed by RunChecks and
    /// again by CreateFiles.
    /// </summary>
    private List<GstCheck> _checks = new();
    /// <summary>
    /// Number of failed checks; any value above zero blocks both the move to step 3 and file
    /// creation.
    /// </summary>
    private int _issues;
    /// <summary>
    /// Document counts shown on the lock card; filled only when Next moves from step 3 to step 4.
    /// </summary>
    private (int Sales, int Purchases, int Returns, int Vouchers) _counts;
    /// <summary>
    /// Lock date held by the company, if any; read at start-up, again on entering step 4, and set
    /// locally after a successful lock.
    /// </summary>
    private DateTime? _currentLock;
    /// <summary>
    /// _downloaded gates leaving step 3, _filedAck gates the lock button, and _locking blocks a
    /// second lock while one is running.
    /// </summary>
    private bool _downloaded, _filedAck, _locking;
    /// <summary>
    /// Stock removals whose input credit still needs reversing in this return; always empty for
    /// composition, because RunChecks skips the lookup for it.
    /// </summary>
    private List<ItcReversalRow> _pendingItc = new();
    private bool _itcCanPost = true;               // false -> tell the owner to show a CA rather than offer a button

    /// <summary>
    /// Order matters here: the registration must be chosen first, because IsComposition decides
    /// whether the default period is a month or a quarter.
    /// </summary>
    protected override void OnInitialized()
    {
        // Despite the name, this is the first day of the month before today, the default return
        // month.
        var now = LastCompletedMonth;
        var company = Session.CurrentCompany;
        if (company is not null)
        {
            // Looks up the scheme and GSTIN in force for the last completed month, so a firm that
            // changed registration files that month under the registration it had then.
            var historical = GstSchemePeriodPolicy.ForDocument(company, now);
            // Falls back to the first available choice when none matches; with no company or no
            // choices the identity stays null, which the period step shows as unregistered and the
            // Ensure checks reject.
            _filingIdentity = FilingChoices
                .FirstOrDefault(x => x.Scheme == historical.GstScheme && x.Gstin == historical.Gstin)
                ?? FilingChoices.FirstOrDefault();
        }
        // Seeds the month input; the quarter select instead reads its value from _from through
        // QuarterValue.
        _month = now.ToString("yyyy-MM");
        if (IsComposition) SetQuarter(LastCompletedQuarterStart); else SetPeriod(now.Year, now.Month);
        // Initial lock date, used by LockIsAhead and the lock-step notes.
        _currentLock = Session.CurrentCompany?.BooksLockedUpto;
    }
    /// <summary>
    /// Focuses the root div once so the page-wide Escape and Enter shortcuts work without a click
    /// first.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first) { if (first) await _root.FocusAsync(); }
    /// <summary>
    /// Captured in BuildRenderTree; it is only valid after the first render, which is why focusing
    /// waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _root;

    // --- Layout -----------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source location and each helper uses its own range, so
        // Blazor's diff can match elements between renders; they must stay constant rather than
        // computed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app wiz");
        // tabindex makes the div focusable, so it can receive keydown and the focus call in
        // OnAfterRenderAsync works.
        builder.AddAttribute(2, "tabindex", "0");
        // Root keyboard handler; the buttons stop keydown propagation, so this only sees keys
        // pressed while focus is outside them.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, reference => _root = reference);

        // Header and step rail render on every step; only the body below switches.
        RenderBar(builder);
        RenderStepRail(builder);

        // Error or blocking message; set by validation, failed service results and caught
        // exceptions, and cleared at the start of most actions.
        if (_notify != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "notify");
            builder.AddAttribute(31, "role", "alert");
            builder.AddAttribute(32, "aria-live", "assertive");
            builder.AddContent(33, _notify);
            builder.CloseElement();
        }
        // Success message, styled with the ok colour; Next and Back clear it together with
        // _notify.
        if (_okMsg != null)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "notify");
            builder.AddAttribute(36, "role", "status");
            builder.AddAttribute(37, "aria-live", "polite");
            builder.AddAttribute(38, "style", "background:var(--ok)");
            builder.AddContent(39, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "wizbody");
        // Any _step value outside 1 to 3 renders the lock step.
        switch (_step)
        {
            case 1: RenderPeriodStep(builder); break;
            case 2: RenderChecksStep(builder); break;
            case 3: RenderDownloadStep(builder); break;
            default: RenderLockStep(builder); break;
        }
        builder.CloseElement();

        RenderKeys(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Title, current period chip and theme toggle; the chip follows PeriodLabel, so it updates as
    /// soon as the period or registration changes.
    /// </summary>
    private void RenderBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>File GST <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">GST भरें — सहायक</span></h1>");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chip");
        builder.AddContent(10, PeriodLabel);
        builder.CloseElement();
        builder.AddMarkupContent(11, "<span class=\"sp\"></span>");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "tbtn");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(15, "◐");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Four-step progress strip: steps before _step show a tick and "done", the current one "on",
    /// and later ones just their number.
    /// </summary>
    private void RenderStepRail(RenderTreeBuilder builder)
    {
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "steprail");
        for (var s = 1; s <= 4; s++)
        {
            builder.OpenElement(19, "div");
            // For step 2 while on step 3, the class is "stp  done"; the extra spaces from the
            // empty parts do no harm to the class list.
            builder.AddAttribute(20, "class", "stp " + (s == _step ? "on" : "") + " " + (s < _step ? "done" : ""));
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "snum");
            builder.AddContent(23, s < _step ? "✓" : s.ToString());
            builder.CloseElement();
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "stxt");
            builder.AddContent(27, StepName(s));
            builder.CloseElement();
            builder.CloseElement();
            // Arrows go only between steps, so four steps get three arrows.
            if (s < 4) builder.AddMarkupContent(28, "<span class=\"sarrow\">→</span>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Step 1 body: an optional registration picker, then a quarter select for composition or a
    /// month input for the regular scheme, followed by the resulting date range.
    /// </summary>
    private void RenderPeriodStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "wstep");
        // The picker appears only when more than one registration is available; with a single
        // choice, OnInitialized has already selected it.
        if (FilingChoices.Count > 1)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "field");
            builder.AddAttribute(46, "style", "max-width:420px;margin-bottom:18px");
            builder.AddMarkupContent(47, "<label for=\"gstFilingIdentity\">GST registration to file</label>");
            builder.OpenElement(48, "select");
            builder.AddAttribute(49, "id", "gstFilingIdentity");
            // Options are matched back by Label in IdentityChanged, so each label must be unique
            // for the right choice to be found.
            builder.AddAttribute(50, "value", IdentityValue);
            builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, IdentityChanged));
            foreach (var choice in FilingChoices)
            {
                builder.OpenElement(52, "option");
                // The visible label doubles as the option value.
                builder.AddAttribute(53, "value", choice.Label);
                builder.AddContent(54, choice.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(56, "<div class=\"meta\">Each file contains only bills and returns saved under this registration, including on the change day.</div>");
            builder.CloseElement();
        }
        builder.OpenElement(57, "h2");
        builder.AddContent(58, IsComposition ? "Which CMP-08 quarter?" : "Which return period?");
        builder.CloseElement();
        if (IsComposition)
        {
            builder.AddMarkupContent(59, "<p class=\"lead\">Choose a completed quarter. This prepares an auditable CMP-08 working; it does not file on the GST portal.</p>");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "field");
            builder.AddAttribute(62, "style", "max-width:360px");
            builder.AddMarkupContent(63, "<label for=\"gstReturnQuarter\">Completed quarter <span class=\"req\">*</span></label>");
            builder.OpenElement(64, "select");
            builder.AddAttribute(65, "id", "gstReturnQuarter");
            // Selected quarter is found by comparing _from formatted as yyyy-MM-dd with each
            // option value, so _from must be exactly one of the listed quarter starts.
            builder.AddAttribute(66, "value", QuarterValue);
            builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, QuarterChanged));
            // CompletedQuarters lists the last eight completed calendar quarters, newest first.
            foreach (var (value, label) in CompletedQuarters)
            {
                builder.OpenElement(68, "option");
                builder.AddAttribute(69, "value", value);
                builder.AddContent(70, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(71, "<p class=\"lead\">Pick the month you are filing GSTR-1 for. The default is last month — the one you normally file now.</p>");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "field");
            builder.AddAttribute(74, "style", "max-width:260px");
            builder.AddMarkupContent(75, "<label for=\"gstReturnMonth\">Return month <span class=\"req\">*</span></label>");
            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "id", "gstReturnMonth");
            builder.AddAttribute(78, "type", "month");
            // Caps the month picker at the last completed month; MonthChanged applies the same
            // limit to whatever value actually arrives.
            builder.AddAttribute(79, "max", LastCompletedMonthValue);
            builder.AddAttribute(80, "value", _month);
            builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, MonthChanged));
            // Keyed by _monthInputVersion: when a rejected month is reset, the bump gives the
            // input a new key, so Blazor replaces the element and it shows _month again rather
            // than keeping the value the browser still holds.
            builder.SetKey(_monthInputVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "<div class=\"meta\" style=\"margin-top:6px\">Only completed months can be filed · केवल पूरा हो चुका महीना चुनें</div>");
        }
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "wnote");
        // Shows the exact inclusive range that the checks, files and lock will use.
        builder.AddContent(86, "Period: ");
        builder.OpenElement(87, "b");
        builder.AddContent(88, _from.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(89, " → ");
        builder.OpenElement(90, "b");
        builder.AddContent(91, _to.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        // A null identity means no registration was found or picked; the Ensure checks then block
        // every later action.
        if (_filingIdentity is null)
            builder.AddMarkupContent(92, "<div class=\"wwarn\">Your firm is unregistered — it does not file GST returns.</div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Step 2 body: the check list, any input credit still to be reversed, and a summary of the
    /// flagged count.
    /// </summary>
    private void RenderChecksStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "wstep");
        builder.AddMarkupContent(95, "<h2>Pre-filing checks</h2>");
        builder.AddMarkupContent(96, "<p class=\"lead\">A quick look for the things the portal rejects — HSN codes, valid GSTINs, your own GSTIN. Fix any ⚠ before you file; then come back and run this again.</p>");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "checklist");
        // Each check renders as ok or bad with its own detail text; Ok and Detail come straight
        // from the filing service.
        foreach (var check in _checks)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "chk " + (check.Ok ? "ok" : "bad"));
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "cico");
            builder.AddContent(103, check.Ok ? "✓" : "⚠");
            builder.CloseElement();
            builder.OpenElement(105, "div");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "cname");
            builder.AddContent(108, check.Name);
            builder.CloseElement();
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "cdet");
            builder.AddContent(111, check.Detail);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The reversal panel appears only for regular-scheme periods with pending rows.
        if (_pendingItc.Count > 0)
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "wnote warnnote");
            builder.AddAttribute(114, "id", "gstItcConfirm");
            builder.AddMarkupContent(115, "<b>GST credit to reverse in this return (Table 4B1)</b>");
            builder.OpenElement(116, "table");
            builder.AddAttribute(117, "style", "width:100%;margin:8px 0;font-size:13px;border-collapse:collapse");
            foreach (var row in _pendingItc)
            {
                builder.OpenElement(118, "tr");
                builder.OpenElement(119, "td");
                builder.AddAttribute(120, "style", "padding:2px 6px 2px 0");
                builder.AddContent(121, row.AdjustmentDate.ToString("dd MMM yyyy"));
                builder.CloseElement();
                builder.OpenElement(123, "td");
                builder.AddAttribute(124, "style", "padding:2px 6px");
                builder.AddContent(125, row.ItemName);
                builder.AddMarkupContent(126, " × ");
                builder.AddContent(127, row.Quantity.ToString("0.##"));
                builder.CloseElement();
                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "style", "padding:2px 6px");
                builder.AddContent(131, row.ReasonLabel);
                builder.CloseElement();
                builder.OpenElement(133, "td");
                builder.AddAttribute(134, "style", "padding:2px 0 2px 6px;text-align:right;font-variant-numeric:tabular-nums");
                builder.AddMarkupContent(135, "₹");
                // Amounts use N2 in the current culture, unlike Money, which uses Indian grouping.
                builder.AddContent(136, row.TotalReversal.ToString("N2"));
                builder.AddContent(137, row.IsEstimated ? " (estimated)" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // Shown once for the panel whenever at least one row is an estimate; ConfirmItc asks
            // again before posting.
            if (_pendingItc.Any(r => r.IsEstimated))
                builder.AddMarkupContent(138, "<div style=\"margin-bottom:8px\">Some amounts are estimates because Meltedex cannot tell which purchase the removed stock came from. Check those amounts before confirming.</div>");
            // When the service cannot confirm reversals, the owner gets a note to take the list to
            // their CA instead of a button.
            if (_itcCanPost)
            {
                builder.OpenElement(139, "button");
                builder.AddAttribute(140, "id", "gstItcConfirmAll");
                builder.AddAttribute(141, "class", "tb");
                builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmItc));
                builder.AddMarkupContent(143, "Confirm all - reverse ₹");
                // Total of every pending row, estimates included, which matches the full list
                // ConfirmItc posts.
                builder.AddContent(144, _pendingItc.Sum(r => r.TotalReversal).ToString("N2"));
                builder.AddContent(145, " in this return");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(146, "<div>Meltedex Cloud cannot post these yet. Show them to your CA for this return.</div>");
            }
            builder.CloseElement();
        }

        // Turns green only at zero flagged checks; the same count blocks Next.
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "wnote " + (_issues == 0 ? "good" : "warnnote"));
        builder.AddContent(149, _issues == 0 ? "All clear — nothing flagged. आगे बढ़ें।" : $"{_issues} item(s) need a look before filing.");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Step 3 body: an explanation of the files, the API status for regular filing, the composition
    /// liability review, the create button and the portal steps.
    /// </summary>
    private void RenderDownloadStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "wstep");
        builder.OpenElement(152, "h2");
        builder.AddContent(153, IsComposition ? "Create CMP-08 quarterly working" : "Make both GST files · दोनों GST फाइलें बनाएँ");
        builder.CloseElement();
        builder.OpenElement(155, "p");
        builder.AddAttribute(156, "class", "lead");
        builder.AddContent(157, IsComposition
            ? "The Excel workbook shows quarter-aggregate liability, invoice accrual and their reconciliation difference. Confirm it with your CA/GST practitioner."
            : "The JSON and Excel are review files for your accountant and portal comparison.");
        if (!IsComposition)
            builder.AddMarkupContent(158, " Open the GSTR-1 ZIP in the GST Offline Tool (\"Open Downloaded Return file\") and check it before upload. Both are saved together in Documents → Meltedex Billing GST Filing.");
        builder.CloseElement();

        if (!IsComposition)
        {
            // The status is read on every render of this step, so it reflects the current
            // connection state.
            var status = GstGateway.GetStatus();
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "wnote " + (status.IsConfigured ? "good" : "warnnote"));
            builder.AddAttribute(161, "role", "status");
            builder.AddMarkupContent(162, "<b>e-Invoice / e-Way Bill API:</b> ");
            builder.AddContent(163, status.IsConfigured
                ? $"{status.ProviderName} · {status.Environment}"
                : "Not connected — this screen continues with the safe offline/manual filing flow.");
            builder.CloseElement();
        }

        // The review card needs a loaded working; Next loads it on the way into step 3, and
        // CreateFiles loads it if still missing.
        if (IsComposition && _compositionWorking is not null)
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "lockcard");
            builder.AddAttribute(166, "aria-label", "Composition quarterly liability review");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "lrow");
            builder.AddMarkupContent(169, "<span>Net turnover</span>");
            builder.OpenElement(170, "b");
            builder.AddContent(171, Money(_compositionWorking.NetTurnover));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "lrow");
            builder.AddMarkupContent(175, "<span>Invoice accrual (CGST / SGST)</span>");
            builder.OpenElement(176, "b");
            builder.AddContent(177, Money(_compositionWorking.ProvisionalCgst));
            builder.AddContent(178, " / ");
            builder.AddContent(179, Money(_compositionWorking.ProvisionalSgst));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "lrow total");
            builder.AddMarkupContent(183, "<span>Calculated quarter liability (CGST / SGST)</span>");
            builder.OpenElement(184, "b");
            builder.AddContent(185, Money(_compositionWorking.CalculatedCgst));
            builder.AddContent(186, " / ");
            builder.AddContent(187, Money(_compositionWorking.CalculatedSgst));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "field");
            builder.AddAttribute(191, "style", "max-width:520px");
            builder.AddMarkupContent(192, "<label for=\"confirmedCompositionCgst\">Confirmed CGST ₹ <span class=\"req\">*</span></label>");
            builder.OpenElement(193, "input");
            builder.AddAttribute(194, "id", "confirmedCompositionCgst");
            builder.AddAttribute(195, "type", "number");
            builder.AddAttribute(196, "min", "0");
            builder.AddAttribute(197, "step", "0.01");
            // Prefilled by LoadCompositionWorking with the calculated CGST, so an untouched field
            // confirms the calculated amount.
            builder.AddAttribute(198, "value", (object)_confirmedCgst);
            // Changes go through SetConfirmed, which clamps invalid or negative input to zero and
            // forces reconciliation to run again.
            builder.AddAttribute(199, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetConfirmed(e, true)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "field");
            builder.AddAttribute(203, "style", "max-width:520px");
            builder.AddMarkupContent(204, "<label for=\"confirmedCompositionSgst\">Confirmed SGST ₹ <span class=\"req\">*</span></label>");
            builder.OpenElement(205, "input");
            builder.AddAttribute(206, "id", "confirmedCompositionSgst");
            builder.AddAttribute(207, "type", "number");
            builder.AddAttribute(208, "min", "0");
            builder.AddAttribute(209, "step", "0.01");
            builder.AddAttribute(210, "value", (object)_confirmedSgst);
            builder.AddAttribute(211, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetConfirmed(e, false)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "field");
            builder.AddAttribute(215, "style", "max-width:720px");
            builder.AddMarkupContent(216, "<label for=\"compositionOverrideReason\">Reason if confirmed amount differs from calculated working</label>");
            builder.OpenElement(217, "input");
            builder.AddAttribute(218, "id", "compositionOverrideReason");
            builder.AddAttribute(219, "value", _overrideReason);
            // Updates on every keystroke; the reason is only read when Next reconciles the
            // accrual.
            builder.AddAttribute(220, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _overrideReason = e.Value?.ToString()));
            builder.AddAttribute(221, "placeholder", "CA/portal correction reference");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(223, "label");
            builder.AddAttribute(224, "class", "ackrow");
            builder.OpenElement(225, "input");
            builder.AddAttribute(226, "type", "checkbox");
            builder.AddAttribute(227, "checked", _liabilityReviewed);
            // A checkbox onchange carries a bool, so the cast reads the new checked state
            // directly.
            builder.AddAttribute(228, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _liabilityReviewed = (bool)e.Value!));
            builder.CloseElement();
            builder.AddMarkupContent(230, "<span>I checked the category, turnover and CGST/SGST against the registration and CA/portal working.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(232, "<div class=\"wnote\">Moving to the lock step posts only the difference between provisional invoice accrual and the confirmed quarter liability. It never changes customer bills.</div>");
        }

        // Creates the package for the current period; the result decides whether _downloaded is
        // set, which step 3 requires before moving on.
        builder.OpenElement(233, "button");
        builder.AddAttribute(234, "id", "gstFilingFiles");
        builder.AddAttribute(235, "class", "bigbtn");
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFiles));
        builder.AddAttribute(237, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ButtonKey));
        // Stops keydown at the button so the root OnKey does not also handle it; otherwise Enter
        // would both click the button and call Next, acting twice.
        builder.AddEventStopPropagationAttribute(238, "onkeydown", true);
        builder.AddMarkupContent(239, "<span>⬇</span> ");
        builder.AddContent(240, IsComposition ? "Create CMP-08 review workbook" : "Create GST review package");
        builder.CloseElement();

        // Shown only after a successful export; it is cleared whenever the period or registration
        // changes.
        if (_downloaded)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "wnote good");
            builder.AddContent(243, IsComposition
                ? "CMP-08 working is ready. Reconcile and confirm it before portal filing."
                : L("GstOffline_ReviewReady"));
            builder.CloseElement();
        }

        // Numbered portal instructions; the wording branches between GSTR-1 for a monthly regular
        // period and CMP-08 for a composition quarter.
        builder.OpenElement(244, "ol");
        builder.AddAttribute(245, "class", "portal");
        builder.OpenElement(246, "li");
        builder.OpenElement(247, "button");
        builder.AddAttribute(248, "id", "gstPortal");
        builder.AddAttribute(249, "class", "tb");
        builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPortal));
        builder.AddAttribute(251, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ButtonKey));
        builder.AddEventStopPropagationAttribute(252, "onkeydown", true);
        builder.AddMarkupContent(253, "Open gst.gov.in · GST पोर्टल खोलें");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(255, "li");
        builder.AddMarkupContent(256, "Returns Dashboard → pick ");
        builder.OpenElement(257, "b");
        builder.AddContent(258, PeriodLabel);
        builder.CloseElement();
        builder.AddMarkupContent(259, " → ");
        builder.AddContent(260, IsComposition ? "CMP-08" : "GSTR-1");
        builder.AddContent(261, ".");
        builder.CloseElement();
        // Regular-scheme portal steps use localised text from UiLocalizer plus a fixed
        // reconciliation reminder; composition gets its own two fixed lines.
        if (!IsComposition)
        {
            builder.OpenElement(262, "li");
            builder.AddContent(263, L("GstOffline_PortalStep"));
            builder.CloseElement();
            builder.AddMarkupContent(265, "<li>Reconcile GSTR-3B with portal data and GSTR-2B before entering figures.</li>");
        }
        else
        {
            builder.AddMarkupContent(266, "<li>Confirm the registered category, included turnover and final CGST/SGST with your CA/GST practitioner.</li>");
            builder.AddMarkupContent(267, "<li>Compare the workbook with portal records before entering CMP-08 figures. GSTR-4 remains annual.</li>");
        }
        builder.AddMarkupContent(268, "<li>Check both summaries, then submit and file with OTP/EVC.</li>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Step 4 body: document counts up to the period end, the current lock, a warning if the lock
    /// is already later, and the filing acknowledgement checkbox.
    /// </summary>
    private void RenderLockStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(269, "div");
        builder.AddAttribute(270, "class", "wstep");
        builder.OpenElement(271, "h2");
        builder.AddContent(272, "Lock the ");
        builder.AddContent(273, IsComposition ? "quarter" : "month");
        builder.CloseElement();
        builder.AddMarkupContent(275, "<p class=\"lead\">Once you have filed on the portal, lock this period so nobody edits a bill whose GST is already filed. You can still view and print everything — only changes are blocked.</p>");

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "lockcard");
        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "lrow");
        builder.AddMarkupContent(280, "<span>Sales bills</span>");
        builder.OpenElement(281, "b");
        // Counts come from _counts, filled when Next entered this step; they stay as they were if
        // documents change afterwards.
        builder.AddContent(282, _counts.Sales);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(284, "div");
        builder.AddAttribute(285, "class", "lrow");
        builder.AddMarkupContent(286, "<span>Purchase bills</span>");
        builder.OpenElement(287, "b");
        builder.AddContent(288, _counts.Purchases);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "lrow");
        builder.AddMarkupContent(292, "<span>Returns (credit/debit notes)</span>");
        builder.OpenElement(293, "b");
        builder.AddContent(294, _counts.Returns);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "lrow");
        builder.AddMarkupContent(298, "<span>Vouchers</span>");
        builder.OpenElement(299, "b");
        builder.AddContent(300, _counts.Vouchers);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "lrow total");
        builder.AddMarkupContent(304, "<span>Freeze everything up to</span>");
        builder.OpenElement(305, "b");
        builder.AddContent(306, _to.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shows any existing lock, whether it is earlier or later than this period.
        if (_currentLock is { } lockedUpto)
        {
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "wnote");
            builder.AddContent(309, "Books are currently locked up to ");
            builder.OpenElement(310, "b");
            builder.AddContent(311, lockedUpto.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.AddContent(312, ".");
            builder.CloseElement();
        }
        // A later lock makes LockIsAhead true, which disables the button and makes LockMonth
        // return early, so filing never pulls the lock date back.
        if (_currentLock is { } laterLock && laterLock > _to)
        {
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "wwarn");
            builder.AddContent(315, "Books are already locked through ");
            builder.OpenElement(316, "b");
            builder.AddContent(317, laterLock.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.AddContent(318, ". Filing cannot move the lock backwards. Use the separate Unlock Books action only after review.");
            builder.CloseElement();
        }

        // Ticking this sets _filedAck, which enables the lock button and lets Enter trigger the
        // lock.
        builder.OpenElement(319, "label");
        builder.AddAttribute(320, "class", "ackrow");
        builder.OpenElement(321, "input");
        builder.AddAttribute(322, "type", "checkbox");
        builder.AddAttribute(323, "checked", _filedAck);
        builder.AddAttribute(324, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _filedAck = (bool)e.Value!));
        builder.CloseElement();
        builder.AddMarkupContent(326, "<span>I have reviewed the working and filed all required returns for every GST registration through this period. Locking applies to all shop documents, not just this registration.</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Footer keys: Back or Home, then Next on steps 1 to 3 or the lock button on step 4.
    /// </summary>
    private void RenderKeys(RenderTreeBuilder builder)
    {
        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "keys");
        builder.OpenElement(330, "button");
        builder.AddAttribute(331, "id", "gstBack");
        builder.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(333, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ButtonKey));
        // Propagation stopped so Enter or Escape on this button is not handled a second time by
        // the root OnKey; ButtonKey covers Escape instead.
        builder.AddEventStopPropagationAttribute(334, "onkeydown", true);
        builder.AddMarkupContent(335, "<kbd>Esc</kbd> ");
        builder.AddContent(336, _step == 1 ? "Home · होम" : "Back · पीछे");
        builder.CloseElement();
        builder.AddMarkupContent(337, "<span class=\"sp\"></span>");
        // Step 4 replaces Next with the lock action.
        if (_step < 4)
        {
            builder.OpenElement(338, "button");
            builder.AddAttribute(339, "class", "hot primary");
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            builder.AddAttribute(341, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ButtonKey));
            builder.AddEventStopPropagationAttribute(342, "onkeydown", true);
            builder.AddContent(343, NextLabel);
            builder.AddContent(344, " ");
            builder.AddMarkupContent(345, "<kbd>Enter</kbd>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(346, "button");
            builder.AddAttribute(347, "class", "hot primary");
            builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LockMonth));
            builder.AddAttribute(349, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ButtonKey));
            builder.AddEventStopPropagationAttribute(350, "onkeydown", true);
            // Mirrors the guards at the top of LockMonth; Enter at the root bypasses a disabled
            // button, which is why LockMonth checks them again.
            builder.AddAttribute(351, "disabled", !_filedAck || _locking || LockIsAhead);
            builder.AddMarkupContent(352, "<span>🔒</span> Lock ");
            builder.AddContent(353, PeriodLabel);
            builder.AddContent(354, " ");
            builder.AddMarkupContent(355, "<kbd>Enter</kbd>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The chosen month is the <b>return month</b> — in GSTR-1 filings the month you're
    /// filing, which is normally the month just ended, not the current one.</summary>
    private void SetPeriod(int year, int month)
    {
        // Month periods start on the 1st; for example, month 2 gives the 1st of February.
        _from = new DateTime(year, month, 1);
        // First day of the next month minus one day gives the last day, so February ends on the
        // 28th or 29th as the calendar gives, and December rolls into January before stepping
        // back.
        _to = _from.AddMonths(1).AddDays(-1);
    }
    /// <summary>
    /// Bumped whenever the month is reset by code, to rebuild the month input through its key.
    /// </summary>
    private int _monthInputVersion;
    /// <summary>
    /// Handles the month input: a value of the form yyyy-MM gets "-01" appended and is parsed as
    /// the first day of that month.
    /// </summary>
    private void MonthChanged(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        // Empty or unparseable input is ignored, leaving the current period and flags as they
        // were.
        if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value + "-01", out var d)) return;
        // Both sides are first-of-month dates, so the last completed month itself passes and only
        // a later month is rejected.
        if (d.Date > LastCompletedMonth)
        {
            // A future/current month cannot be already returned. Prevent the common
            // "file early" mistake even if a browser bypasses the calendar constraint.
            _month = LastCompletedMonthValue;
            // Forces the input to re-render with the reset value (see the key on the month input).
            _monthInputVersion++;
            SetPeriod(LastCompletedMonth.Year, LastCompletedMonth.Month);
            _filedAck = false; _downloaded = false;
            ResetCompositionReview();
            _notify = "This month is not complete yet. Choose an earlier month. · यह महीना अभी पूरा नहीं हुआ है। पिछला महीना चुनें।";
            return;
        }
        // A valid earlier month becomes the period, and any progress tied to the old period is
        // cleared.
        _month = value;
        SetPeriod(d.Year, d.Month);
        _filedAck = false; _downloaded = false;
        ResetCompositionReview();
        _notify = null;
    }
    /// <summary>
    /// Quarters are three months from the given start; a start on the 1st of April ends on the 30th
    /// of June.
    /// </summary>
    private void SetQuarter(DateTime start)
    {
        _from = start.Date; _to = start.AddMonths(3).AddDays(-1).Date;
    }
    /// <summary>
    /// Handles the quarter select, whose option values are quarter start dates in yyyy-MM-dd.
    /// </summary>
    private void QuarterChanged(ChangeEventArgs e)
    {
        // Exact invariant parsing matches the option format; anything else is ignored.
        if (!DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return;
        SetQuarter(start); _filedAck = false; _downloaded = false;
        ResetCompositionReview(); _notify = null;
    }

    /// <summary>
    /// Moves forward one step after the registration and completed-period checks; each case either
    /// advances _step or sets _notify and stays where it is.
    /// </summary>
    private void Next()
    {
        _notify = null; _okMsg = null;
        // These run before every step change, so a registration or clock change since the last
        // step is caught here.
        if (!EnsureRegisteredScheme()) return;
        // EnsureCompletedPeriod can itself send the wizard back to step 1 with a reset period.
        if (!EnsureCompletedPeriod()) return;
        try
        {
            switch (_step)
            {
                // Checks run on leaving step 1, so step 2 always opens with fresh results.
                case 1: RunChecks(); _step = 2; break;
                case 2:
                    // Any flagged check keeps the owner on step 2 with a message.
                    if (_issues > 0)
                    {
                        _notify = "Resolve every pre-filing warning before creating GST files."; break;
                    }
                    // Loads the working each time step 3 is entered from step 2, resetting the
                    // confirmed amounts to the calculated ones and clearing the review flags.
                    if (IsComposition) LoadCompositionWorking();
                    _step = 3; break;
                case 3:
                    // Files must have been created for the current period before the lock step.
                    if (!_downloaded)
                    { _notify = "Create and review the filing package before continuing."; break; }
                    // Composition periods also need the review checkbox ticked.
                    if (IsComposition && !_liabilityReviewed)
                    { _notify = "Confirm that you reviewed the Composition category, turnover and liability."; break; }
                    // Reconciliation runs once per confirmed pair of amounts; SetConfirmed and
                    // LoadCompositionWorking clear the flag, so changed amounts are posted again.
                    if (IsComposition && !_accrualReconciled)
                    {
                        // Posts the gap between invoice accrual and the confirmed liability for
                        // this period and registration, using the override reason when the amounts
                        // differ from the calculation.
                        var accrual = Filing.ReconcileCompositionAccrual(
                            _from, _to, _confirmedCgst, _confirmedSgst, _overrideReason, _filingIdentity);
                        if (!accrual.Success) { _notify = accrual.Error; break; }
                        // Set so that going back from the lock step and then forward again does
                        // not reconcile a second time.
                        _accrualReconciled = true;
                    }
                    // Only the period end is passed, matching the lock, which freezes everything
                    // up to _to.
                    _counts = Filing.CountDocumentsUpTo(_to);
                    // Re-read here so the lock notes and LockIsAhead use the company's current
                    // lock date.
                    _currentLock = Session.CurrentCompany?.BooksLockedUpto;
                    _step = 4; break;
            }
        }
        catch (Exception ex) { _notify = UI.Common.UiErrorReporter.Report(ex, "Could not continue"); }
    }

    /// <summary>
    /// Steps back one page; on step 1 it leaves the wizard through the host instead.
    /// </summary>
    private void Back()
    {
        // Going back keeps the period, checks, download state and composition inputs.
        if (_step > 1) { _step--; _notify = null; _okMsg = null; }
        else Host.RequestNavigate("home");
    }

    /// <summary>
    /// Blocking or error text; null hides the alert.
    /// </summary>
    private string? _notify;
    /// <summary>
    /// Success text; null hides the status banner.
    /// </summary>
    private string? _okMsg;

    /// <summary>Runs the checks and loads anything that still has to be posted as GST credit reversal.</summary>
    private void RunChecks()
    {
        // Checks are scoped to the registration, so a firm with two registrations checks only the
        // bills under the chosen one.
        _checks = Filing.PreFilingChecks(_from, _to, _filingIdentity);
        // Counts the checks that failed; this is the number that gates Next and CreateFiles.
        _issues = _checks.Count(c => c.Ok == false);
        // Composition filing gets an empty list and no reversal panel; regular filing looks up
        // pending rows for this period and GSTIN.
        _pendingItc = IsComposition ? [] : Itc.PendingForReturn(
            _from, _to, _filingIdentity?.Gstin);
        // Decides between the confirm button and the show-your-CA note.
        _itcCanPost = Itc.CanConfirmForReturn();
    }

    /// <summary>One button posts every reversal the owner confirmed. Estimated amounts are
    /// flagged by the service, and we ask once more before posting them.</summary>
    private async Task ConfirmItc()
    {
        // Clears the previous error; _okMsg is replaced on success.
        _notify = null;
        try
        {
            // Only estimated rows trigger the extra question; exact amounts post without it.
            var estimated = _pendingItc.Where(r => r.IsEstimated).ToList();
            // Uses the browser's confirm dialog, which returns false on Cancel, and posting then
            // stops with nothing changed.
            if (estimated.Count > 0 && !await JS.InvokeAsync<bool>("confirm",
                $"{estimated.Count} GST credit amount(s) are estimated. Check them against your purchase records before posting. Have you checked them?"))
                return;

            // Posts every pending row by id against the return month taken from the period end as
            // yyyy-MM.
            var result = Itc.ConfirmForReturn(_pendingItc.Select(r => r.Id).ToList(), _to.ToString("yyyy-MM"));
            // On failure the checks and pending list are reloaded so the panel reflects whatever
            // the service now holds.
            if (!result.Success) { _notify = result.Error; RunChecks(); return; }
            // result.Value is used as the number of reversed removals in the message; when posting
            // cannot happen on this device the message says it is syncing instead.
            _okMsg = Itc.CanPostHere()
                ? $"GST credit reversed for {result.Value} stock removal(s) in this return."
                : "GST credit confirmation is syncing. It will appear here when finished.";
            // Reloading after success refreshes the checks and the pending list.
            RunChecks();
        }
        catch (Exception ex) { _notify = UI.Common.UiErrorReporter.Report(ex, "Could not confirm the GST credit reversal"); }
    }

    /// <summary>Create the JSON + Excel review package through the host's export.</summary>
    private void CreateFiles()
    {
        // Clears old errors; _downloaded keeps its previous value until the export result replaces
        // it.
        _notify = null;
        // Same registration and completed-period checks as Next, because this button can be used
        // without passing through Next again.
        if (!EnsureRegisteredScheme()) return;
        if (!EnsureCompletedPeriod()) return;
        try
        {
            // This is the last filing action; check again so returning to the period step
            // cannot leave an invalidated file as the default selection.
            _checks = Filing.PreFilingChecks(_from, _to, _filingIdentity);
            _issues = _checks.Count(c => !c.Ok);
            if (_issues > 0)
            {
                _notify = "GST files were not created. Go back and resolve every pre-filing warning.";
                return;
            }
            // Covers reaching step 3 without a loaded working; an existing working is kept, along
            // with any amounts already confirmed.
            if (IsComposition && _compositionWorking is null) LoadCompositionWorking();
            // The filter string picks the composition or the regular package; _downloaded becomes
            // whatever TryExport returns, so a failed export clears a previous success.
            _downloaded = Host.TryExport(new SalesExportRequest(
                _from, _to, null, IsComposition ? "composition-filing-package" : "gst-filing-package",
                GstIdentity: _filingIdentity));
        }
        catch (Exception ex) { _notify = UI.Common.UiErrorReporter.Report(ex, "Could not create GST files"); }
    }

    /// <summary>
    /// Navigation is left to the host under the "gst-portal" route.
    /// </summary>
    private void OpenPortal() => Host.RequestNavigate("gst-portal");

    // --- Lock -------------------------------------------------------------------

    private bool LockIsAhead => _currentLock is { } heldUpto && heldUpto > _to;

    /// <summary>
    /// Locks all company books up to _to after the owner confirmed filing, then records the lock in
    /// the audit log.
    /// </summary>
    private void LockMonth()
    {
        // Guards repeated from the button's disabled state, because the Enter shortcut reaches
        // this method directly.
        if (_locking || !_filedAck) return;
        // A lock already past this period is never moved back from here.
        if (LockIsAhead) return;
        if (!EnsureRegisteredScheme()) return;
        if (!EnsureCompletedPeriod()) return;
        // The session company is needed both for its id and to update its lock date in place.
        var c = Session.CurrentCompany;
        if (c is null) { _notify = "No active company."; return; }
        // Cleared in finally, so a failed or throwing call lets the owner try again.
        _locking = true;
        try
        {
            // The new lock date is the period end; a failed result shows its error and leaves both
            // the session and the audit log untouched.
            var r = Companies.SetBooksLock(c.Id, _to);
            if (!r.Success) { _notify = r.Error; return; }
            // Updating the session company and _currentLock lets the lock notes and LockIsAhead
            // reflect the new lock without reloading.
            c.BooksLockedUpto = _to; _currentLock = _to;
            // The audit entry is keyed by the period: a monthly return uses the invariant
            // "MMM-yyyy" of _from, a quarter uses its start and end as yyyyMMdd joined by a dash.
            Audit.Log(IsComposition ? "CompositionGstFiled" : "GstFiled", "FinancialYear",
                IsComposition ? $"{_from:yyyyMMdd}-{_to:yyyyMMdd}" : _from.ToString("MMM-yyyy", CultureInfo.InvariantCulture),
                $"books locked till {_to:dd-MM-yyyy}");
            // Step 4 stays open after locking and shows the result as a success banner.
            _okMsg = "🔒 " + PeriodLabel + " is locked. Filed documents in this period can no longer be changed.";
        }
        catch (Exception ex) { _notify = UI.Common.UiErrorReporter.Report(ex, "Could not lock"); }
        finally { _locking = false; }
    }

    // --- View model -------------------------------------------------------------

    /// <summary>The GST registration being filed.</summary>
    private Meltedex.Billing.Services.GstFilingIdentity? _filingIdentity;
    /// <summary>
    /// Rebuilt from the current company on every access; no company gives an empty list.
    /// </summary>
    private IReadOnlyList<Meltedex.Billing.Services.GstFilingIdentity> FilingChoices =>
        Session.CurrentCompany is { } c ? Meltedex.Billing.Services.GstFilingIdentity.Choices(c) : Array.Empty<Meltedex.Billing.Services.GstFilingIdentity>();
    /// <summary>
    /// Empty when nothing is selected, so the select shows no matching option.
    /// </summary>
    private string IdentityValue => _filingIdentity?.Label ?? "";
    /// <summary>
    /// Null or any non-composition scheme counts as monthly filing for layout and period choice.
    /// </summary>
    private bool IsComposition => _filingIdentity?.Scheme == GstScheme.Composition;
    /// <summary>
    /// Handles the registration select; the period resets to the default for the new scheme and all
    /// review progress is cleared.
    /// </summary>
    private void IdentityChanged(ChangeEventArgs e)
    {
        // Matched by label; a value with no match leaves the identity null, and the Ensure checks
        // then block every later step.
        _filingIdentity = FilingChoices.FirstOrDefault(x => x.Label == e.Value?.ToString());
        // Regular returns default to last month; a composition statement is quarterly.
        if (IsComposition) SetQuarter(LastCompletedQuarterStart);
        else SetPeriod(LastCompletedMonth.Year, LastCompletedMonth.Month);
        // The month input is reset even when switching to composition, so switching back shows the
        // default month.
        _month = LastCompletedMonthValue;
        _filedAck = false; _downloaded = false; _notify = null; ResetCompositionReview();
    }

    /// <summary>
    /// A month shows as "MMM yyyy"; a quarter shows its first and last months joined by a dash.
    /// </summary>
    private string PeriodLabel => IsComposition
        ? $"{_from:MMM yyyy} – {_to:MMM yyyy}"
        : _from.ToString("MMM yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Must use the same yyyy-MM-dd format as CompletedQuarters so the select can find the current
    /// quarter.
    /// </summary>
    private string QuarterValue => _from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Computed from today on each access: any day in March gives the 1st of February, and any day
    /// in January gives the 1st of December of the previous year.
    /// </summary>
    private static DateTime LastCompletedMonth => new(DateTime.Today.AddMonths(-1).Year, DateTime.Today.AddMonths(-1).Month, 1);
    private static string LastCompletedMonthValue => LastCompletedMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Start of the calendar quarter before the current one.
    /// </summary>
    private static DateTime LastCompletedQuarterStart
    {
        // Today in November: (11 - 1) / 3 * 3 + 1 = 10, so the current quarter starts on the 1st
        // of October, and three months back gives the 1st of July. In January the same steps give
        // the 1st of October of the previous year.
        get { var q = new DateTime(DateTime.Today.Year, ((DateTime.Today.Month - 1) / 3) * 3 + 1, 1); return q.AddMonths(-3); }
    }
    /// <summary>
    /// Eight completed quarters, each three months before the last; the label numbers quarters from
    /// January, so a start in April reads "Q2".
    /// </summary>
    private static IReadOnlyList<(string Value, string Label)> CompletedQuarters =>
        Enumerable.Range(0, 8).Select(offset => LastCompletedQuarterStart.AddMonths(-3 * offset)).Select(start =>
            (start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
             $"Q{((start.Month - 1) / 3) + 1} · {start:dd MMM yyyy} – {start.AddMonths(3).AddDays(-1):dd MMM yyyy}")).ToList();
    /// <summary>
    /// Button text for Next on steps 1 to 3; step 4 shows the lock button instead.
    /// </summary>
    private string NextLabel => _step switch { 1 => "Run checks", 2 => "Get the file", _ => "Lock step" };

    /// <summary>
    /// Step rail captions, with the same fall-through to Lock as the body switch.
    /// </summary>
    private static string StepName(int s) => s switch { 1 => "Period", 2 => "Checks", 3 => "Download", _ => "Lock" };
    /// <summary>
    /// Looks up a bilingual string for the given key, using "File GST" as the second argument.
    /// </summary>
    private static string L(string key) => UI.Common.UiLocalizer.Bilingual(key, "File GST");

    // --- Keyboard ---------------------------------------------------------------

    private void ButtonKey(KeyboardEventArgs e)
    {
        // Keydown stops at the buttons, so Escape is handled here as well.
        if (e.Key == "Escape") Back();
    }

    /// <remarks>Page-wide shortcuts: Escape goes back, Enter moves on or locks once the
    /// filing is acknowledged.</remarks>
    private void OnKey(KeyboardEventArgs e)
    {
        // Escape always goes back, or home on step 1.
        if (e.Key == "Escape")
        { Back(); return; }
        // Enter either advances or, on the last step, locks once the filing is acknowledged.
        if (e.Key == "Enter")
        {
            // The acknowledgement check here only saves a call; LockMonth repeats it together with
            // its other guards.
            if (_step < 4) Next();
            else if (_filedAck) LockMonth();
        }
    }

    /// <summary>
    /// Calls a JavaScript function on the page to switch the colour theme.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    /// <summary>
    /// Returns true when the period has started no later than the last completed month; otherwise
    /// it resets the wizard to step 1 and returns false.
    /// </summary>
    private bool EnsureCompletedPeriod()
    {
        // Compares the period start with the first day of the last completed month, so the last
        // completed month itself passes.
        if (_from <= LastCompletedMonth) return true;
        // Returning to step 1 and clearing the download, acknowledgement and composition review
        // means the whole flow must be repeated for the reset period.
        _step = 1;
        _month = LastCompletedMonthValue;
        _monthInputVersion++;
        SetPeriod(LastCompletedMonth.Year, LastCompletedMonth.Month);
        _filedAck = false;
        _downloaded = false;
        ResetCompositionReview();
        _notify = "Current or future months cannot be filed yet. · चालू या आने वाला महीना अभी नहीं भरा जा सकता।";
        return false;
    }
    /// <summary>
    /// Only the regular and composition schemes may file; a null identity or any other scheme is
    /// refused with a message.
    /// </summary>
    private bool EnsureRegisteredScheme()
    {
        // The pattern match handles a null identity, because the scheme is then null and matches
        // neither value.
        if (_filingIdentity?.Scheme is GstScheme.Regular or GstScheme.Composition) return true;
        _notify = "This firm is not GST-registered, so no GST return file is required.";
        return false;
    }

    // --- Composition review --------------------------------------------

    private CompositionFilingWorking? _compositionWorking;
    /// <summary>
    /// _liabilityReviewed mirrors the review checkbox; _accrualReconciled records that the current
    /// confirmed amounts have been posted.
    /// </summary>
    private bool _liabilityReviewed, _accrualReconciled;
    /// <summary>
    /// Confirmed liability per tax head, prefilled with the calculated amounts and never below zero
    /// after SetConfirmed.
    /// </summary>
    private decimal _confirmedCgst, _confirmedSgst;
    /// <summary>
    /// Sent with the reconciliation call; null when nothing has been entered.
    /// </summary>
    private string? _overrideReason;
    /// <summary>
    /// Drops the loaded working and review state, so step 3 reloads it for the new period; the
    /// confirmed amounts are left as they are until the next load.
    /// </summary>
    private void ResetCompositionReview()
    {
        _compositionWorking = null; _liabilityReviewed = _accrualReconciled = false; _overrideReason = null;
    }
    /// <summary>Rupee amount with Indian digit grouping.</summary>
    private static string Money(decimal value) =>
        (value < 0 ? "-₹" : "₹") + Math.Abs(value).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Fetches the quarter working for this period and registration and starts a fresh review from
    /// the calculated amounts.
    /// </summary>
    private void LoadCompositionWorking()
    {
        // Any exception is left to the caller, Next or CreateFiles, which reports it.
        _compositionWorking = Filing.CompositionWorking(_from, _to, _filingIdentity);
        // Prefilled with the calculated amounts, so confirming without edits matches the working
        // and needs no override reason on screen.
        _confirmedCgst = _compositionWorking.CalculatedCgst;
        _confirmedSgst = _compositionWorking.CalculatedSgst;
        _overrideReason = null;
        _liabilityReviewed = _accrualReconciled = false;
    }
    /// <summary>
    /// Parses one confirmed amount typed by the owner; cgst chooses which field it sets.
    /// </summary>
    private void SetConfirmed(ChangeEventArgs e, bool cgst)
    {
        // Invariant culture with NumberStyles.Number, so "1,234.50" reads as 1234.50; blank,
        // unparseable or negative input becomes zero.
        if (!decimal.TryParse(e.Value?.ToString(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var amount) || amount < 0) amount = 0;
        if (cgst) _confirmedCgst = amount; else _confirmedSgst = amount;
        // Any edit means the new pair must be reconciled again before the lock step.
        _accrualReconciled = false;
    }
}
