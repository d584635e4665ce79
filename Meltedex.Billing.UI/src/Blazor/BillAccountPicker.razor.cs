/*
 * Lets the user choose which payment account a bill shows, or simply names that account. The
 * parent passes in the account set and the current id. Changes go back through SelectedIdChanged,
 * so the parent can bind SelectedId two-way, and this component keeps no selection of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The per-bill destination-account selector rendered on print/export/share toolbars.
/// Hidden entirely when the account set has fewer than two entries.
/// <para>When the choice is offered and no <see cref="FixedName"/> is given, this renders a
/// dropdown bound two-way to <see cref="SelectedId"/>; the caller owns the actual value.</para>
/// <para>Otherwise it renders a single read-only label: <see cref="FixedName"/>, or the
/// default account's name.</para></summary>
public class BillAccountPicker : ComponentBase
{
    [Parameter, EditorRequired] public string Id { get; set; } = "";
    [Parameter, EditorRequired] public BillAccountChoice Choice { get; set; } = BillAccountChoice.None;
    [Parameter] public string? SelectedId { get; set; }
    [Parameter] public EventCallback<string?> SelectedIdChanged { get; set; }

    /// <summary>When set, shown as a fixed label instead of the dropdown.</summary>
    [Parameter] public string? FixedName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With zero or one account nothing at all is rendered, not even the label.
        if (Choice.Accounts.Count <= 1) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "billacct");
        builder.AddAttribute(2, "aria-label", "Bank and UPI printed on this bill");
        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "billacct-label");
        // The same Id goes on whichever control is rendered, so the label points at the dropdown
        // or at the fixed span.
        builder.AddAttribute(5, "for", Id);
        builder.AddContent(6, UiLocalizer.Bilingual("BillAccount_Label", null));
        builder.CloseElement();

        // A FixedName overrides an offered choice and forces the read-only label.
        if (Choice.Offered && FixedName == null)
        {
            builder.OpenElement(7, "select");
            builder.AddAttribute(8, "id", Id);
            builder.AddAttribute(9, "class", "billacct-select");
            // A null selection is sent to the select as an empty value.
            builder.AddAttribute(10, "value", SelectedId ?? "");
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Changed));
            foreach (PaymentAccount acct in Choice.Accounts)
            {
                builder.OpenElement(12, "option");
                builder.AddAttribute(13, "value", acct.Id);
                builder.AddContent(14, acct.DisplayName);
                // Only the default account gets the localized suffix after its name.
                builder.AddContent(15, acct.IsDefault ? " · " + UiLocalizer.Bilingual("BillAccount_DefaultSuffix", null) : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "billacct-fixed");
            builder.AddAttribute(18, "id", Id);
            // The fallback order is FixedName, then the default account's name, then the literal
            // "None".
            builder.AddContent(19, FixedName ?? Choice.Default?.DisplayName ?? "None");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private Task Changed(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        // An empty value reaches the parent as null, so choosing nothing and having no selection
        // look the same to the caller.
        return SelectedIdChanged.InvokeAsync(string.IsNullOrEmpty(v) ? null : v);
    }
}
