/*
 * Derives a per-firm machine key by hashing a versioned prefix, the firm id and this machine's
 * fingerprint. For reads the fingerprint from MachineFingerprint.Current and turns the listed read
 * failures into null, while Derive stays a pure function of its two inputs.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>A machine's identity against one firm's books, derived locally from the firm id
/// and this machine's stable fingerprint; only the derived hash is exposed.</summary>
public static class CloudMachineKey
{
    /// <summary>This machine against one firm, or null when no stable fingerprint is
    /// available this run.</summary>
    public static string? For(Guid firmId)
    {
        try
        {
            // Only the four exception types listed below are caught; any other failure propagates
            // to the caller.
            return Derive(firmId, MachineFingerprint.Current());
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                       or System.UnauthorizedAccessException
                                       or System.Security.SecurityException
                                       or InvalidOperationException)
        {
            // Null means no key for this run; Derive is never reached when the fingerprint read
            // fails.
            return null;
        }
    }

    /// <summary>SHA-256 over a fixed, versioned prefix, the firm's lowercase text form and
    /// the fingerprint, as upper-case hex. The firm is bound in so one device signed in at
    /// two firms presents two unrelated keys. The prefix's version lets the derivation
    /// change without colliding with keys already stored. Pure and deterministic - the same
    /// pair always yields the same key on every run.</summary>
    public static string Derive(Guid firmId, string fingerprint) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"meltedex-cloud-machine-v1\n{firmId:D}\n{fingerprint}")));
}
