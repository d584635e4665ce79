/*
 * Keeps a time anchor for this machine in two sealed files that survive crashes and only ever move
 * forward. ReadSlot opens each copy and classes it as missing, locked, unusable or usable, and
 * Read keeps the later usable time. Advance relies on Read: it stops while a copy is locked or the
 * anchor is under an hour old, moves damaged copies aside, then seals a new ClockState and writes
 * it through DurableFile. The protect and unprotect delegates must undo each other, since every
 * copy written is read back through them.
 */
using System.Text.Json;

namespace Meltedex.Billing.Core;

/// <summary>
/// The durable half of the offline clock anchor: a vault file, sealed by the supplied protector, that is
/// only ever raised, and only by at least <see cref="MinimumStep"/>. A missing vault reads as "no anchor";
/// a vault that is there but cannot be used reads as damaged or unavailable, never as "never seen".
/// </summary>
/// <remarks>
/// Files: <see cref="PrimaryPath"/> (current) plus <see cref="PreviousPath"/>, the last two values that
/// were written. An advance copies a readable current copy over the previous one, then replaces the current
/// one; each write is write-through and atomically renamed. The previous copy is also the recovery path when
/// the current copy rots.
/// </remarks>
public sealed class LicenseClockVault
{
    /// <summary>The lower bound on an advance: the anchor is not rewritten more often than this.</summary>
    public static readonly TimeSpan MinimumStep = TimeSpan.FromHours(1);

    /// <summary>How many times a copy that cannot be opened is retried before it counts as locked.</summary>
    const int ReadAttempts = 3;

    /// <summary>
    /// ReadSlot turns any exception from _unprotect into a damaged copy instead of letting it
    /// escape.
    /// </summary>
    readonly Func<byte[], byte[]> _protect;
    readonly Func<byte[], byte[]> _unprotect;

    public LicenseClockVault(string primaryPath, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        PrimaryPath = primaryPath;
        _protect = protect;
        _unprotect = unprotect;
    }

    public string PrimaryPath { get; }
    public string PreviousPath => PrimaryPath + ".prev";

    /// <summary>
    /// The newest anchor among the usable copies, and how the others looked.
    /// <para>Reads BOTH copies and takes the maximum: a missing, zero-length or undecryptable current
    /// copy must never mask a good previous one. A copy from another machine is set aside, never trusted.</para>
    /// </summary>
    public LicenseClockReading Read(string machineId)
    {
        var primary = ReadSlot(PrimaryPath, machineId);
        var previous = ReadSlot(PreviousPath, machineId);

        DateTime? best = null;
        foreach (var slot in new[] { primary, previous })
        {
            // Example: primary 10:00 and previous 09:00 gives 10:00; a primary that fails to
            // decrypt has no Utc, so the previous copy's 09:00 wins.
            if (slot.Utc is { } utc && (best is null || utc > best.Value))
                best = utc;
        }
        if (best is not null)
        {
            // The note only describes the primary; a problem with the previous copy alone goes
            // unreported while some copy is usable.
            string? note = primary.Problem is null
                ? null
                : "primary copy unusable (" + primary.Problem + "); previous copy used";
            return new LicenseClockReading(best, Damaged: false, Unavailable: false, note);
        }

        // Nothing usable. A file that is there but cannot be opened is reported as unavailable,
        // not as "no anchor".
        if (primary.Locked || previous.Locked)
            return new LicenseClockReading(null, Damaged: false, Unavailable: true, "the licence clock could not be opened right now");

        // Reached only when no copy is locked or usable, so a present copy here failed to decode,
        // had an unknown version or came from another machine; the primary's reason is preferred.
        if (primary.Present || previous.Present)
            return new LicenseClockReading(null, Damaged: true, Unavailable: false, primary.Problem ?? previous.Problem);

        return LicenseClockReading.Empty;
    }

