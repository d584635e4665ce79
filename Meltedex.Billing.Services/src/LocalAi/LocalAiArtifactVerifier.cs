/*
 * Checks an installed artifact against its manifest entry. It resolves the artifact's path under
 * the root, then reports Missing, WrongSize, WrongHash or Valid. The whole file is hashed only
 * after the cheaper existence and size checks pass.
 */
using System.Security.Cryptography;

namespace Meltedex.Billing.Services.LocalAi;

public sealed record LocalAiArtifactVerification(
	LocalAiArtifact Artifact,
	LocalAiArtifactStatus Status,
	string? ActualSha256 = null);

public sealed class LocalAiArtifactVerifier
{
	public async Task<LocalAiArtifactVerification> VerifyAsync(
		string root,
		LocalAiArtifact artifact,
		CancellationToken cancellationToken = default)
	{
		// The root is made to end in exactly one separator so that the prefix test rejects sibling
		// folders. For example, root C:\AI must not accept C:\AI2\x.
		var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var fullPath = Path.GetFullPath(Path.Combine(fullRoot, artifact.RelativePath));
		// GetFullPath collapses ".." segments, so a relative path that climbs out of the root
		// fails here and throws instead of returning a status.
		if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("AI artifact path escapes the trusted installation root.");
		return await VerifyFileAsync(fullPath, artifact, cancellationToken).ConfigureAwait(false);
	}

	public async Task<LocalAiArtifactVerification> VerifyFileAsync(
		string path,
		LocalAiArtifact artifact,
		CancellationToken cancellationToken = default)
	{
		if (!File.Exists(path))
			return new LocalAiArtifactVerification(artifact, LocalAiArtifactStatus.Missing);

		var info = new FileInfo(path);
		if (info.Length != artifact.DownloadSize)
			return new LocalAiArtifactVerification(artifact, LocalAiArtifactStatus.WrongSize);

		// Opens read-only with read sharing and a 1 MiB buffer, reading the file sequentially.
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
			bufferSize: 1024 * 1024, options: FileOptions.Asynchronous | FileOptions.SequentialScan);
		// The hash is lowercase but compared ignoring case, so a manifest hash in uppercase also
		// matches. ActualSha256 is set for Valid and WrongHash and stays null for Missing and
		// WrongSize.
		var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
		return string.Equals(hash, artifact.Sha256, StringComparison.OrdinalIgnoreCase)
			? new LocalAiArtifactVerification(artifact, LocalAiArtifactStatus.Valid, hash)
			: new LocalAiArtifactVerification(artifact, LocalAiArtifactStatus.WrongHash, hash);
	}
}
