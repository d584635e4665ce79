/*
 * Keeps the native window in step with the light or dark theme the pages use. Every page a web
 * view loads gets a short script that reports its theme to the window now and whenever it
 * changes, and the last report decides PageGround, the colour the main window paints behind a
 * screen while its page loads. Each web view core is attached once.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace Meltedex.Billing.UI.Common;

public static class DesktopThemeBridge
{
    private const string Prefix = "dalrovio:theme:";
    private const string ReportScript =
        "(()=>{const r=document.documentElement;const post=()=>window.chrome?.webview?.postMessage('" + Prefix +
        "'+(r.dataset.theme==='dark'?'dark':'light'));post();" +
        "new MutationObserver(post).observe(r,{attributes:true,attributeFilter:['data-theme']});})();";

    private static readonly ConditionalWeakTable<CoreWebView2, object> Attached = new();
    private static readonly Color LightGround = Color.FromArgb(246, 248, 252);
    private static readonly Color DarkGround = Color.FromArgb(16, 21, 31);

    /// <summary>True once a page has reported the dark theme, until one reports light again.</summary>
    public static bool Dark { get; private set; }

    public static Color PageGround => Dark ? DarkGround : LightGround;

    public static void Attach(CoreWebView2 core)
    {
        if (Attached.TryGetValue(core, out _)) return;
        Attached.Add(core, new object());
        core.WebMessageReceived += (_, e) =>
        {
            string message;
            try { message = e.TryGetWebMessageAsString(); } catch { return; }
            if (message.StartsWith(Prefix, StringComparison.Ordinal)) Dark = message[Prefix.Length..] == "dark";
        };
        try
        {
            // Pages loaded from now on report on their own; the page already there reports now.
            _ = core.AddScriptToExecuteOnDocumentCreatedAsync(ReportScript);
            _ = core.ExecuteScriptAsync(ReportScript);
        }
        catch (InvalidOperationException) { }
    }
}
