/*
 * Talks to a WhatsApp connector over HTTP and sends the bridge token header on every request.
 * Connect and status share `StatusRequestAsync`, which maps the JSON reply onto a connection
 * state, while `SendAsync` posts a multipart form with an optional file. Transport errors and
 * timeouts come back as result values, except in `LogoutAsync`, which throws when the status is
 * not a success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed class LoopbackWhatsAppBridgeClient : IWhatsAppBridgeClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _token;
    private readonly bool _ownsClient;

    /// <summary>
    /// Creates its own `HttpClient` with a 45-second timeout and marks it owned, so `Dispose`
    /// releases it.
    /// </summary>
    public LoopbackWhatsAppBridgeClient(Uri baseAddress, string token)
        : this(new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(45) }, token, true) { }

    public LoopbackWhatsAppBridgeClient(HttpClient http, string token, bool ownsClient = false)
    {
        _http = http;
        // A blank token fails at construction rather than on each request.
        _token = string.IsNullOrWhiteSpace(token) ? throw new ArgumentException("A bridge token is required.", nameof(token)) : token;
        _ownsClient = ownsClient;
    }

    public Task<WhatsAppBridgeStatus> ConnectAsync(CancellationToken cancellationToken = default)
        => StatusRequestAsync(HttpMethod.Post, "v1/connect", cancellationToken);

    public Task<WhatsAppBridgeStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => StatusRequestAsync(HttpMethod.Get, "v1/status", cancellationToken);

    public async Task<WhatsAppBridgeSendResult> SendAsync(WhatsAppBridgeSendRequest request, CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(request.RecipientPhone), "recipientPhone");
        content.Add(new StringContent(request.MessageText), "messageText");
        content.Add(new StringContent(request.ClientRequestId), "clientRequestId");
        // The file stream lives outside any `using` block so it stays open until the request is
        // sent. A missing or unreadable file throws out of `SendAsync`, because only HTTP and
        // cancellation exceptions are caught.
        FileStream? file = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(request.AttachmentPath))
            {
                file = File.OpenRead(request.AttachmentPath);
                var attachment = new StreamContent(file);
                attachment.Headers.ContentType = new MediaTypeHeaderValue(MimeFor(Path.GetExtension(request.AttachmentPath)));
                // Example: for path `C:\out\inv.pdf` and name `Invoice 12.pdf`, the upload is
                // named `Invoice 12.pdf` and typed `application/pdf`, since the MIME type always
                // follows the path.
                var uploadName = string.IsNullOrWhiteSpace(request.AttachmentFileName)
                    ? Path.GetFileName(request.AttachmentPath)
                    : Path.GetFileName(request.AttachmentFileName);
                content.Add(attachment, "attachment", uploadName);
            }
            using var message = Request(HttpMethod.Post, "v1/send");
            message.Content = content;
            using var response = await _http.SendAsync(message, cancellationToken);
            var payload = await ReadAsync<SendPayload>(response, cancellationToken);
            // Success needs both a 2xx status and `Success` true in the payload. Example: an HTTP
            // 500 with an unreadable body gives "Local connector returned HTTP 500." and counts as
            // transient.
            return response.IsSuccessStatusCode && payload?.Success == true
                ? new(true, payload.MessageId)
                : new(false,
                      Error: payload?.Error ?? $"Local connector returned HTTP {(int)response.StatusCode}.",
                      IsTransient: payload?.IsTransient ?? true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A `TaskCanceledException` covers both the 45-second timeout and cancellation by the
            // caller, and both are reported as transient.
            return new(false, Error: $"The local WhatsApp connector is unavailable: {ex.Message}", IsTransient: true);
        }
        finally { file?.Dispose(); }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        using var request = Request(HttpMethod.Post, "v1/logout");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private async Task<WhatsAppBridgeStatus> StatusRequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        try
        {
            using var request = Request(method, path);
            // A POST carries an empty JSON object `{}` as its body.
            if (method == HttpMethod.Post) request.Content = JsonContent.Create(new { });
            using var response = await _http.SendAsync(request, cancellationToken);
            var payload = await ReadAsync<StatusPayload>(response, cancellationToken);
            if (payload is null)
                return new(WhatsAppConnectionState.Error, Error: "The local connector returned an invalid response.");
            // The state name is matched without regard to case. Any unknown text becomes `Error`.
            var state = Enum.TryParse<WhatsAppConnectionState>(payload.State, true, out var parsed)
                ? parsed
                : WhatsAppConnectionState.Error;
            return new(state, payload.ConnectedPhone, payload.QrDataUrl, payload.Error);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // An unreachable connector is reported as `Disconnected`, not `Error`.
            return new(WhatsAppConnectionState.Disconnected, Error: $"The local WhatsApp connector is unavailable: {ex.Message}");
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Dalrovio-Bridge-Token", _token);
        return request;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Web defaults give case-insensitive camelCase matching. A malformed body yields null
        // instead of throwing.
        try { return await response.Content.ReadFromJsonAsync<T>(new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// The extension is matched without regard to case, and anything unlisted falls back to
    /// `application/octet-stream`.
    /// </summary>
    private static string MimeFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream"
    };

    public void Dispose() { if (_ownsClient) _http.Dispose(); }

    private sealed record StatusPayload(string State, string? ConnectedPhone, string? QrDataUrl, string? Error);
    /// <summary>
    /// When `IsTransient` is missing from the JSON, it takes the parameter default of true.
    /// </summary>
    private sealed record SendPayload(bool Success, string? MessageId, string? Error, bool IsTransient = true);
}
