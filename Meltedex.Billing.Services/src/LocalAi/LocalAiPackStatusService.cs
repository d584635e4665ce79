/*
 * Tells whether the Local Bill Reader pack is installed, and checks it in full on request. The
 * quick status only looks at file presence and sizes, cheap enough for every screen that shows it:
 * the model and projector must be in place with their manifest sizes and the CPU engine must be
 * unpacked. The full check hashes the model, the projector and the archives of every installed
 * engine against the manifest.
 */
namespace Meltedex.Billing.Services.LocalAi;

/// <summary>Whether the pack can run, and the engines it has, best first.</summary>
public sealed record LocalAiPackQuickStatus(bool Installed, IReadOnlyList<LocalAiBackendKind> InstalledBackends);

public sealed class LocalAiPackStatusService
{
    private readonly LocalAiInstallationLayout _layout;
    private readonly LocalAiArtifactVerifier _verifier;

    public LocalAiPackStatusService(LocalAiInstallationLayout layout, LocalAiArtifactVerifier verifier)
    {
        _layout = layout;
        _verifier = verifier;
    }

    public LocalAiPackQuickStatus GetQuickStatus()
    {
        var backends = new[] { LocalAiBackendKind.Cuda, LocalAiBackendKind.Vulkan, LocalAiBackendKind.Cpu }
            .Where(b => File.Exists(_layout.ServerPath(b)))
            .ToList();
        var installed = HasSize(_layout.ModelPath, LocalAiArtifactManifest.Model)
            && HasSize(_layout.ProjectorPath, LocalAiArtifactManifest.Projector)
            && backends.Contains(LocalAiBackendKind.Cpu);
        return new LocalAiPackQuickStatus(installed, backends);
    }

    /// <summary>True when every file of the installed engines, the model and the projector hashes right.</summary>
    public async Task<bool> VerifyInstalledPackAsync(CancellationToken cancellationToken = default)
    {
        var status = GetQuickStatus();
        if (!status.Installed) return false;
        var artifacts = status.InstalledBackends.SelectMany(LocalAiArtifactManifest.ForBackend).Distinct();
        foreach (var artifact in artifacts)
            if ((await _verifier.VerifyAsync(_layout.Root, artifact, cancellationToken).ConfigureAwait(false)).Status
                != LocalAiArtifactStatus.Valid)
                return false;
        return true;
    }

    private static bool HasSize(string path, LocalAiArtifact artifact) =>
        File.Exists(path) && new FileInfo(path).Length == artifact.DownloadSize;
}