    /// <summary>
    /// Raise the stored anchor, but only by at least <see cref="MinimumStep"/>. Returns whether anything
    /// was written.
    /// <para>Never lowers the anchor, and writes nothing while the vault cannot be opened.</para>
    /// </summary>
    public bool Advance(string machineId, DateTime utcNow)
    {
        // ToUniversalTime treats Unspecified as local, so the comparison with the stored UTC
        // anchor is like for like.
        var now = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();

        var reading = Read(machineId);
        if (reading.Unavailable)
            return false;
        // Example: anchor 10:00 gives no write at 10:59 and a write at 11:00. A now earlier than
        // the anchor also lands here, which keeps the anchor from ever going down.
        if (reading.LastSeenUtc is { } current && now < current + MinimumStep)
            return false;

        // A damaged vault is moved aside rather than written over.
        if (reading.Damaged)
            QuarantineUnreadable();

        // The machine id is stored normalised, to match ReadSlot's comparison, which normalises
        // both sides.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new ClockState(Version: 1, OfflineLicense.NormalizeMachineId(machineId), now));
        var sealed_ = _protect(plain);

        Directory.CreateDirectory(Path.GetDirectoryName(PrimaryPath)!);
        // Only demote the current copy if it is actually readable: promoting garbage over the good
        // ".prev" would destroy the last trustworthy anchor.
        var current_ = ReadSlot(PrimaryPath, machineId);
        // Read reports only the best time, not which copy gave it, so the primary is checked on
        // its own; after a quarantine it is gone and nothing is demoted.
        if (current_.Utc is not null)
            DurableFile.Write(PreviousPath, File.ReadAllBytes(PrimaryPath));
        // The primary is written last: a crash between the two writes leaves both copies with the
        // old value, which Read still accepts.
        DurableFile.Write(PrimaryPath, sealed_);
        return true;
    }

    /// <summary>
    /// Move every existing copy to a "<c>.unreadable</c>" name, so no new anchor is ever written on top of
    /// one. Returns whether every copy could be moved; a copy that is held open or cannot be moved is left
    /// where it is.
    /// </summary>
    public bool QuarantineUnreadable()
    {
        bool aSideAll = true;
        foreach (var file in new[] { PrimaryPath, PreviousPath })
        {
            if (!File.Exists(file)) continue;
            try
            {
                // The timestamp and a GUID keep each quarantine name distinct from earlier
                // backups.
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                File.Move(file, $"{file}.unreadable-{stamp}-{Guid.NewGuid():N}.bak");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                aSideAll = false;
            }
        }
        return aSideAll;
    }

    Slot ReadSlot(string path, string machineId)
    {
        // Problem stays null for a missing copy, so Read's note and damage check ignore it.
        if (!File.Exists(path))
            return new Slot(Present: false, Locked: false, Utc: null, Problem: null);

        // A sharing violation is a bounded wait, not proof of damage: retry a few times before the
        // copy is reported as locked.
        byte[]? sealedBytes = null;
        for (int attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try { sealedBytes = File.ReadAllBytes(path); break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == ReadAttempts)
                    return new Slot(Present: true, Locked: true, Utc: null, Problem: ex.GetType().Name);
                // Waits 40 ms, then 80 ms; the third failure returns instead of sleeping, so a
                // locked copy costs at most 120 ms.
                Thread.Sleep(40 * attempt);
            }
        }

        try
        {
            // sealedBytes is set here, because the loop either breaks after a read or returns on
            // the last failure.
            var state = JsonSerializer.Deserialize<ClockState>(_unprotect(sealedBytes!));
            if (state is null || state.Version != 1)
                return new Slot(Present: true, Locked: false, Utc: null, Problem: "unknown format");
            // A copy from another computer counts as present but unusable, so on its own it makes
            // the vault damaged, not empty.
            if (!string.Equals(OfflineLicense.NormalizeMachineId(state.MachineId), OfflineLicense.NormalizeMachineId(machineId), StringComparison.Ordinal))
                return new Slot(Present: true, Locked: false, Utc: null, Problem: "made on another computer");
            var utc = state.LastSeenUtc.Kind == DateTimeKind.Utc ? state.LastSeenUtc : state.LastSeenUtc.ToUniversalTime();
            return new Slot(Present: true, Locked: false, Utc: utc, Problem: null);
        }
        catch (Exception ex) { return new Slot(Present: true, Locked: false, Utc: null, Problem: ex.GetType().Name); }
    }

    /// <summary>The content of the vault — sealed as a whole by <see cref="_protect"/>.</summary>
    private sealed record ClockState(int Version, string MachineId, DateTime LastSeenUtc);

    /// <summary>
    /// Present with Locked means the file could not be opened; Present with a null Utc means it was
    /// opened but could not be used.
    /// </summary>
    private sealed record Slot(bool Present, bool Locked, DateTime? Utc, string? Problem);
}

/// <summary>The newest usable anchor of the licence clock, and whether the vault was damaged or could
/// not be opened; Detail says why.</summary>
public sealed record LicenseClockReading(DateTime? LastSeenUtc, bool Damaged, bool Unavailable, string? Detail)
{
    public static LicenseClockReading Empty { get; } = new(null, Damaged: false, Unavailable: false, null);
}
