/*
 * Talks to the licensing service that hands out the 30-day offline trial. IsAvailableAsync asks
 * whether trials are offered at all and answers false on any failure, so a PC without internet
 * simply sees no trial offer. RequestCodeAsync sends the phone, shop name and machine ID and gets a
 * challenge token back while an SMS code goes to the phone; ConfirmAsync sends the token with the
 * code and gets the signed trial key for this machine. A refusal comes back as a failed Result
 * with the service's own sentence.
 */
using System.Net.Http.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed class DesktopTrialClient : IDisposable
{
    /// <summary>The licensing service's origin when the app settings name none.</summary>
    public const string DefaultOrigin = "https://api.licensing.example";

    private readonly HttpClient _http;

    public DesktopTrialClient(string origin, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(origin.TrimEnd('/') + "/");
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>True only when the service answers that trials are offered.</summary>
    public static async Task<bool> IsAvailableAsync(string origin, TimeSpan timeout, HttpMessageHandler? handler)
    {
        try
        {
            using var client = new DesktopTrialClient(origin, handler, timeout);
            var status = await client._http.GetFromJsonAsync<DesktopTrialStatus>("v1/desktop-trial/status");
            return status?.Available == true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException
                                   or System.Text.Json.JsonException or UriFormatException)
        {
            return false;
        }
    }

    /// <summary>Asks for the SMS code; a success carries the challenge token to confirm with.</summary>
    public async Task<DesktopTrialCodeResult> RequestCodeAsync(DesktopTrialCodeRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("v1/desktop-trial/code", request, cancellationToken);
            var answer = await ReadAsync<DesktopTrialCodeResult>(response, cancellationToken);
            return answer ?? new DesktopTrialCodeResult(Error: Refused(response));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new DesktopTrialCodeResult(Error: Unreachable);
        }
    }

    /// <summary>Trades the token and the SMS code for this machine's signed trial key.</summary>
    public async Task<Result<string>> ConfirmAsync(DesktopTrialConfirmRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("v1/desktop-trial/confirm", request, cancellationToken);
            var answer = await ReadAsync<ConfirmAnswer>(response, cancellationToken);
            return answer?.ActivationKey is { Length: > 0 } key
                ? Result<string>.Ok(key)
                : Result<string>.Fail(answer?.Error ?? Refused(response));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Result<string>.Fail(Unreachable);
        }
    }

    public void Dispose() => _http.Dispose();

    private const string Unreachable = "The trial service could not be reached. Check the internet connection and try again.";

    private static string Refused(HttpResponseMessage response) =>
        $"The trial service refused the request ({(int)response.StatusCode}). Try again later, or ask support for a key.";

    /// <summary>The JSON body when there is one; an empty or non-JSON body gives null.</summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true) return null;
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    private sealed record ConfirmAnswer(string? ActivationKey, string? Error);
}
