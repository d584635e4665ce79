/*
 * Keeps a staff account on a mandatory password change after a temporary-password sign-in, until a
 * live session shows that the change took effect. A small marker record is stored as JSON in one
 * file on this device. The static gate rules decide from that marker, the current cloud link, the
 * device id and the session state whether the shell must show Change Password first.
 * PendingAtStartup runs them in a fixed order: read the marker, read the link, clear the marker if
 * it is stale, then check the session.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Forces a cloud staff account that signed in with its temporary Admin
/// password to choose a permanent password before any accounting screen is
/// reachable, at login and again after every restart and sync.
///
/// The record is written only by the two genuine issuance callers — first
/// sign-in and Admin's temporary-password reset — after their cloud work
/// succeeds. No other path may set it, and the record is always cloud +
/// device scoped. It is device-local on purpose: a second device sharing the
/// folder must refetch over its own loopback to present the command, and an
/// operator with the files gains no way past the save-time guard.
/// </summary>
public sealed record CloudStaffPasswordChangeMarker(
    Guid FirmId, Guid DeviceId, string Username);

/// <summary>Device-local pending store (atomic temp + replace). Read AND Clear
/// may touch the disk; the UI calls them from a background task only.</summary>
public sealed class FileCloudStaffPasswordPendingStore : ICloudStaffPasswordPendingStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so Save and Read
    /// must share these options to round-trip the marker.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    private readonly string _path;

    public FileCloudStaffPasswordPendingStore(string? folder = null)
    {
        // With no folder given, the file sits in a CloudSessions folder under the user's local
        // application data. Tests or callers can pass another folder.
        _path = Path.Combine(folder
                                 ?? Path.Combine(
                                     Environment.GetFolderPath(
                                         Environment.SpecialFolder.LocalApplicationData),
                                     "DalrovioBilling", "CloudSessions"),
                             "staff-password-pending.v1.json");
    }

    /// <summary>A missing, truncated, or unreadable file means "no marker".
    /// A lost marker is recoverable because Admin can re-arm it from a seeded
    /// staff office; corrupt JSON must never wedge startup.</summary>
    public CloudStaffPasswordChangeMarker? Read()
    {
        try
        {
            // A JSON literal null also ends up as "no marker", because the pattern below fails on
            // a null record.
            if (!File.Exists(_path)) return null;
            var marker = System.Text.Json.JsonSerializer
                .Deserialize<CloudStaffPasswordChangeMarker>(File.ReadAllText(_path), Json);
            // The marker is kept only if it has a non-empty username and neither id is Guid.Empty.
            // For example, a file whose FirmId deserialized as Guid.Empty reads as null and no
            // gate applies.
            return marker is { FirmId: var firm, DeviceId: var device,
                Username: { Length: > 0 } } && firm != Guid.Empty
                   && device != Guid.Empty
                ? marker
                : null;
        }
        catch (Exception ex) when (ex is IOException
            or System.Text.Json.JsonException
            or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are absorbed. Any other exception still propagates
            // to the caller.
            return null;
        }
    }

    public void Save(CloudStaffPasswordChangeMarker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        // The folder may not exist yet on the first issuance, so it is created before the temp
        // file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a sibling .tmp file and then moving it over the target means a crash
        // mid-write leaves either the old marker or a stray temp file, never a half-written
        // marker. The next Save overwrites any leftover temp.
        var temp = _path + ".tmp";
        File.WriteAllText(temp,
            System.Text.Json.JsonSerializer.Serialize(marker, Json));
        File.Move(temp, _path, overwrite: true);
    }

    public void Clear()
    {
        try
        {
            // File.Delete does not throw when the file is already missing, so clearing twice is
            // harmless.
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort; the next save simply overwrites it.
        }
    }
}

/// <summary>Pure gate rules, isolated from file I/O and sessions so their
/// matrix is immediate tests.</summary>
public static class CloudStaffPasswordGate
{
    /// <summary>True while the shell must replace the accounting workflow with
    /// mandatory Change Password: a valid marker, for THIS firm and device,
    /// while the just-issued session is live. The signed-in username is
    /// deliberately not part of the binding — a typed username is not a
    /// reliable identity (case, or signing in by email). On a server the
    /// accepted password change replaces every session (including the caller's
    /// own), so an honestly changed password converts here and the accounting
    /// workflow appears; on an offline device nothing did, so Stale sheds it.</summary>
    public static bool MustChangeFirst(
        CloudStaffPasswordChangeMarker? marker, Guid? linkedFirmId, Guid deviceId,
        CloudSessionState session) =>
        marker is not null
        && linkedFirmId == marker.FirmId
        && deviceId == marker.DeviceId
        && session != CloudSessionState.Available;

    /// <summary>A marker that can never accept a new executable session — a
    /// different firm or device — no longer describes this installation and
    /// must be cleared rather than left to strand a later, correct binding.</summary>
    public static bool IsStale(
        CloudStaffPasswordChangeMarker? marker, Guid? linkedFirmId, Guid deviceId) =>
        marker is not null
        && (deviceId != marker.DeviceId
            || (linkedFirmId is { } firm && firm != marker.FirmId));

    /// <summary>Startup + first-run helper shared by App.OnStartup and the
    /// Create-Admin → login path: clears a stale marker, keeps a still-valid
    /// one while its sync is working (a transient failure may recover
    /// without a new successful sync), and otherwise returns the step the
    /// shell must interpose. Returns null when no gate applies — including
    /// NotLinked, where accounting is blocked for a different reason and the
    /// marker is left untouched for a later relink check.</summary>
    public static CloudStaffPasswordStep? PendingAtStartup(
        ICloudStaffPasswordPendingStore pending,
        Func<CloudFirmBinding?> currentLink,
        IDeviceIdentityProvider identity,
        Func<CloudFirmBinding, Guid, CloudSessionState> sessionState)
    {
        // The marker is read first so that the link and the device identity are only looked up
        // when a marker exists.
        var marker = pending.Read();
        if (marker is null) return null;
        var link = currentLink();
        // With no link at all the method returns before the staleness check, so the marker is kept
        // rather than cleared.
        if (link is null) return null;
        // GetOrCreate may create the device identity if none exists yet.
        var deviceId = identity.GetOrCreate().DeviceId;
        // A marker for another device is always stale. A marker for another firm counts as stale
        // only while some firm is linked. For example, if the marker names firm A and firm B is
        // linked, the marker is cleared and null is returned.
        if (IsStale(marker, link.CloudFirmId, deviceId))
        {
            pending.Clear();
            return null;
        }
        // The session-state delegate is called only for a non-stale marker. The step pairs the
        // marker with this exact link instance, so later execution uses the binding checked here.
        return MustChangeFirst(marker, link.CloudFirmId, deviceId,
                   sessionState(link, deviceId))
            ? new CloudStaffPasswordStep(marker, link)
            : null;
    }
}

/// <summary>A pending mandatory change bound to its exact cloud link: executing
/// can never mix one verified firm's identity with another's link.</summary>
public sealed record CloudStaffPasswordStep(
    CloudStaffPasswordChangeMarker Marker, CloudFirmBinding Link);
