/*
 * Runs one update pass per call to Apply. Candidate picks a setup from the drop folder, and
 * ReadRelease parses its manifest while that file is still there. The setup is then copied to a
 * private folder and RemoveDropped empties the drop folder. Only the copy is hashed, verified and
 * started. Side effects other than file access go through the host's delegates, and the class
 * keeps no state between calls beyond what the constructor stores. Every exit passes through Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Installs a desktop update handed to a drop folder, with the folders, the installed version, the wait for the program and the start of setup reached through <see cref="DesktopUpdateHelperHost"/>.
///
/// <para>The newest setup in the drop folder is copied into a private folder and checked against the signed release manifest beside it: its size, its SHA-256 and a signature over
/// <c>version:sizeBytes:sha256</c>. When a publisher is given, the copy's Windows signer must equal it. The copy is run silent only when the signed version is above
/// the installed one and equals the copy's own file version.</para>
/// </summary>
public sealed class DesktopUpdateApplier
{
    private DesktopUpdateHelperHost Host;
    private IAuthenticodeSigner Signer;
    private string Publisher;

    /// <summary>Setup names accepted from the drop folder.</summary>
    public const string InstallerPattern = "MeltedexBilling-Setup-*.exe";

    /// <summary>The manifest beside the setup, named for the copy it belongs to: <c>MeltedexBilling-Setup-x64.exe</c> to <c>MeltedexBilling-Setup-x64.exe.release.json</c>.</summary>
    public const string ReleaseSuffix = ".release.json";

    /// <summary>
    /// 1,073,741,824 bytes is 2^30, one GiB.
    /// </summary>
    public const long MaximumInstallerBytes = 1_073_741_824;

    /// <summary>
    /// Keys handed to DesktopUpdateSigning.Verify; when the collection is empty, Apply stops with
    /// NotConfigured before it looks at the drop folder.
    /// </summary>
    private readonly IReadOnlyCollection<string> _keys;

    /// <summary>
    /// Trusted keys for the signed release manifest checked before an installer is run. Defaults to this build's <see cref="DesktopUpdateSigning.TrustedKeys"/>.
    /// </summary>
    public DesktopUpdateApplier(DesktopUpdateHelperHost host, IAuthenticodeSigner signer, string publisher,
        IReadOnlyCollection<string> trustedKeys = null)
    {
        Host = host;
        Signer = signer;
        Publisher = publisher;
        // A null argument falls back to a new collection built from the values of the build's key
        // table; an explicitly empty collection is kept as given and turns updates off.
        _keys = trustedKeys ?? [.. DesktopUpdateSigning.TrustedKeys.Values];
    }

    /// <summary>What we hand to setup: silent, suppressed, no reboot, close running applications, and the log file to write.</summary>
    public static IReadOnlyList<string> InstallerArguments(string logFile) => ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", $"/SP-", $"/LOG={logFile}"];

    /// <summary>The manifest the release job publishes beside a setup of this name.</summary>
    public static string ReleaseNoteFor(string installerPath) => installerPath + ReleaseSuffix;

    /// <summary>Serialises a manifest the way its publisher and its verifier both read it.</summary>
    public static string Serialize(DesktopUpdateRelease release) => JsonSerializer.Serialize(release, Json);

    /// <summary>
    /// Copies the newest setup handed to the drop folder into <see cref="DesktopUpdateHelperHost.CreatePrivateFolder"/> and clears the drop folder.
    /// It then checks the copy against the signed release manifest that came with it (its size, its SHA-256 and the signature over <c>version:sizeBytes:sha256</c>)
    /// and, when a publisher is set, against its Windows signer. When the signed version is above <see cref="DesktopUpdateHelperHost.InstalledVersion"/> and equals
    /// the copy's file version, it waits for Meltedex to close and starts setup silent.
    /// </summary>
    public DesktopUpdateApplyOutcome Apply()
    {
        if (_keys.Count == 0) return Log(DesktopUpdateApplyOutcome.NotConfigured, "this build ships no update key");

        var candidate = Candidate();
        if (candidate is null) return Log(DesktopUpdateApplyOutcome.NothingToInstall, "no installer was handed over");

        try
        {
            // The manifest is read before RemoveDropped runs, because its name matches the removal
            // pattern and it would be deleted along with the setup.
            var release = ReadRelease(ReleaseNoteFor(candidate));
            var privateFolder = Host.CreatePrivateFolder();
            var copy = Path.Combine(privateFolder, "MeltedexBillingUpdate.exe");
            // With overwrite: false, a file already at this path throws IOException, which the
            // catch below turns into Failed.
            File.Copy(candidate, copy, overwrite: false);
            // The drop folder is cleared before any check, so a setup that fails the checks below
            // is not offered again on the next pass.
            RemoveDropped();
            if (release is null) return Log(DesktopUpdateApplyOutcome.NotSigned, "no readable release note came with the installer");

            // The checks run on the private copy, held open with FileShare.Read while it is
            // hashed; HashData reads the stream to its end, and Length gives the copy's size.
            using var bytes = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read);
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // All three must hold. Size and hash tie the copy to the manifest, and Verify ties the
            // manifest's own fields to a trusted key; the hex comparison ignores case.
            if (bytes.Length != release.SizeBytes
                || !string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase)
                || !DesktopUpdateSigning.Verify(release.Version, release.SizeBytes, release.Sha256, release.Signature, _keys))
                return Log(DesktopUpdateApplyOutcome.NotSigned, "the installer does not match a release Meltedex signed");

            // An empty publisher skips the Windows signer check; otherwise the signer name must
            // match exactly, case included.
            if (Publisher.Length > 0 && !string.Equals(Signer.SignerOf(copy), Publisher, StringComparison.Ordinal))
                return Log(DesktopUpdateApplyOutcome.NotSigned, "the installer does not carry Meltedex's Windows signature");

            if (DesktopUpdateVersions.TryParse(release.Version, out var expected) && expected > Three(Host.InstalledVersion))
            {
                var actual = Host.FileVersionOf(copy);
                if (actual is not null && Three(actual) == expected)
                {
                    // Setup starts once the wait returns, whichever way it ends; the setup log is
                    // written beside the copy in the private folder.
                    Host.WaitForMeltedexToClose(TimeSpan.FromMinutes(2));
                    return Host.Start(copy, InstallerArguments(Path.Combine(privateFolder, "setup.log")))
                        ? Log(DesktopUpdateApplyOutcome.Started, "installing " + expected.ToString(3))
                        : Log(DesktopUpdateApplyOutcome.Failed, "setup did not start");
                }
            }

            // Reached for an unparsable, equal or older signed version, or for a copy whose file
            // version is missing or differs.
            return Log(DesktopUpdateApplyOutcome.NotNewer,
                "release " + release.Version + " is not a newer setup than " + Three(Host.InstalledVersion).ToString(3));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors become Failed, logged by exception type name; any other
            // exception propagates to the caller.
            return Log(DesktopUpdateApplyOutcome.Failed, error.GetType().Name);
        }
    }

    /// <summary>One release manifest's worth of bytes; a missing, empty or oversized file is none, like one that cannot be read.</summary>
    private static DesktopUpdateRelease ReadRelease(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A reparse point is refused so the manifest is read from the drop folder itself, and
            // the 4096-byte limit keeps the read small.
            if (!file.Exists || file.Length > 4096 || (file.Attributes & FileAttributes.ReparsePoint) is not 0) return null;
            // JSON that lacks fields still deserialises; a null Sha256 or zero size then fails
            // Apply's size or hash comparison.
            return JsonSerializer.Deserialize<DesktopUpdateRelease>(File.ReadAllText(path), Json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The newest setup the drop folder offers, picked by last write; a missing folder offers none.</summary>
    private string Candidate()
    {
        // When the folder is missing there is no candidate, so RemoveDropped, which enumerates it,
        // runs only after this check found the folder.
        if (!Directory.Exists(Host.DropFolder)) return null;

        // Among files that pass the filter, the latest LastWriteTimeUtc wins, and ties keep
        // enumeration order because OrderByDescending is stable.
        return new DirectoryInfo(Host.DropFolder)
            .EnumerateFiles(InstallerPattern)
            .Where(f => (f.Attributes & FileAttributes.ReparsePoint) is 0
                        && f.Length > 0
                        // A hard limit keeps an oversized file from being copied.
                        && f.Length <= MaximumInstallerBytes)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName)
            .FirstOrDefault();
    }

    /// <summary>Removes what was handed over, including a partial file a downloader finished after the copy. A locked file stays for the next round.</summary>
    private void RemoveDropped()
    {
        // The wider pattern also matches manifests and partial downloads; each delete failure is
        // swallowed on its own, so one locked file does not stop the rest.
        foreach (var path in Directory.EnumerateFiles(Host.DropFolder, "MeltedexBilling-Setup-*"))
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>Major.minor.build; signed installers commonly leave the revision unset in <c>ProductVersion</c>.</summary>
    private static Version Three(Version version) => new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>
    /// Writes the outcome name, a colon and the detail, for example "NotNewer: release 2.4.0 is not
    /// a newer setup than 2.4.1", and returns the outcome unchanged.
    /// </summary>
    private DesktopUpdateApplyOutcome Log(DesktopUpdateApplyOutcome outcome, string detail)
    {
        Host.Log($"{outcome}: {detail}");
        return outcome;
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, and both
    /// Serialize and ReadRelease use them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
