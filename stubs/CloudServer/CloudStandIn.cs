/*
 * Stands in for the cloud server: starts one small web app on https://127.0.0.1 with a
 * certificate made at start, holding one owner account and its firm in memory. It answers the
 * routes the desktop's cloud client calls from what it was started with and what it has been sent
 * since. Tests start it in-process with Start; Program starts it from the command line.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Contracts.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CloudServer;

/// <summary>What the stand-in is started with.</summary>
public sealed record CloudStandInOptions
{
    /// <summary>The owner's mobile number or e-mail, as the owner signs in with it.</summary>
    public required string OwnerLogin { get; init; }
    public required string OwnerPassword { get; init; }
    public string OwnerName { get; init; } = "Owner";
    public string FirmName { get; init; } = "Stand-in Firm";
    /// <summary>The firm's two-digit GST state code.</summary>
    public string StateCode { get; init; } = "27";
    /// <summary>The first day of the firm's financial year; the April the current year began in when left out.</summary>
    public DateOnly? YearStart { get; init; }
    /// <summary>How many devices the firm may register.</summary>
    public int MaximumDevices { get; init; } = 3;
    /// <summary>A plan catalogue file (SubscriptionPlanCatalogResponse as JSON) served at /plans.</summary>
    public string? CataloguePath { get; init; }
    /// <summary>A file holding a JSON array of DesktopUpdateOffer, offered at /desktop/updates.</summary>
    public string? OffersPath { get; init; }
    /// <summary>A folder whose files are served at /downloads/{name}, for the offers' download addresses.</summary>
    public string? DownloadsFolder { get; init; }
    /// <summary>
    /// The firm's books as the cloud keeps them: a snapshot archive (NDJSON, as the desktop's snapshot
    /// writer writes it) served at /sync/snapshot to a signed device. Read when asked, so it may be
    /// written after start for the firm the stand-in holds.
    /// </summary>
    public string? SnapshotPath { get; init; }
    /// <summary>Where the certificate (DER) is written.</summary>
    public string? CertificatePath { get; init; }
    /// <summary>The certificate to answer with, instead of one made at start.</summary>
    public X509Certificate2? Certificate { get; init; }
    /// <summary>0 takes a free port.</summary>
    public int Port { get; init; }
}

public sealed class CloudStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CloudStandIn(WebApplication app, Uri address, CloudBook book)
    {
        _app = app;
        Address = address;
        Book = book;
    }

    /// <summary>The https origin the stand-in answers on.</summary>
    public Uri Address { get; }

    /// <summary>What the stand-in holds; tests read the text messages it "sent" from here.</summary>
    public CloudBook Book { get; }

    public static async Task<CloudStandIn> StartAsync(CloudStandInOptions options, CancellationToken cancellationToken = default)
    {
        var book = new CloudBook(options);
        var certificate = options.Certificate ?? LoopbackCertificate.Create("Meltedex Cloud stand-in", options.CertificatePath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port, l => l.UseHttps(certificate)));
        builder.Services.AddSingleton(book);
        var app = builder.Build();
        AccountRoutes.Map(app);
        BooksRoutes.Map(app);
        ImportRoutes.Map(app);
        await app.StartAsync(cancellationToken);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new CloudStandIn(app, new Uri(address), book);
    }

    /// <summary>Ends when the server is told to stop (Ctrl+C or a termination signal when run as a program).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ----- helpers the routes share -----

    /// <summary>A JSON answer written with the options the contracts travel with.</summary>
    internal static IResult Json(object? value, int status = 200) =>
        Results.Json(value, SyncJson.Options, statusCode: status);

    /// <summary>The contracts' error body, whose code the client reads.</summary>
    internal static IResult Error(int status, string code, string message) =>
        Json(new ApiErrorResponse(code, message), status);

    internal static async Task<T?> ReadAsync<T>(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, SyncJson.Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    internal static string NewToken(int bytes = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>The session of the bearer token, or null.</summary>
    internal static CloudSession? Session(HttpContext context, CloudBook book)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return book.Sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var session)
               && session.AccessExpiresAtUtc > DateTimeOffset.UtcNow
            ? session
            : null;
    }

    /// <summary>The device a request names in its device header, when that device is registered and not revoked.</summary>
    internal static CloudDevice? NamedDevice(HttpContext context, CloudBook book) =>
        Guid.TryParse(context.Request.Headers[SyncUploadWire.DeviceHeader].ToString(), out var id)
        && book.Devices.TryGetValue(id, out var device) && device.RevokedAtUtc is null
            ? device
            : null;

    /// <summary>
    /// A call about the firm's books: a live session, a registered device named in the header,
    /// and that device's credential as its proof.
    /// </summary>
    internal static (CloudSession Session, CloudDevice Device)? Signed(HttpContext context, CloudBook book)
    {
        var session = Session(context, book);
        var device = NamedDevice(context, book);
        var proof = context.Request.Headers[SyncUploadWire.DeviceProofHeader].ToString();
        if (session is null || device is null || device.Credential is null
            || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(proof), System.Text.Encoding.UTF8.GetBytes(device.Credential)))
        {
            return null;
        }
        device.LastSeenAtUtc = DateTimeOffset.UtcNow;
        return (session, device);
    }

    internal static IResult SignInFirst() => Error(401, "unauthorized", "Sign in again.");
}
