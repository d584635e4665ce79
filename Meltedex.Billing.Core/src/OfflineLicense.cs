/*
 * Issues and checks offline activation keys made of the prefix, a Base64Url payload and a
 * Base64Url signature joined by dots. The payload is the JSON of a LicensePayload signed with
 * ECDSA over SHA-256. Sign serializes and signs the payload, and Compose builds the key text.
 * Inspect strips whitespace, splits the key and authenticates it against licence keys, then trial
 * keys. It then deserializes the payload, checks its version, machine binding and trial shape, and
 * maps any thrown exception to a damaged-key message. Validate adds the trial issue-date check and
 * a hard expiry cutoff, returning an error for expired keys instead of a grace state.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Meltedex.Billing.Core;

public static class OfflineLicense
{
    public const string Prefix = "DALROVIO1";

    internal const string TrialIssuedInFutureMessage =
        "This trial key is dated later than this computer's date. Check the Windows date and time, then try again.";

    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact UTF-8 bytes, and the same bytes are embedded in the
        // key, so verification never depends on serializing the payload again.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return Compose(payloadBytes, signature);
    }

    internal static string Compose(byte[] payloadBytes, byte[] signature)
        => $"{Prefix}.{Base64Url(payloadBytes)}.{Base64Url(signature)}";

    public static LicenseValidation Validate(
        string key,
        string machineId,
        string publicKeyPem,
        DateTime utcNow)
        => Validate(key, machineId, [publicKeyPem], utcNow);

    /// <summary>
    /// All supplied keys are treated as licence signers, with an empty trial family.
    /// </summary>
    public static LicenseValidation Validate(
        string key,
        string machineId,
        IEnumerable<string> trustedPublicKeyPems,
        DateTime utcNow)
        => Validate(key, machineId, trustedPublicKeyPems, [], utcNow);

    public static LicenseValidation Validate(
        string key,
        string machineId,
        IEnumerable<string> licencePublicKeyPems,
        IEnumerable<string> trialPublicKeyPems,
        DateTime utcNow)
    {
        var inspected = Inspect(key, machineId, licencePublicKeyPems, trialPublicKeyPems);
        if (!inspected.IsValid) return inspected;

        // Unlike LicenseAccessPolicy.Evaluate, this call passes no last trusted time to the
        // issue-date check.
        if (inspected.SignerRole == LicenseSignerRole.Trial &&
            OfflineTrialTerms.IssuedInFuture(inspected.License!, utcNow, null))
        {
            return LicenseValidation.Invalid(TrialIssuedInFutureMessage);
        }

        // ExpiresOn is the last valid day. Comparing calendar dates, not
        // timestamps, keeps an activation usable through its named day.
        if (!string.IsNullOrEmpty(inspected.License!.ExpiresOn))
        {
            if (!DateOnly.TryParseExact(inspected.License!.ExpiresOn, "yyyy-MM-dd", out var expiresOn))
            {
                return LicenseValidation.Invalid("The activation key has an invalid expiry date.");
            }

            // Example: for a key expiring on a given day, a utcNow anywhere in that day passes and
            // the next day fails. The date part of utcNow is used as it stands, whatever its Kind.
            if (DateOnly.FromDateTime(utcNow) > expiresOn)
            {
                return LicenseValidation.Invalid($"This activation expired on {expiresOn:dd-MM-yyyy}.");
            }
        }

        return inspected;
    }

    /// <summary>
    /// Verifies the key's signature and binding but deliberately ignores
    /// calendar expiry, so an expired activation can still be displayed and
    /// its backup exported.
    /// </summary>
    public static LicenseValidation Inspect(string key, string machineId, string publicKeyPem)
        => Inspect(key, machineId, [publicKeyPem]);

    public static LicenseValidation Inspect(
        string key,
        string machineId,
        IEnumerable<string> trustedPublicKeyPems)
        => Inspect(key, machineId, trustedPublicKeyPems, []);

    public static LicenseValidation Inspect(
        string key,
        string machineId,
        IEnumerable<string> licencePublicKeyPems,
        IEnumerable<string> trialPublicKeyPems)
    {
        // Null, empty and whitespace-only keys fail before any parsing.
        if (string.IsNullOrWhiteSpace(key))
        {
            return LicenseValidation.Invalid("Activation key is required.");
        }

        try
        {
            // Removing all whitespace, including line breaks, lets a key pasted across lines or
            // with stray spaces still split into its parts.
            key = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

            var parts = key.Split('.');
            // Exactly three dot-separated parts are required, and the first must match Prefix
            // exactly, so an extra dot anywhere rejects the key.
            if (parts.Length != 3 || parts[0] != Prefix)
            {
                return LicenseValidation.Invalid("This is not a valid Meltedex Billing activation key.");
            }

            // Malformed Base64Url throws here and is reported by the catch below as a damaged key.
            var payloadBytes = FromBase64Url(parts[1]);
            var signature = FromBase64Url(parts[2]);
            // Authenticate first, then decide whose claims may be displayed.
            LicenseSignerRole role;
            // Licence keys are tried first, so a payload that verifies under both families counts
            // as a licence and skips the trial shape rules.
            if (VerifiedByAnyTrustedKey(payloadBytes, signature, licencePublicKeyPems))
            {
                role = LicenseSignerRole.Licence;
            }
            else if (VerifiedByAnyTrustedKey(payloadBytes, signature, trialPublicKeyPems))
            {
                role = LicenseSignerRole.Trial;
            }
            else
            {
                return LicenseValidation.Invalid("The activation key signature is invalid.");
            }

            // The JSON is parsed only after a signature has matched. Invalid JSON throws and lands
            // in the catch.
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            // Only payload versions 1 and 2 are accepted; any other number, or a JSON null
            // payload, is rejected.
            if (payload is null || (payload.Version is not 1 and not 2))
            {
                return LicenseValidation.Invalid("This activation-key version is not supported.");
            }

            // The machine binding is part of the signed payload. Comparing
            // normalized identifiers prevents formatting differences from
            // invalidating an otherwise correct activation key.
            if (!string.Equals(
                    NormalizeMachineId(payload.MachineId),
                    NormalizeMachineId(machineId),
                    StringComparison.Ordinal))
            {
                return LicenseValidation.Invalid("This activation key belongs to a different computer.");
            }

            // Shape rules apply only to trial-signed keys, and a non-null message from ShapeError
            // rejects the key.
            if (role == LicenseSignerRole.Trial)
            {
                var trialError = OfflineTrialTerms.ShapeError(payload);
                if (trialError is not null)
                {
                    return LicenseValidation.Invalid(trialError);
                }
            }

            return LicenseValidation.Valid(payload, role);
        }
        catch (Exception)
        {
            // Any exception from splitting, decoding, deserializing or normalizing becomes this
            // one message, so every other failure is reported through LicenseValidation.Invalid.
            return LicenseValidation.Invalid("The activation key is damaged or incomplete.");
        }
    }

    private static bool VerifiedByAnyTrustedKey(
        byte[] payloadBytes,
        byte[] signature,
        IEnumerable<string> trustedPublicKeyPems)
    {
        // Any trusted key of the family may have signed the payload; licence
        // and trial keys are checked by the caller as separate families.
        foreach (var publicKey in trustedPublicKeyPems)
        {
            // Blank entries are skipped, so a family that is empty or holds only blanks verifies
            // nothing and returns false.
            if (string.IsNullOrWhiteSpace(publicKey)) continue;
            try
            {
                using var signer = ECDsa.Create();
                // A fresh ECDsa object is created and disposed for each key. A PEM that fails to
                // import throws CryptographicException or ArgumentException, which is swallowed.
                signer.ImportFromPem(publicKey);
                if (signer.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // Try the remaining trusted keys.
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so ab12-cd34 and AB12CD34 compare equal.
    /// Inspect applies it to both the signed binding and the local identifier.
    /// </summary>
    public static string NormalizeMachineId(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Uses the URL-safe alphabet without padding, so the encoded parts hold only letters, digits,
    /// hyphens and underscores and never clash with the dot separator.
    /// </summary>
    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: a remainder of 2 adds two '=', 3 adds one and 0
        // adds none. A remainder of 1 is not valid Base64, so FromBase64String throws.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(padded);
    }
}
