/*
 * Opens the command palette when a screen's page asks for it with a message of its own, and puts
 * the keyboard back in that page when the palette closes. The palette opens after the page's
 * message handler has returned, so its modal loop never runs inside the page's dispatch.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Meltedex.Billing.UI.Forms;

internal static class QuickLaunch
{
    public static void Show(Form? owner, WebView2 page)
    {
        if (owner is not MainForm { IsDisposed: false } main || !main.IsHandleCreated) return;
        main.BeginInvoke(() =>
        {
            if (main.IsDisposed) return;
            main.OpenCommandPalette();
            if (!page.IsDisposed) page.Focus();
        });
    }
}
