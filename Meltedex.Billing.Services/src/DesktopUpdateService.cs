/*
 * Checks a cloud service for a newer release, caches the signed offer in offer.json, and downloads
 * the installer into the folder, resuming a .part file and verifying size, SHA-256 and publisher
 * before renaming it into place. RunAsync drives all of this under a one-slot gate, so the
 * background loop and a manual call never overlap. It uses Load and Save for the cache, IsNewer
 * and IsUsable to accept an offer, and DownloadAsync and Checks for the file. Progress flows out
 * through Publish, which updates State and raises Changed only on a real change. TakeJustUpdated
 * separately compares the running version with the one recorded at the last start.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed class DesktopUpdateService : IDisposable
{
    private const string InstallerPrefix = "MeltedexBilling-Setup-";
    private const string LastVersionFileName = "last-run-version.txt";
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _folder;
    private readonly Version _current;
    /// <summary>
    /// Rollout bucket sent with each query, clamped to 0..99, so 150 becomes 99.
    /// </summary>
    private readonly int _bucket;
    private readonly Func<string, int, CancellationToken, Task<CloudApiResult<DesktopUpdateOffer>>> _ask;
    private readonly HttpClient _download;
    private readonly IAuthenticodeSigner _signer;
    private readonly string _publisher;
    private readonly IReadOnlyCollection<string> _trustedKeys;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Lets only one RunAsync proceed at a time; a second caller returns false at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose to end the background loop that StartBackground stores in _loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public DesktopUpdateState State { get; private set; } = DesktopUpdateState.Nothing;
    public bool Enabled { get; }
    public string CurrentVersion => _current.ToString(3);
    public event Action<DesktopUpdateState>? Changed;

    public DesktopUpdateService(string folder, Version current, int bucket, bool enabled, Func<string, int, CancellationToken, Task<CloudApiResult<DesktopUpdateOffer>>> ask, HttpClient download, IAuthenticodeSigner signer, string publisher, Func<DateTime>? utcNow = null, IReadOnlyCollection<string>? trustedKeys = null)
    {
        _folder = folder;
        // Drops the revision and turns an undefined build (-1) into 0, so ToString(3) and the
        // version sent to the service always have three parts; 2.4 becomes 2.4.0.
        _current = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        _bucket = Math.Clamp(bucket, 0, 99);
        _trustedKeys = trustedKeys ?? DesktopUpdateSigning.TrustedKeys.Values.ToArray();
        // Updates stay off unless at least one trusted key is available for the signature check.
        Enabled = enabled && _trustedKeys.Count > 0;
        _ask = ask;
        _download = download;
        _signer = signer;
        _publisher = publisher;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Maps an installation id to a stable bucket: the first two hash bytes form 0..65535, reduced
    /// modulo 100; bytes 0x12 0x34 give 4660, so bucket 60.
    /// </summary>
    public static int BucketFor(Guid installation)
    {
        byte[] hash = SHA256.HashData(installation.ToByteArray());
        return ((hash[0] << 8) | hash[1]) % 100;
    }

    /// <summary>
    /// Starts the loop once; later calls, or any call while disabled, do nothing. Each pass is
    /// unforced, so a short interval still asks the service at most once per CheckInterval.
    /// </summary>
    public void StartBackground(TimeSpan firstDelay, TimeSpan every)
    {
        if (!Enabled || _loop is not null)
        {
            return;
        }

        _loop = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(firstDelay, _stop.Token);
                while (!_stop.IsCancellationRequested)
                {
                    await RunAsync(false, _stop.Token);
                    await Task.Delay(every, _stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>The update check: fetch the offer again once the cached one is older than the check interval, cache it,
    /// and download an installer the machine has not got yet.</summary>
    public async Task<bool> RunAsync(bool force, CancellationToken cancellationToken = default)
    {
        // Returns true when there is nothing to do; false means only that another run holds the
        // gate.
        if (!Enabled)
        {
            return true;
        }

        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(_folder);
            OfferRecord? record = Load();
            // Asks again when forced, when there is no cache, when the cache is 20 hours old or
            // more, or when its time lies in the future after a clock change.
            if (force || record is null || _utcNow() - record.CheckedUtc >= CheckInterval || record.CheckedUtc > _utcNow())
            {
                CloudApiResult<DesktopUpdateOffer> answer = await _ask($"{_current.Major}.{_current.Minor}.{_current.Build}", _bucket, cancellationToken).ConfigureAwait(false);
                // A failed answer keeps the previous record, so a cached offer can still be
                // downloaded.
                if (answer.Success && answer.Value is { } offer)
                {
                    record = new OfferRecord(offer.Version, offer.DownloadUrl, offer.SizeBytes, offer.Sha256, offer.Signature, _utcNow());
                    Save(record);
                }
            }

            // No acceptable newer offer: all installers and partial downloads are deleted and the
            // state returns to Nothing.
            if (record is null || !IsNewer(record.Version, out string version) || !IsUsable(record))
            {
                RemoveInstallers(null);
                Publish(DesktopUpdateState.Nothing);
                return true;
            }

            string target = Path.Combine(_folder, $"{InstallerPrefix}{version}.exe");
            // Keeps the target and its .part file so an interrupted download of this version can
            // resume.
            RemoveInstallers(target);
            var release = new DesktopUpdateRelease(version, record.SizeBytes, record.Sha256.ToLowerInvariant(), record.Signature.Trim());
            // Already published as ready with the right length: skips rehashing the file on every
            // pass.
            if (State is { Stage: DesktopUpdateStage.Ready } ready && ready.InstallerPath == target && File.Exists(target) && new FileInfo(target).Length == record.SizeBytes)
            {
                return true;
            }

            if (File.Exists(target) && Checks(target, record))
            {
                Publish(new DesktopUpdateState(DesktopUpdateStage.Ready, version, 100, target, release));
                return true;
            }

            // A target that failed the checks is removed before downloading anew.
            File.Delete(target);
            string part = target + ".part";
            if (!await DownloadAsync(record, version, part, cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            if (!Checks(part, record))
            {
                File.Delete(part);
                Publish(new DesktopUpdateState(DesktopUpdateStage.Failed, version));
                return true;
            }

            // The installer appears under its final name only after it passed all checks.
            File.Move(part, target, true);
            Publish(new DesktopUpdateState(DesktopUpdateStage.Ready, version, 100, target, release));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or JsonException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            if (State.Stage == DesktopUpdateStage.Downloading)
            {
                Publish(State with { Stage = DesktopUpdateStage.Failed });
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A version change since the last start means the program was upgraded. The first start only records
    /// the version - every existing installation gets the What's-new banner on its first update, otherwise the feature
    /// is dead until the next release.</summary>
    public string? TakeJustUpdated()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            string file = Path.Combine(_folder, LastVersionFileName);
            string? recorded = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            if (recorded != CurrentVersion)
            {
                File.WriteAllText(file, CurrentVersion);
            }

            // Reports the version only on an upgrade: a first start, an equal or lower version, or
            // unparsable text give null; 1.2.0 recorded with 1.3.0 running gives 1.3.0.
            return recorded is not null && Version.TryParse(recorded, out Version? old) && old < _current ? CurrentVersion : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task<bool> DownloadAsync(OfferRecord record, string version, string part, CancellationToken cancellationToken)
    {
        // A partial file longer than the expected size cannot be resumed, so it is discarded.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > record.SizeBytes)
        {
            File.Delete(part);
            have = 0;
        }

        Publish(new DesktopUpdateState(DesktopUpdateStage.Downloading, version, Percent(have, record.SizeBytes)));
        using var request = new HttpRequestMessage(HttpMethod.Get, record.DownloadUrl);
        if (have > 0)
        {
            // Requests the rest of the file from byte have onward.
            request.Headers.Range = new RangeHeaderValue(have, null);
        }

        using HttpResponseMessage response = await _download.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A 200 answer to a range request carries the whole file, so the partial file is dropped
        // and writing starts from zero.
        if (have > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            File.Delete(part);
            have = 0;
        }
        else if (!response.IsSuccessStatusCode)
        {
            Publish(new DesktopUpdateState(DesktopUpdateStage.Failed, version));
            return false;
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[128 * 1024];
        int lastPercent = -1;
        // Stops at end of stream; a download that ends short returns false and leaves the .part
        // file for the next run to resume.
        while (await ReadWithStallLimitAsync(source, buffer, cancellationToken).ConfigureAwait(false) is var read && read > 0)
        {
            have += read;
            // More bytes than the offer's size cannot be the offered file, so it is deleted at
            // once.
            if (have > record.SizeBytes)
            {
                target.Close();
                File.Delete(part);
                Publish(new DesktopUpdateState(DesktopUpdateStage.Failed, version));
                return false;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            int percent = Percent(have, record.SizeBytes);
            // Publishes only on whole-percent changes, so listeners see at most about a hundred
            // updates.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                Publish(new DesktopUpdateState(DesktopUpdateStage.Downloading, version, percent));
            }
        }

        return have == record.SizeBytes;
    }

    /// <summary>
    /// Each read gets its own one-minute limit; a stalled connection throws
    /// OperationCanceledException, which RunAsync treats as a failure while the caller's token is
    /// not cancelled.
    /// </summary>
    private static async Task<int> ReadWithStallLimitAsync(Stream source, byte[] buffer, CancellationToken token)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(TimeSpan.FromMinutes(1));
        return await source.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks cheapest first: length, then the SHA-256 of the whole file, then the Authenticode
    /// publisher, which is skipped when no publisher is configured.
    /// </summary>
    private bool Checks(string file, OfferRecord record)
    {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length != record.SizeBytes)
        {
            return false;
        }

        using FileStream hashed = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(hashed)).ToLowerInvariant(), record.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return _publisher.Length == 0 || string.Equals(_signer.SignerOf(file), _publisher, StringComparison.Ordinal);
    }

    private bool IsNewer(string text, out string version)
    {
        // Stays empty on failure; on success it holds the three-part form used in the installer
        // name.
        version = "";
        if (!DesktopUpdateVersions.TryParse(text, out Version versionValue) || versionValue <= _current)
        {
            return false;
        }

        version = versionValue.ToString(3);
        return true;
    }

    /// <summary>
    /// An offer is used only with an absolute https URL, a positive size, a 64-character hash and a
    /// signature that verifies over version, size and hash with the trusted keys.
    /// </summary>
    private bool IsUsable(OfferRecord record) =>
        Uri.TryCreate(record.DownloadUrl, UriKind.Absolute, out Uri? location) && location.Scheme == Uri.UriSchemeHttps
        && record.SizeBytes > 0 && record.Sha256 is { Length: 64 } && DesktopUpdateSigning.Verify(record.Version, record.SizeBytes, record.Sha256, record.Signature, _trustedKeys);

    /// <summary>
    /// Deletes every installer file in the folder except keep and keep.part; files that are locked
    /// or access-denied are left for a later pass.
    /// </summary>
    private void RemoveInstallers(string? keep)
    {
        foreach (string path in Directory.EnumerateFiles(_folder, "MeltedexBilling-Setup-*"))
        {
            if (keep is not null && (path.Equals(keep, StringComparison.OrdinalIgnoreCase) || path.Equals(keep + ".part", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Integer percent, clamped to 0..100 and 0 when the total is not positive; 50 of 200 bytes
    /// gives 25.
    /// </summary>
    private static int Percent(long have, long total) => total > 0 ? (int)Math.Clamp(have * 100 / total, 0, 100) : 0;

    private void Publish(DesktopUpdateState state)
    {
        // States are records compared by value, so an equal state raises no event; handlers run on
        // the publishing thread, often the background loop.
        if (state != State)
        {
            State = state;
            Changed?.Invoke(state);
        }
    }

    private string RecordPath => Path.Combine(_folder, "offer.json");

    /// <summary>
    /// Only JSON errors are absorbed here; read errors reach the catch in RunAsync.
    /// </summary>
    private OfferRecord? Load()
    {
        try
        {
            return File.Exists(RecordPath) ? JsonSerializer.Deserialize<OfferRecord>(File.ReadAllText(RecordPath), Json) : null;
        }
        catch (JsonException)
        {
            return null; // a damaged cache forces a fresh question, never a stuck state
        }
    }

    /// <summary>
    /// Writes a temporary file and moves it over offer.json, so Load does not read a half-written
    /// record.
    /// </summary>
    private void Save(OfferRecord record)
    {
        string path = RecordPath + ".tmp";
        File.WriteAllText(path, JsonSerializer.Serialize(record, Json));
        File.Move(path, RecordPath, true);
    }

    /// <summary>
    /// Stops the loop and waits up to two seconds for it before releasing the token source.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException) { }

        _stop.Dispose();
    }

    /// <summary>
    /// Cached offer plus the time it was fetched, kept in offer.json by Save.
    /// </summary>
    private sealed record OfferRecord(string Version, string DownloadUrl, long SizeBytes, string Sha256, string Signature, DateTime CheckedUtc);
}
