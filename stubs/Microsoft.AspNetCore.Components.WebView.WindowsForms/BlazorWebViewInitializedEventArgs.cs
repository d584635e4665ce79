/*
 * Replaces BlazorWebViewInitializedEventArgs from the package
 * Microsoft.AspNetCore.Components.WebView.WindowsForms, which is not served: what the
 * BlazorWebViewInitialized event hands on.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Microsoft.AspNetCore.Components.WebView;

/// <summary>Carries the WebView2 control of a BlazorWebView that has started.</summary>
public class BlazorWebViewInitializedEventArgs : EventArgs
{
    public WebView2 WebView { get; internal set; } = default!;
}
