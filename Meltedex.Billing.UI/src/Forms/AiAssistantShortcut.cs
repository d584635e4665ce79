/*
 * The top bar's "Ask Meltedex" pill: opens the question panel of the main window in front, or
 * closes it when it is already open.
 */
namespace Meltedex.Billing.UI.Forms;

internal static class AiAssistantShortcut
{
    public static void Toggle() =>
        Application.OpenForms.OfType<MainForm>().LastOrDefault(f => !f.IsDisposed)?.ToggleAskPanel();
}
