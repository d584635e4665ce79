/*
 * Stands in for llama-server's HTTP surface: GET /health, which answers OK at once since no model
 * has to load, and POST /v1/chat/completions, which checks the API key and answers one JSON object
 * in the first choice's message, as llama-server does when asked for a JSON object. Which answer
 * is worked out from the system prompt the desktop sends: a supplier-bill transcription, an Ask
 * plan or an Ask intent. Anything else gets an empty object.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LlamaServer;

public sealed class LlamaStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LlamaStandIn(WebApplication app) => _app = app;

    public Uri Address { get; private set; } = null!;

    public static async Task<LlamaStandIn> StartAsync(int port, string? apiKey, string alias, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            if (apiKey is not null && context.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
                return Results.Json(new { error = new { code = 401, message = "Invalid API Key", type = "authentication_error" } },
                    statusCode: 401);
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var messages = body?["messages"]?.AsArray() ?? [];
            var system = Text(messages.FirstOrDefault(m => (string?)m?["role"] == "system"));
            var user = messages.LastOrDefault(m => (string?)m?["role"] == "user");
            var content = Answer(system, Text(user), Images(user));
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = alias,
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
            });
        });
        var server = new LlamaStandIn(app);
        await app.StartAsync(cancellationToken);
        server.Address = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()
            .TrimEnd('/') + "/");
        return server;
    }

    private static string Answer(string system, string user, IReadOnlyList<byte[]> images)
    {
        if (system.Contains("transcribe Indian supplier invoices", StringComparison.Ordinal))
            return BillTranscriber.Transcribe(string.Join('\n', images.Select(ImageText.Read)));
        if (system.Contains("ONE JSON plan", StringComparison.Ordinal))
            return AskAnswers.Plan(system, user);
        if (system.Contains("Classification examples:", StringComparison.Ordinal))
            return AskAnswers.Intent(system, user);
        return "{}";
    }

    /// <summary>A message's text: its content string, or the text parts of a content list.</summary>
    private static string Text(JsonNode? message) => message?["content"] switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonArray parts => string.Join('\n', parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"])),
        _ => "",
    };

    /// <summary>The bytes of each image a message carries as a base64 data URL.</summary>
    private static IReadOnlyList<byte[]> Images(JsonNode? message) => message?["content"] is JsonArray parts
        ? parts.Where(p => (string?)p?["type"] == "image_url")
            .Select(p => (string?)p?["image_url"]?["url"] ?? "")
            .Where(url => url.StartsWith("data:", StringComparison.Ordinal) && url.Contains(";base64,", StringComparison.Ordinal))
            .Select(url => Convert.FromBase64String(url[(url.IndexOf(";base64,", StringComparison.Ordinal) + 8)..]))
            .ToList()
        : [];

    /// <summary>Ends when the server is told to stop (Ctrl+C or a termination signal when run as a program).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
