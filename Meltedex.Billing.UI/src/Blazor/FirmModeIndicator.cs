/*
 * Works out a label and a longer explanation for the open firm's cloud mode whenever parameters
 * arrive, then renders either the explanation alone as a help paragraph or the label as a chip
 * with the explanation as its tooltip. The checks run in a fixed order: the current binding, then
 * a started setup or the pending binding, then desktop-only. A firm that matches both the current
 * and the pending binding therefore shows as linked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor
{
    /// <summary>
    /// Always-visible indicator of whether the current firm participates in <b>Meltedex Cloud</b>.
    ///
    /// <list type="bullet">
    ///   <item><description><b>Cloud linked</b> — the current cloud binding belongs to the open company.</description></item>
    ///   <item><description><b>Cloud setup pending</b> — cloud setup has started, or the pending binding belongs
    ///     to the open company.</description></item>
    ///   <item><description><b>Desktop only</b> — otherwise; the firm's data is not shared with the mobile app.</description></item>
    /// </list>
    /// </summary>
    public class FirmModeIndicator : ComponentBase
    {
        [Inject] private AppSession Session { get; set; } = default!;
        [Inject] private CloudFirmLinkService FirmLinks { get; set; } = default!;

        /// <summary>
        /// Starts with the same text the desktop-only branch sets, so the fallback wording appears
        /// twice and both copies must be edited together.
        /// </summary>
        private string _label = "Desktop only";
        private string _detail =
            "This firm is not linked to Meltedex Cloud. Its data is not shared with the mobile app.";

        [Parameter] public bool ExplanationOnly { get; set; }
        [Parameter] public bool NewFirm { get; set; }
        [Parameter] public bool CloudSetupStarted { get; set; }

        protected override void OnParametersSet()
        {
            // A newly prepared firm is desktop-only until cloud setup truly starts.
            var bundle = NewFirm ? null : FirmLinks.Current();
            // With NewFirm set, both lookups are skipped, so only CloudSetupStarted can move the
            // label above desktop-only.
            var pending = NewFirm ? null : FirmLinks.Pending();
            // Linked takes priority: the pending test only runs when there is no current binding
            // or it names another company.
            if (bundle != null && bundle.LinkedCompanyId == Session.CurrentCompany?.Id)
            {
                _label = "Cloud linked";
                _detail =
                    "This firm is linked to Meltedex Cloud. Linked devices share its data through sync.";
            }
            else if (CloudSetupStarted ||
                     (pending != null && pending.LinkedCompanyId == Session.CurrentCompany?.Id))
            {
                _label = "Cloud setup pending";
                _detail =
                    "This firm is not yet linked. Finish cloud setup to share data with linked devices.";
            }
            else
            {
                _label = "Desktop only";
                _detail =
                    "This firm is not linked to Meltedex Cloud. Its data is not shared with the mobile app.";
            }
        }

        /// <summary>
        /// Each render reads the label and detail fields that OnParametersSet last wrote.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Explanation-only mode emits just the detail paragraph and returns before the chip,
            // so the label is never shown in that mode.
            if (ExplanationOnly)
            {
                __builder.OpenElement(0, "p");
                __builder.AddAttribute(1, "class", "masterhelp");
                __builder.AddAttribute(2, "data-firm-mode-detail");
                __builder.AddContent(3, _detail);
                __builder.CloseElement();
                return;
            }

            // Sequence numbers carry on from 4 rather than restarting, so the two branches never
            // share numbers when the render diff compares them.
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "chip");
            __builder.AddAttribute(6, "data-firm-mode-label");
            // The full explanation is still reachable from the chip through its hover tooltip.
            __builder.AddAttribute(7, "title", _detail);
            __builder.AddContent(8, _label);
            __builder.CloseElement();
        }
    }
}
