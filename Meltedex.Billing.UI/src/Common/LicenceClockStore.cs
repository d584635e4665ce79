/*
 * Seals this machine's copy of the licence clock with Windows DPAPI, and passes server-time
 * readings on to the licence gate. Each store call builds a fresh vault over the same file with
 * protect and unprotect delegates, so no clock state is held in memory between calls. The witness
 * keeps no state either: it hands every reading to LicenseGate.ObserveServerTime.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// The DPAPI-sealed store for the copy of the licence high-water mark this machine
/// keeps away from the shared database — the <see cref="LicenseClockWitness"/>.
/// Per-machine and in the user profile: the firm machine holds it, and a SECOND
/// machine on the same firm holds its own, so switching computers neither loses the
/// record nor lets one machine launder the other's rollback.
/// </summary>
internal static class LicenseClockStore
{
    /// <summary>
    /// Protect and Unprotect must be given identical entropy bytes. Changing them leaves every
    /// sealed file already written unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalrovioBilling.LicenceClock.v1");

    internal static string StatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling", "license-clock.dat");

    /// <summary>
    /// CurrentUser scope ties the sealed data to the current Windows user's credentials, so another
    /// account cannot unseal it.
    /// </summary>
    static LicenseClockVault Vault => new(StatePath,
        plain => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser),
        encrypted => ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));

    internal static LicenseClockReading Read(string machineId) => Vault.Read(machineId);

    internal static bool Advance(string machineId, DateTime utcNow) => Vault.Advance(machineId, utcNow);

    internal static bool QuarantineUnreadable() => Vault.QuarantineUnreadable();
}

/// <summary>
/// The <em>ad-hoc</em> server-time observation path: a server clock read outside the
/// startup lookup, feeding the high-water mark in <see cref="LicenseGate"/> (which
/// keeps the DPAPI witness durable and never lets a smaller reading lower the mark).
/// Used by the manual re-check and the offline-grace truth table — Startup's passive
/// lookup (<c>ApplyDatabaseClockObservation</c>) decides independently and carries its
/// own fail-closed microsecond validation.
/// </summary>
internal sealed class LicenseClockWitness : ITrustedClockWitness
{
    public void ServerTimeObserved(DateTime serverUtc)
    {
        // The application's wall clock cannot be trusted by itself. Feed every
        // database observation into the durable high-water mark; it is monotonic
        // (a smaller reading can never lower it) and DPAPI-sealed on this machine.
        LicenseGate.ObserveServerTime(serverUtc);
    }
}
