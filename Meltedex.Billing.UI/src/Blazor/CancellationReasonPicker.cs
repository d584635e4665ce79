/*
 * Shows a modal asking why an entry is being cancelled and reports the outcome through two
 * callbacks. OnConfirm receives the chosen reason, with a trimmed note appended when one was
 * typed. OnCancel is raised from the backdrop, the Keep button or Escape. The select and input
 * keep the reason and note in fields as the user changes them. Focus moves to the card after the
 * first render so its key handler sees Enter and Escape. The inner fields stop their own key
 * events from bubbling, so each key is handled once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;

namespace Meltedex.Billing.UI.Blazor;

public class CancellationReasonPicker : ComponentBase
{
    /// <summary>
    /// Each entry is both the option value and its label, so the string that reaches OnConfirm is
    /// exactly the displayed text.
    /// </summary>
    internal static readonly string[] Reasons = ["Entry mistake · गलती से बना", "Customer / supplier cancelled · ग्राहक / सप्लायर ने रद्द किया", "Duplicate · दो बार बना", "Payment mistake · भुगतान में गलती", "Rate / tax correction · भाव / टैक्स सुधार", "Other · अन्य"];
    [Parameter, EditorRequired] public string Title { get; set; } = "Cancel this entry?";
    [Parameter] public string? Effect { get; set; }
    [Parameter, EditorRequired] public EventCallback<string> OnConfirm { get; set; }
    [Parameter, EditorRequired] public EventCallback OnCancel { get; set; }
    /// <summary>
    /// A fresh id per instance keeps aria-labelledby pointing at this dialog's own heading even
    /// when more than one dialog is on the page.
    /// </summary>
    private readonly string _titleId = "cancel-title-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// _reason starts at the first entry so it matches the option the select shows before any
    /// change; _note stays null until the user types.
    /// </summary>
    private ElementReference _dialog; private string _reason = Reasons[0]; private string? _note;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "scrim");
        // A click on the backdrop cancels; the card stops its own clicks from bubbling here, so
        // only clicks outside the card count.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "cancel-card");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", _titleId);
        // tabindex makes the section focusable, which the focus call after the first render relies
        // on to receive key events.
        builder.AddAttribute(8, "tabindex", "0");
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddEventStopPropagationAttribute(11, "onkeydown", true);
        builder.AddElementReferenceCapture(12, value => _dialog = value);

        builder.OpenElement(13, "h2");
        builder.AddAttribute(14, "id", _titleId);
        builder.AddContent(15, Title);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Effect))
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "effect");
            builder.AddContent(18, Effect);
            builder.CloseElement();
        }

        builder.OpenElement(19, "label");
        builder.AddMarkupContent(20, "<span>Reason · कारण</span>");
        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "value", _reason);
        // A null change value falls back to the first reason, so _reason never becomes null.
        builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => { _reason = e.Value?.ToString() ?? Reasons[0]; }));
        // In the select only Escape is acted on, and propagation is stopped, so Enter used to pick
        // an option never reaches the card and never confirms.
        builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnReasonKey));
        builder.AddEventStopPropagationAttribute(25, "onkeydown", true);
        foreach (var reason in Reasons)
        {
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", reason);
            builder.AddContent(28, reason);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "label");
        builder.AddMarkupContent(31, "<span>Short note (optional) · छोटा नोट (वैकल्पिक)</span>");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "value", _note);
        builder.AddAttribute(34, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => { _note = e.Value?.ToString(); }));
        // The note handles both keys itself because its key events are stopped from bubbling;
        // Enter here confirms with whatever note has been typed so far.
        builder.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNoteKey));
        builder.AddEventStopPropagationAttribute(36, "onkeydown", true);
        builder.AddAttribute(37, "placeholder", "e.g. entered twice · जैसे दो बार बन गया");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "cancel-actions");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "data-modal-close");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(44, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnReasonKey));
        builder.AddEventStopPropagationAttribute(45, "onkeydown", true);
        builder.AddMarkupContent(46, "<kbd>Esc</kbd> Keep · रहने दें");
        builder.CloseElement();
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "danger");
        builder.AddAttribute(49, "data-modal-default");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnReasonKey));
        builder.AddEventStopPropagationAttribute(52, "onkeydown", true);
        builder.AddMarkupContent(53, "Cancel entry · एंट्री रद्द करें <kbd>Enter</kbd>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, """
            <style>
            .cancel-card{width:min(520px,100%);display:flex;flex-direction:column;gap:14px;padding:22px;background:var(--panel);color:var(--text);border:1px solid var(--line);border-radius:16px;box-shadow:0 24px 80px #0008;outline:none}
            .cancel-card h2{margin:0;font-size:21px}.cancel-card .effect{margin:0;padding:10px 12px;border-radius:9px;background:var(--soft);color:var(--dim);line-height:1.45}
            .cancel-card label{display:flex;flex-direction:column;gap:6px}.cancel-card label span{font-size:13px;font-weight:700}.cancel-card select,.cancel-card input{width:100%}
            .cancel-actions{display:flex;justify-content:flex-end;gap:9px;margin-top:4px}.cancel-actions .danger{background:var(--danger);border-color:var(--danger);color:#fff}
            </style>
            """);
    }

    /// <summary>
    /// Focus is set only after the first render, because _dialog is captured only once the element
    /// exists.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) { if (firstRender) await _dialog.FocusAsync(); }
    private Task Cancel() => OnCancel.InvokeAsync();
    /// <summary>
    /// Blank or whitespace notes are dropped; otherwise the note is trimmed and joined with an em
    /// dash, e.g. reason "Duplicate · दो बार बना" with note "  twice " gives "Duplicate · दो बार
    /// बना — twice".
    /// </summary>
    private Task Confirm() => OnConfirm.InvokeAsync(string.IsNullOrWhiteSpace(_note) ? _reason : _reason + " — " + _note!.Trim());
    /// <summary>
    /// Card-level handler; it sees only keys from elements that don't stop propagation.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e) { if (e.Key == "Escape") await Cancel(); else if (e.Key == "Enter") await Confirm(); }
    private async Task OnReasonKey(KeyboardEventArgs e) { if (e.Key == "Escape") await Cancel(); }
    private async Task OnNoteKey(KeyboardEventArgs e) { if (e.Key == "Escape") await Cancel(); else if (e.Key == "Enter") await Confirm(); }
}
