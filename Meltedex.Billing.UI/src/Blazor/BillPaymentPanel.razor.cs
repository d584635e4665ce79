/*
 * Holds only parameters and small helpers and keeps no state of its own. The parent passes Mode,
 * IsCredit and IsSplit, which decide which button looks active. Clicks are reported back through
 * OnModeSelected and OnSplit, and the look changes only when the parent passes new values. The UPI
 * account uses the UpiBankId and UpiBankIdChanged pair for two-way binding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The payment widget: Cash / UPI / Card / Credit, the UPI account row, and the explicit
/// Split control.
/// </summary>
public partial class BillPaymentPanel : ComponentBase
{
    [Parameter] public PaymentMode Mode { get; set; }
    [Parameter] public bool IsCredit { get; set; }
    /// <summary>
    /// IsSplit outranks IsCredit and Mode: while it is on, no mode button and not the credit button
    /// is highlighted.
    /// </summary>
    [Parameter] public bool IsSplit { get; set; }
    [Parameter] public bool CreditDisabled { get; set; }

    /// <summary>
    /// Also prefixes the UPI select's id as SplitButtonId + "Bank", so the label's for attribute
    /// matches only if this is unique per panel.
    /// </summary>
    [Parameter, EditorRequired] public string SplitButtonId { get; set; } = "";
    [Parameter] public bool ShowSplit { get; set; } = true;
    /// <summary>
    /// Shown in the split button text only while IsSplit is on.
    /// </summary>
    [Parameter] public int SplitPartCount { get; set; }
    [Parameter] public string? SplitDetail { get; set; }

    [Parameter] public EventCallback<PaymentMode> OnModeSelected { get; set; }
    [Parameter] public EventCallback OnSplit { get; set; }

    /// <summary>Defaults to the bilingual "Payment" heading - the parents may pass theirs.</summary>
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Hint { get; set; }

    /// <summary>Drawn in the head in place of the split button when <see cref="ShowSplit"/> is off.</summary>
    [Parameter] public RenderFragment? HeadEnd { get; set; }

    /// <summary>
    /// Replaces the bilingual Credit label; the parents pass their own word with
    /// <see cref="CreditDisabled"/>, which is enforced rather than shown.
    /// </summary>
    [Parameter] public string? CreditLabel { get; set; }

    /// <summary>
    /// Whether the UPI account row is drawn. It is an explicit parameter rather than read off
    /// <see cref="Mode"/>, because UPI may be one part of a split.
    /// </summary>
    [Parameter] public bool UsesUpi { get; set; }

    /// <summary>
    /// The account the whole receipt lands in, for a mode that takes no account of its own.
    /// Rendered read-only, and only when there is no <see cref="UpiBanks"/> list.
    /// </summary>
    [Parameter] public string? UpiInto { get; set; }

    /// <summary>
    /// The UPI accounts to choose from. Where there is more than one, a list is shown;
    /// a single account is shown read-only.
    /// </summary>
    [Parameter] public IReadOnlyList<UpiBank>? UpiBanks { get; set; }

    [Parameter] public int? UpiBankId { get; set; }
    [Parameter] public EventCallback<int?> UpiBankIdChanged { get; set; }

    /// <summary>
    /// Option values are LedgerId numbers, so "7" yields 7. A value that does not parse, such as an
    /// empty one, is passed on as null.
    /// </summary>
    private Task BankChanged(ChangeEventArgs e) =>
        UpiBankIdChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var v) ? v : null);

    /// <summary>
    /// The active look is one or the other, never both - a split or credit clears the modes'
    /// own.
    /// </summary>
    private string ModeClass(PaymentMode mode) =>
        IsSplit || IsCredit || Mode != mode ? "" : "on";

    /// <summary>
    /// IsCredit with no split gives "on credit". Turning split on drops it back to "credit".
    /// </summary>
    private string CreditClass => IsSplit || !IsCredit ? "credit" : "on credit";

    /// <summary>
    /// Only raises the callback and does not set Mode, so the highlight waits for the parent.
    /// </summary>
    private Task Select(PaymentMode mode) => OnModeSelected.InvokeAsync(mode);
}
