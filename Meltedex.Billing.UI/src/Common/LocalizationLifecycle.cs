/*
 * Watches the message loop for windows being shown and runs the UI and HTML localizers once on
 * each form. AttachOpenForms covers forms already open. A weak table records which forms were
 * handled, so it doesn't keep closed forms alive.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Detects real Form show, including forms restored from the tray.
/// Button clicks, page changes, focus, and size changes are ignored.
/// </summary>
public sealed class LocalizationMessageFilter : IMessageFilter
{
    private const int WmShowWindow = 0x00000018;
    private const int WmPaint = 0x0000000F;

    public bool PreFilterMessage(ref System.Windows.Forms.Message message)
    {
        // The show message is sent rather than queued, so the first queued paint of a visible
        // window marks the show; repeat paints are a no-op in Attach. Returning false
        // always lets the message go on to normal dispatch.
        if (message.Msg != WmPaint)
            return false;

        var control = System.Windows.Forms.Control.FromChildHandle(message.HWnd);
        if (control?.FindForm() is Form form && !form.IsDisposed)
        {
            // Posting the attach runs it after the show message finishes, rather than inside the
            // filter.
            form.BeginInvoke(() => LocalizationLifecycle.Attach(form));
        }
        return false;
    }
}
public static class LocalizationLifecycle
{
    private static readonly ConditionalWeakTable<Form, object> AttachedForms = [];

    public static void Attach(Form form)
    {
        // The check is needed because Add throws on a key already present, which makes repeat
        // shows a no-op.
        if (form.IsDisposed || AttachedForms.TryGetValue(form, out _)) return;
        AttachedForms.Add(form, new object());
        UiLocalizer.Apply(form);
        HtmlLocalization.Attach(form);
    }
    public static void AttachOpenForms()
    {
        // The list is copied first, so forms opened or closed during localization don't break the
        // loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            Attach(form);
    }
}
