/*
 * Stands in for the licence and trial server: https://127.0.0.1 with a certificate made at start,
 * refusing every request it gets, whatever the route: the trial availability check, the trial
 * code request and its confirmation (v1/desktop-trial/status, /code and /confirm). The refusal
 * says no trial is available and carries an error sentence, in the shapes the trial client reads,
 * so no trial, key or licence ever comes from it.
 */
using System.Net;
using CloudServer;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LicenceServer;

public sealed class LicenceStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _refused;

    private LicenceStandIn(WebApplication app) => _app = app;

    public Uri Address { get; private set; } = null!;

    /// <summary>How many requests it has refused.</summary>
    public int Refused => _refused;

    public static async Task<LicenceStandIn> StartAsync(string? certificatePath, int port = 0, CancellationToken cancellationToken = default)
    {
        var certificate = LoopbackCertificate.Create("Meltedex licence stand-in", certificatePath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        var server = new LicenceStandIn(app);
        app.Run(context =>
        {
            Interlocked.Increment(ref server._refused);
            return Results.Json(new
            {
                available = false,
                code = "trial_refused",
                error = "This server offers no trials or licence keys.",
                retryAfterSeconds = 0,
            }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(context);
        });
        await app.StartAsync(cancellationToken);
        server.Address = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        return server;
    }

    /// <summary>Ends when the server is told to stop (Ctrl+C or a termination signal when run as a program).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
