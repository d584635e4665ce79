/*
 * Renders a settings page that shows, for each field card, the allowed item-entry choices for the
 * current company's business type. Users with item edit permission can type and add new values or
 * remove unused custom ones. Choice data comes from the settings service through Reload, which
 * runs once on initialization and again after every successful add or remove. Draft text for each
 * card's input is kept per field key. Add and Remove set a message and a success flag, and the
 * next render shows them as a banner.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
namespace Meltedex.Billing.UI.Blazor;
#nullable disable

public class ItemEntryLists : ComponentBase
{
    /// <summary>
    /// Key names the field when calling the service, when looking up choices in _lists, when keying
    /// the draft dictionary and when building the input's element id; the other members are display
    /// text only.
    /// </summary>
    private sealed record FieldCard(string Key, string Title, string Hindi, string Help, string Placeholder, string AddHindi, string Empty);
    private static readonly FieldCard CategoryCard = new("Category", "Categories · Departments", "श्रेणियाँ", "The department / type (Medicines, OTC, Surgical…). Keep it separate from the dosage form.", "e.g. Diabetic Care", "नई श्रेणी", "No category is available yet.");
    private static readonly FieldCard DosageFormCard = new("DosageForm", "Dosage forms", "दवा का रूप", "How the medicine is taken — Tablet, Capsule, Syrup, Injection, Cream…", "e.g. Suppository", "नया रूप", "No dosage form is available yet.");
    private static readonly FieldCard UnitCard = new("Unit", "Loose / stock units", "इकाइयाँ", "The smallest unit kept in stock, such as TAB, PCS or KG.", "e.g. ROLL", "नई इकाई", "No unit is available yet.");
    private static readonly FieldCard PackCard = new("PackName", "Pack names", "पैक के नाम", "The full pack the shop buys or sells, such as Strip, Box or Carton.", "e.g. Tray", "नया पैक", "No pack name is available yet.");
    private static readonly FieldCard RackCard = new("RackLocation", "Rack / locations", "रैक / जगह", "Physical shelf or godown names used by this shop.", "e.g. Medicine Rack B", "नई जगह", "Add the shop's first rack/location.");

    /// <summary>
    /// Captured during rendering and focused once, after the first render.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Null until OnInitialized runs; rendering treats null as an empty list for every card.
    /// </summary>
    private ItemEntryChoiceLists _lists;
    /// <summary>
    /// Null hides the banner; once set, it stays until the next Add or Remove replaces it.
    /// </summary>
    private string _message;
    /// <summary>
    /// When true, the banner gets the optionok class alongside notify.
    /// </summary>
    private bool _messageOk;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ItemEntrySettingsService Settings { get; set; } = null!;

    /// <summary>
    /// A new array is built on each access; a pharmacy gets five cards with dosage forms second,
    /// and every other business type gets four.
    /// </summary>
    private FieldCard[] Fields => Biz == BusinessType.Pharmacy
        ? new[] { CategoryCard, DosageFormCard, UnitCard, PackCard, RackCard }
        : new[] { CategoryCard, UnitCard, PackCard, RackCard };
    /// <summary>
    /// With no current company this falls back to the enum's default value, so lists and card
    /// choice follow that type.
    /// </summary>
    private BusinessType Biz => Session.CurrentCompany?.BusinessType ?? default;
    /// <summary>
    /// Read on every use, so the render and the guards in Add and Remove always reflect the
    /// session's current permission.
    /// </summary>
    private bool CanEdit => Session.Can("Items", PermissionAction.Edit);

    /// <summary>
    /// Sequence numbers are fixed per call site and repeat across loop iterations; Blazor diffs by
    /// these numbers, so they must stay constant literals rather than being computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app entrylists");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddElementReferenceCapture(3, __value => { _root = __value; });
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "bar");
        __builder.OpenElement(6, "div");
        __builder.AddMarkupContent(7, "<h1>Item entry lists <span class=\"hi\">माल भरने की सूचियाँ</span></h1>\r\n      ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "barlead");
        __builder.AddContent(10, "Allowed choices for ");
        __builder.AddContent(11, Meltedex.Billing.UI.Common.UiBusinessLabels.Short(Biz));
        __builder.AddMarkupContent(12, ". New values are added here—not while making a bill.");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n    <span class=\"sp\"></span>\r\n    ");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "chip");
        __builder.AddContent(16, Meltedex.Billing.UI.Common.UiBusinessLabels.Short(Biz));
        __builder.CloseElement();
        if (!CanEdit)
        {
            __builder.AddMarkupContent(17, "<span class=\"chip\">View only · केवल देखें</span>");
        }
        __builder.OpenElement(18, "button");
        __builder.AddAttribute(19, "class", "tbtn");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        __builder.AddMarkupContent(21, "◐");
        __builder.CloseElement();
        __builder.CloseElement();
        if (_message != null)
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "notify " + (_messageOk ? "optionok" : ""));
            __builder.AddContent(24, _message);
            __builder.CloseElement();
        }
        __builder.OpenElement(25, "main");
        __builder.AddAttribute(26, "class", "entrylistgrid");
        foreach (var field in Fields)
        {
            // A card shows zero choices both when _lists is still null and when For returns null
            // for that key.
            var choices = _lists?.For(field.Key) ?? [];
            __builder.OpenElement(27, "section");
            __builder.AddAttribute(28, "class", "entrylistcard");
            __builder.AddAttribute(29, "data-field", field.Key);
            __builder.OpenElement(30, "header");
            __builder.OpenElement(31, "div");
            __builder.OpenElement(32, "h2");
            __builder.AddContent(33, field.Title);
            __builder.AddContent(34, " ");
            __builder.OpenElement(35, "span");
            __builder.AddContent(36, field.Hindi);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\r\n            ");
            __builder.OpenElement(38, "p");
            __builder.AddContent(39, field.Help);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n          ");
            __builder.OpenElement(41, "span");
            __builder.AddAttribute(42, "class", "count");
            __builder.AddContent(43, choices.Count);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\r\n\r\n        ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "entrychips");
            // For an empty list only this placeholder renders, because the loop below adds
            // nothing.
            if (choices.Count == 0)
            {
                __builder.OpenElement(47, "span");
                __builder.AddAttribute(48, "class", "emptychoice");
                __builder.AddContent(49, field.Empty);
                __builder.CloseElement();
            }
            foreach (var value in choices)
            {
                __builder.OpenElement(50, "span");
                __builder.AddAttribute(51, "class", "entrychip " + (value.IsCustom ? "custom" : ""));
                __builder.OpenElement(52, "b");
                __builder.AddAttribute(53, "data-i18n-business-data");
                __builder.AddContent(54, value.Value);
                __builder.CloseElement();
                // In use takes priority over custom, so a custom value that items already use
                // shows In use rather than Yours.
                var origin = Origin(value);
                if (origin != null)
                {
                    __builder.OpenElement(55, "small");
                    __builder.AddContent(56, origin);
                    __builder.CloseElement();
                }
                // Only unused custom values that are not built in can be removed, and only by
                // editors.
                if (CanEdit && value.IsCustom && !value.IsUsed && !value.IsBuiltIn)
                {
                    __builder.OpenElement(57, "button");
                    __builder.AddAttribute(58, "title", "Remove " + value.Value);
                    // The lambda captures this iteration's field and value, so each button removes
                    // its own chip's value.
                    __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Remove(field.Key, value.Value); }));
                    __builder.AddMarkupContent(60, "×");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (CanEdit)
            {
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "entryadd");
                __builder.OpenElement(63, "label");
                __builder.AddAttribute(64, "for", "option-" + field.Key);
                __builder.AddContent(65, "Add new ");
                __builder.OpenElement(66, "span");
                __builder.AddContent(67, field.AddHindi);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\r\n            ");
                __builder.OpenElement(69, "div");
                __builder.OpenElement(70, "input");
                __builder.AddAttribute(71, "id", "option-" + field.Key);
                // The box shows the stored draft; oninput writes each change back, and a
                // successful Add clears the draft so the box renders empty.
                __builder.AddAttribute(72, "value", NewValue(field.Key));
                __builder.AddAttribute(73, "placeholder", field.Placeholder);
                __builder.AddAttribute(74, "autocomplete", "off");
                __builder.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { SetNewValue(field.Key, e.Value?.ToString()); }));
                // Pressing Enter in the box adds the value the same way the Add button does.
                __builder.AddAttribute(76, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => { AddOnEnter(e, field.Key); }));
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\r\n              ");
                __builder.OpenElement(78, "button");
                __builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Add(field.Key); }));
                __builder.AddMarkupContent(80, "＋ Add ");
                __builder.AddMarkupContent(81, "<span>जोड़ें</span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Shown in place of the add form when the user lacks edit rights.
                __builder.AddMarkupContent(82, "<div class=\"entryreadonly\">Ask a user with Item Edit permission to add a value. · नई वैल्यू जोड़ने के लिए Item Edit अधिकार चाहिए।</div>");
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(83, "\r\n\r\n  ");
        __builder.AddMarkupContent(84, "<footer class=\"entrynote\"><b>Not locked here:</b> Item name and HSN/SAC remain product-specific. GST comes from configured tax slabs;\r\n    Barcode must stay unique. <span>माल का नाम और HSN/SAC हर माल के अनुसार अलग होते हैं।</span></footer>");
        __builder.CloseElement();
    }
    /// <summary>
    /// Loads the lists before the first render so the cards start filled.
    /// </summary>
    protected override void OnInitialized() => Reload();

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus moves to the root only on the first render, not after later re-renders.
        if (first) await Microsoft.AspNetCore.Components.ElementReferenceExtensions.FocusAsync(_root);
    }

    private void Reload() => _lists = Settings.GetLists(Biz);
    /// <summary>
    /// A field with no draft yet reads as an empty string.
    /// </summary>
    private string NewValue(string field) => _new.GetValueOrDefault(field) ?? "";
    /// <summary>
    /// A null input value is stored as an empty string, so drafts are never null.
    /// </summary>
    private void SetNewValue(string field, string value) => _new[field] = value ?? "";
    private void AddOnEnter(KeyboardEventArgs e, string field)
    {
        if (e.Key == "Enter") Add(field);
    }

    /// <summary>
    /// The draft is passed to the service as typed; on failure it is kept so the user can correct
    /// it. On success the draft is cleared, the lists are reloaded and a script call refocuses this
    /// card's input; that call is not awaited.
    /// </summary>
    private void Add(string field)
    {
        // Add reports a view-only message instead of returning silently, because Enter and the
        // button are its only callers.
        if (!CanEdit) { _messageOk = false; _message = "You can view these lists but cannot change them. · आप सूची देख सकते हैं, बदल नहीं सकते।"; return; }
        var result = Settings.Add(Biz, field, NewValue(field));
        _messageOk = result.Success;
        _message = result.Success ? "Saved. This value is now available in item entry. · सेव हो गया; अब एंट्री में दिखेगा।" : result.Error;
        if (!result.Success) return;
        _new[field] = ""; Reload();
        JS.InvokeVoidAsync("dalrovioFocus", "option-" + field);
    }

    /// <summary>
    /// Unlike Add, this returns without a message when the user cannot edit. A failed removal
    /// leaves the lists as loaded and shows the service's error.
    /// </summary>
    private void Remove(string field, string value)
    {
        if (!CanEdit) return;
        var result = Settings.RemoveCustom(Biz, field, value);
        _messageOk = result.Success;
        _message = result.Success ? "Removed " + value + ". · हटा दिया गया।" : result.Error;
        if (result.Success) Reload();
    }

    /// <summary>
    /// Returns null for a plain value that is neither used nor custom, and then no small label is
    /// rendered.
    /// </summary>
    private static string Origin(ItemEntryChoice value) => value.IsUsed ? "In use · इस्तेमाल में" : value.IsCustom ? "Yours · आपका" : null;
    /// <summary>
    /// Theme switching is left entirely to the page script.
    /// </summary>
    private async Task ToggleTheme()
    {
        await JS.InvokeVoidAsync("dalrovioToggleTheme");
    }
    /// <summary>
    /// Keys compare ignoring case, so Category and category share one draft.
    /// </summary>
    private readonly Dictionary<string, string> _new = new(StringComparer.OrdinalIgnoreCase);
}
