/*
 * Stands in for the local WhatsApp bridge: an HTTP server on 127.0.0.1 that answers the calls the
 * desktop's LoopbackWhatsAppBridgeClient makes (v1/connect, v1/status, v1/send, v1/logout), each
 * checked against the bridge token. It links no phone and sends nothing: connecting links it at
 * once to the number it was started with, and each send it is asked for is recorded (in memory,
 * and as a JSON line in the record file when one is named) and answered with a message id. A
 * repeated client request id gets the first answer again and is not recorded twice.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace WhatsAppBridge;

public sealed record BridgeOptions(int Port, string Token, string? LinkedPhone = null, string? RecordPath = null);

/// <summary>One message the bridge was asked to send.</summary>
public sealed record SentMessage(
    string ClientRequestId,
    string RecipientPhone,
    string? MessageText,
    string? AttachmentName,
    string? AttachmentType,
    long AttachmentBytes,
    string? AttachmentSha256,
    string MessageId,
    DateTimeOffset AtUtc);

public sealed class BridgeStandIn : IAsyncDisposable
{
    private const string TokenHeader = "X-Dalrovio-Bridge-Token";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly WebApplication _app;
    private readonly BridgeOptions _options;
    private readonly List<SentMessage> _sent = [];
    private readonly object _gate = new();
    private bool _connected;

    private BridgeStandIn(WebApplication app, BridgeOptions options)
    {
        _app = app;
        _options = options;
    }

    public Uri Address { get; private set; } = null!;

    public IReadOnlyList<SentMessage> Sent
    {
        get { lock (_gate) return _sent.ToList(); }
    }

    public static async Task<BridgeStandIn> StartAsync(BridgeOptions options, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));
        var app = builder.Build();
        var bridge = new BridgeStandIn(app, options);
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers[TokenHeader] != options.Token)
            {
                await Results.Json(new { state = "Error", error = "The bridge token is wrong.", success = false, isTransient = false },
                    Json, statusCode: 401).ExecuteAsync(context);
                return;
            }
            await next(context);
        });
        // Connecting needs no phone and no code to scan: it marks the bridge linked at once and
        // answers with the same reply v1/status gives.
        app.MapPost("/v1/connect", () => { lock (bridge._gate) bridge._connected = true; return bridge.Status(); });
        app.MapGet("/v1/status", bridge.Status);
        app.MapPost("/v1/send", bridge.SendAsync);
        app.MapPost("/v1/logout", () => { lock (bridge._gate) bridge._connected = false; return Results.Json(new { }); });
        await app.StartAsync(cancellationToken);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        bridge.Address = new Uri(address.TrimEnd('/') + "/");
        return bridge;
    }

    private IResult Status()
    {
        lock (_gate)
        {
            // No QR code is ever offered, and the linked number is whatever the options named,
            // null when none was given, even while connected.
            return Results.Json(new
            {
                state = _connected ? "Connected" : "Disconnected",
                connectedPhone = _connected ? _options.LinkedPhone : null,
                qrDataUrl = (string?)null,
                error = (string?)null,
            }, Json);
        }
    }

    private async Task<IResult> SendAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Refuse(400, "The send request is not a form.");
        var form = await request.ReadFormAsync();
        var requestId = form["clientRequestId"].ToString();
        var phone = new string(form["recipientPhone"].ToString().Where(char.IsAsciiDigit).ToArray());
        var text = form["messageText"].ToString();
        var file = form.Files.GetFile("attachment");
        if (string.IsNullOrWhiteSpace(requestId)) return Refuse(400, "A client request id is required.");
        if (phone.Length is < 10 or > 15) return Refuse(400, "That is not a WhatsApp number.");
        if (text.Length == 0 && file is null) return Refuse(400, "There is nothing to send.");

        byte[]? bytes = null;
        if (file is not null)
        {
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            bytes = buffer.ToArray();
        }
        lock (_gate)
        {
            if (!_connected) return Refuse(409, "WhatsApp is not linked on this PC. Connect it first.");
            var earlier = _sent.FirstOrDefault(m => m.ClientRequestId == requestId);
            if (earlier is null)
            {
                // The message id is random hex with a fixed prefix, not one WhatsApp assigns, and
                // an attachment is kept only as its name, type, byte count and lowercase SHA-256
                // hex, never its bytes.
                earlier = new SentMessage(requestId, phone, text.Length == 0 ? null : text, file?.FileName, file?.ContentType,
                    bytes?.LongLength ?? 0, bytes is null ? null : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    "standin-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), DateTimeOffset.UtcNow);
                _sent.Add(earlier);
                if (_options.RecordPath is { } path)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                    File.AppendAllText(path, JsonSerializer.Serialize(earlier, Json) + Environment.NewLine);
                }
            }
            return Results.Json(new { success = true, messageId = earlier.MessageId }, Json);
        }
    }

    private static IResult Refuse(int status, string error) =>
        Results.Json(new { success = false, error, isTransient = false }, Json, statusCode: status);

    /// <summary>Ends when the bridge is told to stop (Ctrl+C, a termination signal, or Stop).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public void Stop() => _app.Lifetime.StopApplication();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
