/*
 * Renders an editable form for a Party, writing each keystroke or selection straight into Model
 * and then notifying the parent through OnChanged. Every input handler passes through Changed and
 * Edit, so the model is updated before the parent hears about it. Text inputs are trimmed and
 * stored as null when blank, while numeric inputs fall back to 0 when they do not parse.
 * CustomerMobileRequired moves the phone field up next to the name and marks it required. Only one
 * of the two phone blocks is ever rendered, so the shared Phone id stays unique within an
 * instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Every party attribute, laid out once.
/// </summary>
public class PartyFields : ComponentBase
{
    /// <summary>
    /// The party being edited. The fields write straight into it.
    /// </summary>
    [Parameter, EditorRequired] public Party Model { get; set; } = null!;

    /// <summary>
    /// Prefix for the element ids these fields own, so two copies on one page
    /// keep distinct ids.
    /// </summary>
    [Parameter] public string IdPrefix { get; set; } = "pf";

    /// <summary>Locks the Customer/Supplier toggle.</summary>
    [Parameter] public bool TypeLocked { get; set; }

    /// <summary>Makes the mobile number required and the name optional.</summary>
    [Parameter] public bool CustomerMobileRequired { get; set; }

    /// <summary>Whether the opening balance field is shown.</summary>
    [Parameter] public bool ShowOpeningBalance { get; set; } = true;

    /// <summary>Tighter grid.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>Called after any field changes.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fgrid " + (Compact ? "compactpartyfields" : ""));

        builder.OpenElement(2, "div");
        // The name box spans wide only when neither the mobile-first layout nor Compact is in
        // effect.
        builder.AddAttribute(3, "class", "f party-name " + (CustomerMobileRequired || Compact ? "" : "wide"));
        builder.OpenElement(4, "label");
        builder.AddContent(5, "Name ");
        builder.AddMarkupContent(6, CustomerMobileRequired
            ? "<span class=\"hint\">(optional)</span>"
            : "<span class=\"req\">*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "id", Id("Name"));
        builder.AddAttribute(10, "autocomplete", "name");
        builder.AddAttribute(11, "value", Model.Name);
        // Name is the one text field not passed through Blank: clearing it stores an empty string
        // rather than null, and surrounding spaces are kept as typed.
        builder.AddAttribute(12, "oninput", Changed(e => Model.Name = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();

        if (CustomerMobileRequired)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "f party-phone");
            builder.AddMarkupContent(15, "<label>Mobile <span class=\"req\">*</span></label>\r\n      ");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "id", Id("Phone"));
            builder.AddAttribute(18, "inputmode", "tel");
            builder.AddAttribute(19, "autocomplete", "tel");
            // Adding the attribute with no value makes it present as a boolean attribute, so the
            // browser treats the box as required.
            builder.AddAttribute(20, "required");
            builder.AddAttribute(21, "aria-required", "true");
            builder.AddAttribute(22, "placeholder", "10-digit mobile number");
            builder.AddAttribute(23, "value", Model.Phone);
            builder.AddAttribute(24, "oninput", Changed(e => Model.Phone = Blank(e.Value?.ToString())));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n      ");
            builder.AddMarkupContent(26, "<span class=\"hint\">Used to identify this customer and send the bill.</span>");
            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "f party-type");
        builder.AddMarkupContent(29, "<label>Type</label>\r\n    ");
        builder.OpenElement(30, "select");
        // The select round-trips through the enum's integer value, so option values "0" and "1"
        // must stay in step with PartyType; picking Supplier parses "1" and casts it back.
        builder.AddAttribute(31, "value", (int)Model.PartyType);
        // When TypeLocked is false, Blazor leaves the disabled attribute out entirely rather than
        // writing disabled="false".
        builder.AddAttribute(32, "disabled", TypeLocked);
        builder.AddAttribute(33, "onchange", Changed(e => Model.PartyType = (PartyType)int.Parse(e.Value!.ToString()!)));
        builder.OpenElement(34, "option");
        builder.AddAttribute(35, "value", "0");
        builder.AddMarkupContent(36, "Customer · ग्राहक");
        builder.CloseElement();
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "1");
        builder.AddMarkupContent(39, "Supplier · सप्लायर");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n  ");

        TextField(builder, 41, "f party-gstin", "GSTIN", Model.Gstin, v => Model.Gstin = v,
            "Leave blank for an unregistered party.");
        builder.AddMarkupContent(42, "\r\n  ");
        TextField(builder, 43, "f party-pan", "PAN", Model.Pan, v => Model.Pan = v);
        builder.AddMarkupContent(44, "\r\n  ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "f party-state");
        builder.AddMarkupContent(47, "<label>State <span class=\"req\">*</span></label>\r\n    ");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "id", Id("State"));
        builder.AddAttribute(50, "value", Model.StateCode);
        // StateCode takes the chosen option's value string, which is the state's Code for every
        // real entry.
        builder.AddAttribute(51, "onchange", Changed(e => Model.StateCode = e.Value!.ToString()!));
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value");
        builder.AddMarkupContent(54, "— select —");
        builder.CloseElement();
        // All options reuse sequences 55 to 59. Repeated sequences inside a loop are allowed, and
        // because no key is set the entries are diffed by position.
        foreach (GstState state in GstStateCodes.All)
        {
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", state.Code);
            builder.AddContent(57, state.Code);
            builder.AddMarkupContent(58, " · ");
            builder.AddContent(59, state.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n    ");
        builder.AddMarkupContent(61, "<span class=\"hint\">Decides CGST/SGST vs IGST on every bill.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n\r\n  ");

        TextField(builder, 63, "f party-contact", "Contact person", Model.ContactPerson, v => Model.ContactPerson = v);

        // This is the optional phone box for the normal layout. Its sequence numbers differ from
        // those of the required block, so the diff keeps the two apart when the flag flips.
        if (!CustomerMobileRequired)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "f party-phone");
            builder.AddMarkupContent(66, "<label>Phone</label>\r\n      ");
            builder.OpenElement(67, "input");
            builder.AddAttribute(68, "id", Id("Phone"));
            builder.AddAttribute(69, "inputmode", "tel");
            builder.AddAttribute(70, "autocomplete", "tel");
            builder.AddAttribute(71, "value", Model.Phone);
            builder.AddAttribute(72, "oninput", Changed(e => Model.Phone = Blank(e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();
        }

        TextField(builder, 73, "f party-email", "Email", Model.Email, v => Model.Email = v);
        builder.AddMarkupContent(74, "\r\n  ");
        TextField(builder, 75, "f wide", "Address", Model.Address, v => Model.Address = v);
        builder.AddMarkupContent(76, "\r\n  ");
        TextField(builder, 77, "f", "City", Model.City, v => Model.City = v);
        builder.AddMarkupContent(78, "\r\n  ");
        TextField(builder, 79, "f", "Pincode", Model.Pincode, v => Model.Pincode = v);
        builder.AddMarkupContent(80, "\r\n\r\n  ");

        // Credit limit accepts two decimals and credit days only whole numbers, so "12.5" is
        // stored as 12.5 by Dec but as 0 by Int.
        NumberField(builder, 81, "Credit limit ₹", Model.CreditLimit, true, e => Model.CreditLimit = Dec(e));
        builder.AddMarkupContent(82, "\r\n  ");
        NumberField(builder, 83, "Credit days", Model.CreditDays, false, e => Model.CreditDays = Int(e));

        // Sequence 84 is fixed whether or not this renders, so hiding the field does not shift the
        // numbers of what follows.
        if (ShowOpeningBalance)
        {
            NumberField(builder, 84, "Opening balance ₹", Model.OpeningBalance, true, e => Model.OpeningBalance = Dec(e),
                "What they already owe / you owe them.");
        }

        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n");

        // The wholesale checkbox sits outside the grid, in its own row after it.
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "chkrow");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "checkbox");
        builder.AddAttribute(90, "id", Id("Wholesale"));
        builder.AddAttribute(91, "checked", Model.IsWholesale);
        // For a checkbox change Blazor delivers a bool in e.Value, so the cast stores ticked as
        // true and unticked as false.
        builder.AddAttribute(92, "onchange", Changed(e => Model.IsWholesale = (bool)e.Value!));
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n  ");
        builder.OpenElement(94, "label");
        // The label's for matches the checkbox id, so clicking the text toggles the box.
        builder.AddAttribute(95, "for", Id("Wholesale"));
        builder.AddAttribute(96, "style", "margin:0;font-weight:600");
        builder.AddContent(97, "Wholesale party ");
        builder.AddMarkupContent(98, "<span class=\"hint\">— gets wholesale tier pricing</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared builder for plain text inputs. Its region gives a private sequence space, so each
    /// caller needs only one outer number, and the hint's inner numbers stay fixed whether or not
    /// it is shown.
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string cssClass, string label,
        string? value, Action<string?> set, string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddMarkupContent(2, "<label>" + label + "</label>\r\n    ");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "value", value);
        builder.AddAttribute(5, "oninput", Changed(e => set(Blank(e.Value?.ToString()))));
        builder.CloseElement();
        if (hint != null)
        {
            builder.AddMarkupContent(6, "\r\n    ");
            builder.AddMarkupContent(7, "<span class=\"hint\">" + hint + "</span>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is taken as object so one helper can show both the decimal limit and balance and
    /// the integer days, while apply does the parsing chosen per field.
    /// </summary>
    private void NumberField(RenderTreeBuilder builder, int sequence, string label, object value,
        bool decimals, Action<ChangeEventArgs> apply, string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "f");
        builder.AddMarkupContent(2, "<label>" + label + "</label>\r\n    ");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "num");
        builder.AddAttribute(5, "inputmode", decimals ? "decimal" : "numeric");
        // data-min and data-decimals are written only as attributes; nothing in this component
        // reads them when parsing.
        builder.AddAttribute(6, "data-min", "0");
        if (decimals)
        {
            builder.AddAttribute(7, "data-decimals", "2");
        }
        builder.AddAttribute(8, "value", value);
        builder.AddAttribute(9, "oninput", Changed(apply));
        builder.CloseElement();
        if (hint != null)
        {
            builder.AddMarkupContent(10, "\r\n    ");
            builder.AddMarkupContent(11, "<span class=\"hint\">" + hint + "</span>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creating the callback with this as receiver makes Blazor re-render this component after each
    /// handler runs.
    /// </summary>
    private EventCallback<ChangeEventArgs> Changed(Action<ChangeEventArgs> apply) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            Edit(() => apply(e));
            return OnChanged.InvokeAsync();
        });

    // The ids this component owns, prefixed so that several instances on one
    // page cannot collide.
    private string Id(string field) => IdPrefix + field;

    /// <summary>
    /// The model is written first; Changed then returns OnChanged's task, so the handler completes
    /// only after the parent's callback finishes.
    /// </summary>
    private void Edit(Action apply)
    {
        apply();
    }

    /// <summary>
    /// Trims real text and turns null or whitespace-only input into null: "  Pune " becomes "Pune",
    /// "   " becomes null.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Anything decimal.TryParse rejects, including an empty box, becomes 0, so clearing the credit
    /// limit stores 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0;
    /// <summary>
    /// Same fallback as Dec, for whole numbers only: "abc" or "" gives 0.
    /// </summary>
    private static int Int(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out var i) ? i : 0;
}
