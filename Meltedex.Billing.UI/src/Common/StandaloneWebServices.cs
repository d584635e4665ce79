/*
 * Builds a container without a host, holding the Blazor web view services and logging routed to
 * UiErrorLoggerProvider. The caller owns the returned provider and disposes it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Meltedex.Billing.UI.Common;

/// <summary>Service provider for the Windows Forms Blazor web view, built without a host.</summary>
internal static class StandaloneWebServices
{
    public static ServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddWindowsFormsBlazorWebView();
        services.AddLogging(builder => builder.AddProvider(new UiErrorLoggerProvider()));
        return services.BuildServiceProvider();
    }
}
