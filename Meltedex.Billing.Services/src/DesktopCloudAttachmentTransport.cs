/*
 * Moves attachment bytes between this PC and the linked firm's cloud storage. An upload first
 * announces the file; the cloud answers that it already has it, or with a short-lived address and
 * the headers the storage needs. The bytes go there as they are, and completion asks the cloud to
 * check them against the checksum it was told. A download asks for a short-lived address, fetches
 * the bytes into a temporary file beside the target, checks size and SHA-256, and only then moves
 * the file into place. The link and the credentials are read again for every transfer.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Contracts.Json;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Uploads and downloads attachments for the linked cloud firm over one HttpClient, built in the
/// constructor with a five-minute timeout and disposed with the transport. Each transfer calls
/// ConnectAsync first and stops early when no origin or credentials come back. Signed adds the
/// bearer token and device headers to requests sent to the cloud itself, never to the storage
/// address. Upload failures become Retryable or Terminal outcomes, with RefusedAsync deciding for
/// refused cloud calls, while download failures become a user-facing Result message.
/// </summary>
public sealed class DesktopCloudAttachmentTransport : ICloudAttachmentUploads, ICloudAttachmentDownloads, IDisposable
{
    /// <summary>The options the contracts travel with.</summary>
    private static readonly JsonSerializerOptions Json = SyncJson.Options;
    /// <summary>
    /// HttpClient.Timeout covers each whole request. When it expires, the call throws
    /// OperationCanceledException without the caller's token being cancelled, which the catch
    /// filters below rely on.
    /// </summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(5);

    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private readonly HttpClient _http;

    public DesktopCloudAttachmentTransport(CloudFirmLinkService links, ICloudSyncCredentialSource credentials)
    {
        _links = links;
        _credentials = credentials;
        _http = new HttpClient(HttpCloudSyncTransport.CreateHandler()) { Timeout = TransferTimeout };
        CloudHttpClientFactory.SayCapabilities(_http);
    }

    public async Task<CloudAttachmentUploadResult> UploadAsync(
        AttachmentUploadRequest request, string path, CancellationToken cancellationToken)
    {
        // These checks run before any network call. An oversized file, an unlisted content type or
        // a checksum that fails the SHA-256 hex check would be refused on every retry, so each is
        // Terminal.
        if (request.SizeBytes > AttachmentWire.MaximumBytes || !AttachmentWire.ContentTypes.Contains(request.ContentType)
            || !AttachmentWire.IsSha256Hex(request.Sha256))
        {
            return new(CloudAttachmentUploadOutcome.Terminal, "attachment.not-accepted");
        }
        // A linked firm with no current credentials is treated like a missing link: Retryable
        // Authentication, so the upload can succeed once this PC is signed in.
        var (origin, credentials) = await ConnectAsync(cancellationToken);
        if (origin is null || credentials is null)
        {
            return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Authentication);
        }

        try
        {
            using var announce = Signed(HttpMethod.Post, new Uri(origin, AttachmentWire.UploadsPath), credentials);
            announce.Content = JsonContent.Create(request, options: Json);
            using var announced = await _http.SendAsync(announce, cancellationToken);
            if (!announced.IsSuccessStatusCode)
            {
                return await RefusedAsync(announced, cancellationToken);
            }
            var answer = await announced.Content.ReadFromJsonAsync<AttachmentUploadResponse>(Json, cancellationToken);
            // A body that deserializes to null, such as a JSON null, is a protocol fault rather
            // than a refusal.
            if (answer is null)
            {
                return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Protocol);
            }
            // The cloud already holds these bytes, so both the storage PUT and the completion call
            // are skipped.
            if (answer.AlreadyUploaded)
            {
                return new(CloudAttachmentUploadOutcome.Uploaded);
            }
            // Only an absolute https address is accepted, because the bytes go to it without any
            // other check.
            if (!Uri.TryCreate(answer.UploadUrl, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttps)
            {
                return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Protocol);
            }

            // The storage address carries its own authority; no bearer token goes to it.
            await using (var file = File.OpenRead(path))
            {
                using var put = new HttpRequestMessage(HttpMethod.Put, target) { Content = new StreamContent(file) };
                put.Content.Headers.ContentType = new MediaTypeHeaderValue(request.ContentType);
                put.Content.Headers.ContentLength = request.SizeBytes;
                foreach (var (name, value) in answer.RequiredHeaders ?? new Dictionary<string, string>())
                {
                    // Request headers reject content headers such as Content-Type. Those go to the
                    // content headers instead, and the value set above is removed first so the
                    // storage's value replaces it rather than being added alongside it.
                    if (!put.Headers.TryAddWithoutValidation(name, value))
                    {
                        put.Content.Headers.Remove(name);
                        put.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                }
                // The send stays inside the file's using block because StreamContent reads the
                // open stream while the request is sent.
                using var stored = await _http.SendAsync(put, cancellationToken);
                if (!stored.IsSuccessStatusCode)
                {
                    // Any storage failure is Retryable, whatever its status, because nothing was
                    // confirmed to the cloud yet.
                    return new(CloudAttachmentUploadOutcome.Retryable, "attachment.storage");
                }
            }

            // Completion has no body. The cloud checks the stored bytes against the size and
            // checksum it was given when the file was announced.
            using var complete = Signed(HttpMethod.Post, new Uri(origin, AttachmentWire.CompletePath(request.AttachmentId)), credentials);
            using var completed = await _http.SendAsync(complete, cancellationToken);
            return completed.IsSuccessStatusCode
                ? new(CloudAttachmentUploadOutcome.Uploaded)
                : await RefusedAsync(completed, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Timeout);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Network);
        }
        catch (JsonException)
        {
            return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Protocol);
        }
    }

    public async Task<Result> DownloadAsync(Guid attachmentId, string sha256, string path, CancellationToken cancellationToken)
    {
        var (origin, credentials) = await ConnectAsync(cancellationToken);
        if (origin is null || credentials is null)
        {
            return Result.Fail("Sign in to Meltedex Cloud on this PC to open this document.");
        }

        // A random 32-hex-digit name in the target's own folder keeps concurrent downloads apart
        // and keeps the final move within one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using var ask = Signed(HttpMethod.Get, new Uri(origin, AttachmentWire.DownloadPath(attachmentId)), credentials);
            using var asked = await _http.SendAsync(ask, cancellationToken);
            if (!asked.IsSuccessStatusCode)
            {
                return Result.Fail("Meltedex Cloud could not hand over this document just now. Try again in a minute.");
            }
            var answer = await asked.Content.ReadFromJsonAsync<AttachmentDownloadResponse>(Json, cancellationToken);
            // The cloud's checksum must equal the one the caller expects, and the size must be
            // within the limit, before any bytes are fetched.
            if (answer is null || answer.SizeBytes > AttachmentWire.MaximumBytes
                || !string.Equals(answer.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(answer.DownloadUrl, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps)
            {
                return Result.Fail("Meltedex Cloud sent a reply this version could not read.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // ResponseHeadersRead streams the body straight to disk instead of buffering it.
            // Closing this block closes the temporary file before it is measured and hashed.
            using (var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return Result.Fail("The document could not be downloaded. Try again in a minute.");
                }
                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = File.Create(temporary);
                await body.CopyToAsync(file, cancellationToken);
            }

            var info = new FileInfo(temporary);
            await using (var check = File.OpenRead(temporary))
            {
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case to
                // match lowercase checksums.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(check, cancellationToken));
                if (info.Length != answer.SizeBytes || !hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return Result.Fail("The downloaded document did not match its checksum; it was not kept.");
                }
            }
            // Only verified bytes reach the target, and they replace any existing file there.
            File.Move(temporary, path, overwrite: true);
            return Result.Ok();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result.Fail("Meltedex Cloud did not answer in time. Try again.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or UnauthorizedAccessException)
        {
            return Result.Fail("Could not reach Meltedex Cloud. Check the internet and try again.");
        }
        finally
        {
            // This runs on every exit. After a successful move the temporary name no longer
            // exists, so nothing is deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Dispose() => _http.Dispose();

    private async Task<(Uri? Origin, CloudSyncCredentials? Credentials)> ConnectAsync(CancellationToken cancellationToken)
    {
        // Both the link and the credentials are read again on each call, so a sign-in or relink
        // between transfers takes effect on the next one.
        var binding = _links.Current();
        var origin = CloudFirmLinkService.NormalizeOrigin(binding?.CloudOrigin);
        if (origin is null) return (null, null);
        // The trailing slash matters for relative paths without a leading slash: with it, an
        // origin ending in /api resolves such a path under /api/ instead of replacing the api
        // segment.
        return (new Uri(origin + "/"), await _credentials.CurrentAsync(cancellationToken));
    }

    private static HttpRequestMessage Signed(HttpMethod method, Uri uri, CloudSyncCredentials credentials)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        // The device id is written in D format, hyphenated and without braces.
        request.Headers.TryAddWithoutValidation(SyncUploadWire.DeviceHeader, credentials.DeviceId.ToString("D"));
        request.Headers.TryAddWithoutValidation(SyncUploadWire.DeviceProofHeader, credentials.DeviceCredential);
        return request;
    }

    /// <summary>
    /// A refusal of the request itself (4xx other than sign-in, throttling and conflict) will not
    /// change on a retry and is terminal; a conflict with the firm's current state, such as devices
    /// that still need an update, and everything else are worth another try. The cloud's own code
    /// is kept when it gives one.
    /// </summary>
    private static async Task<CloudAttachmentUploadResult> RefusedAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var status = (int)response.StatusCode;
        string? code = null;
        try
        {
            // The error body is optional. When it cannot be parsed, the empty catch leaves code
            // null and the fallbacks below apply.
            var error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(Json, cancellationToken);
            // An empty code counts as none, and a given code is passed through Sanitize before
            // use.
            code = error?.Code is { Length: > 0 } given ? CloudSyncErrorCodes.Sanitize(given) : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
        }
        // Sign-in failures stay Retryable and ignore the cloud's code, so the upload is tried
        // again after the credentials change.
        if (status is 401 or 403)
        {
            return new(CloudAttachmentUploadOutcome.Retryable, CloudSyncErrorCodes.Authentication);
        }
        // For example, 400 gives Terminal with the cloud's code or "attachment.refused", while
        // 409, 429 or 500 give Retryable with the cloud's code or the Server code.
        return status is >= 400 and < 500 and not (408 or 409 or 429)
            ? new(CloudAttachmentUploadOutcome.Terminal, code ?? "attachment.refused")
            : new(CloudAttachmentUploadOutcome.Retryable, code ?? CloudSyncErrorCodes.Server);
    }
}
