/*
 * Sends chat requests to the llama-server the runtime manager keeps running on this computer, over
 * its OpenAI-style HTTP API on the loopback address. Each request carries the system prompt, the
 * user prompt and any page images as data URLs, asks for a JSON object at temperature zero, and
 * returns the first choice's text once it parses as one JSON object.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Meltedex.Billing.Services.LocalAi;

public sealed class LocalAiChatClient : ILocalAiChatClient
{
    private readonly LocalAiRuntimeManager _runtime;
    private readonly HttpClient _http;

    public LocalAiChatClient(LocalAiRuntimeManager runtime, HttpClient http)
    {
        _runtime = runtime;
        _http = http;
    }

    public async Task<string> CompleteJsonAsync(string systemPrompt, string userPrompt, IReadOnlyList<LocalAiImage>? images,
        int maxTokens, CancellationToken cancellationToken)
    {
        var server = await _runtime.EnsureRunningAsync(cancellationToken).ConfigureAwait(false);

        // A text-only question sends the prompt as a plain string; with images it becomes a list
        // of parts, the text first.
        JsonNode user = images is not { Count: > 0 }
            ? JsonValue.Create(userPrompt)
            : new JsonArray([
                new JsonObject { ["type"] = "text", ["text"] = userPrompt },
                .. images.Select(i => (JsonNode)new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = i.DataUrl() },
                }),
            ]);
        var body = new JsonObject
        {
            ["model"] = LocalAiArtifactManifest.ModelAlias,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = user }),
            ["max_tokens"] = maxTokens,
            ["temperature"] = 0,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server.BaseAddress, "v1/chat/completions"))
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.ApiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false);
        var text = reply?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text))
            throw new InvalidDataException("The local model returned no answer.");
        try
        {
            using var parsed = JsonDocument.Parse(text);
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("The local model did not return one JSON object.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The local model did not return valid JSON.", ex);
        }
        return text;
    }
}
