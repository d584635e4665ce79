/*
 * Installs the Local Bill Reader pack under the machine-wide AI folder: the model, its projector
 * and the engine builds a backend needs. Each file is downloaded beside its place as a .part file,
 * resuming where an interrupted download stopped, checked for size and SHA-256, and only then moved
 * into place; a file already in place and valid is not fetched again. Engine archives stay where
 * the manifest puts them, so the pack can be verified later, and are unpacked into the runtime
 * folder of their backend. A PC without internet installs from a payload folder that another PC
 * prepared with the same files.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>How far the download of one artifact has come.</summary>
public sealed record LocalAiInstallProgress(string ArtifactId, long ReceivedBytes, long TotalBytes);

public sealed class LocalAiPackInstaller
{
    private const int BufferSize = 1024 * 1024;
    private readonly HttpClient _http;
    private readonly LocalAiArtifactVerifier _verifier;

    public LocalAiPackInstaller(HttpClient http, LocalAiArtifactVerifier verifier)
    {
        _http = http;
        _verifier = verifier;
    }

    /// <summary>Downloads and installs what <paramref name="backend"/> needs, CPU fallback included.</summary>
    public async Task InstallAsync(LocalAiBackendKind backend, string? root = null,
        IProgress<LocalAiInstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        root ??= LocalAiArtifactManifest.DefaultRoot();
        foreach (var artifact in LocalAiArtifactManifest.ForBackend(backend))
        {
            var target = PathUnder(root, artifact);
            if ((await _verifier.VerifyAsync(root, artifact, cancellationToken).ConfigureAwait(false)).Status != LocalAiArtifactStatus.Valid)
                await DownloadAsync(artifact, target, progress, cancellationToken).ConfigureAwait(false);
            Unpack(root, artifact, target);
        }
    }

    /// <summary>Installs every artifact from a payload folder that holds them by file name.</summary>
    public async Task InstallOfflineAllAsync(string payloadFolder, string? root = null, CancellationToken cancellationToken = default)
    {
        root ??= LocalAiArtifactManifest.DefaultRoot();
        foreach (var artifact in LocalAiArtifactManifest.All)
        {
            var source = Path.Combine(payloadFolder, Path.GetFileName(artifact.RelativePath.Replace('\\', Path.DirectorySeparatorChar)));
            var check = await _verifier.VerifyFileAsync(source, artifact, cancellationToken).ConfigureAwait(false);
            if (check.Status != LocalAiArtifactStatus.Valid)
                throw new InvalidDataException($"{artifact.Id} in the payload folder is {check.Status}.");
            var target = PathUnder(root, artifact);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
            Unpack(root, artifact, target);
        }
    }

    /// <summary>Downloads every artifact into a payload folder for a PC without internet.</summary>
    public async Task PrepareOfflinePayloadAsync(string payloadFolder, IProgress<LocalAiInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(payloadFolder);
        foreach (var artifact in LocalAiArtifactManifest.All)
        {
            var target = Path.Combine(payloadFolder, Path.GetFileName(artifact.RelativePath.Replace('\\', Path.DirectorySeparatorChar)));
            if ((await _verifier.VerifyFileAsync(target, artifact, cancellationToken).ConfigureAwait(false)).Status != LocalAiArtifactStatus.Valid)
                await DownloadAsync(artifact, target, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DownloadAsync(LocalAiArtifact artifact, string target, IProgress<LocalAiInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > artifact.DownloadSize) { File.Delete(part); have = 0; }

        using var request = new HttpRequestMessage(HttpMethod.Get, artifact.DownloadUri);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A server that ignores the range sends the whole file again, which starts the part anew.
        if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
        if (have < artifact.DownloadSize) response.EnsureSuccessStatusCode();

        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write,
                         FileShare.None, BufferSize, FileOptions.Asynchronous))
        {
            var buffer = new byte[BufferSize];
            int read;
            while (have < artifact.DownloadSize
                   && (read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                have += read;
                progress?.Report(new LocalAiInstallProgress(artifact.Id, have, artifact.DownloadSize));
            }
        }

        var check = await _verifier.VerifyFileAsync(part, artifact, cancellationToken).ConfigureAwait(false);
        if (check.Status != LocalAiArtifactStatus.Valid)
        {
            File.Delete(part);
            throw new InvalidDataException($"{artifact.Id} did not download correctly ({check.Status}).");
        }
        File.Move(part, target, overwrite: true);
    }

    /// <summary>Engine archives are unpacked into their backend's runtime folder; other files stay as they are.</summary>
    private static void Unpack(string root, LocalAiArtifact artifact, string archive)
    {
        if (artifact.Kind is not (LocalAiArtifactKind.Runtime or LocalAiArtifactKind.RuntimeDependency)) return;
        var layout = new LocalAiInstallationLayout(root);
        var backend = artifact == LocalAiArtifactManifest.VulkanRuntime ? LocalAiBackendKind.Vulkan
            : artifact == LocalAiArtifactManifest.CudaRuntime || artifact == LocalAiArtifactManifest.CudaDependency ? LocalAiBackendKind.Cuda
            : LocalAiBackendKind.Cpu;
        ZipFile.ExtractToDirectory(archive, Path.GetDirectoryName(layout.ServerPath(backend))!, overwriteFiles: true);
    }

    private static string PathUnder(string root, LocalAiArtifact artifact) =>
        Path.Combine(root, artifact.RelativePath.Replace('\\', Path.DirectorySeparatorChar));
}
