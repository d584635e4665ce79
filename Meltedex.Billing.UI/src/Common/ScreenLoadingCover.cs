/*
 * Covers a freshly opened screen in its page colour until the first page of its web view has
 * loaded, so the user sees one calm ground instead of the web view's blank white start. The cover
 * is a direct child of the screen and removes itself after the first finished navigation, a
 * failed start, or three seconds at most. A screen with no web view gets no cover.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace Meltedex.Billing.UI.Common;

public sealed class ScreenLoadingCover : Control
{
    private ScreenLoadingCover(Color ground)
    {
        BackColor = ground;
        Dock = DockStyle.Fill;
        TabStop = false;
    }

    public static void Show(Form screen, Color ground)
    {
        var view = Descendants(screen).OfType<BlazorWebView>().FirstOrDefault();
        if (view is null) return;
        var cover = new ScreenLoadingCover(ground);
        screen.Controls.Add(cover);
        cover.BringToFront();

        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        void Remove()
        {
            timer.Stop();
            timer.Dispose();
            if (cover.IsDisposed) return;
            cover.Parent?.Controls.Remove(cover);
            cover.Dispose();
        }
        timer.Tick += (_, _) => Remove();
        timer.Start();
        view.WebView.NavigationCompleted += (_, _) => { if (!cover.IsDisposed) cover.BeginInvoke(Remove); };
        view.WebView.CoreWebView2InitializationCompleted += (_, e) => { if (!e.IsSuccess && !cover.IsDisposed) cover.BeginInvoke(Remove); };
    }

    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var inner in Descendants(child)) yield return inner;
        }
    }
}
