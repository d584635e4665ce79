/*
 * Wires a WebView2-hosted Blazor view to close its modal owner form when the page posts one
 * specific exit message, provided the form reports no unsaved changes.
 */
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace Meltedex.Billing.UI.Common;

/// <summary>Closes an entry form when its Blazor overlay asks for exit while no
/// unsaved edit exists. This deliberately is not a blanket dialog Esc handler.</summary>
public static class BlazorDialogEscape
{
    public static void Enable(BlazorWebView view, Form owner)
    {
        // The message listener is attached only inside this completion handler, and not at all
        // when initialization fails.
        view.WebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            view.WebView.CoreWebView2.WebMessageReceived += (_, message) =>
            {
                string value;
                try { value = message.TryGetWebMessageAsString(); }
                // A non-string post-message payload is ignored without pretending its
                // shape was recognized or committing any form state.
                catch { return; }
                // Only this exact string on a modal form counts; any other message, or a form
                // shown modelessly, is left alone.
                if (value != "dalrovio:exit-fullwindow" || !owner.Modal) return;
                if (owner is IDirtyAware dirty && dirty.HasUnsavedChanges) return;
                // Never mutate WinForms state from the WebView2 message thread.
                owner.BeginInvoke(new Action(() =>
                {
                    owner.DialogResult = DialogResult.Cancel;
                    owner.Close();
                }));
            };
        };
    }
}
