/*
 * Registers one bridge client per container as a singleton, created on first resolve with its own
 * `HttpClient`, which the container disposes.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Services;

public static class WhatsAppBridgeRegistration
{
    public static IServiceCollection AddLocalWhatsAppBridge(this IServiceCollection services, Uri baseAddress, string token)
    {
        services.AddSingleton<IWhatsAppBridgeClient>(_ => new LoopbackWhatsAppBridgeClient(baseAddress, token));
        return services;
    }
}
