/*
 * Replaces AddWindowsFormsBlazorWebView from the package
 * Microsoft.AspNetCore.Components.WebView.WindowsForms, which is not served: it registers the
 * services a BlazorWebView needs, those of the served Microsoft.AspNetCore.Components.WebView.
 */
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the services BlazorWebView controls use.</summary>
    public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services)
        => services.AddBlazorWebView();
}
