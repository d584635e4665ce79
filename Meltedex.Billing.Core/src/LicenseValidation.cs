namespace Meltedex.Billing.Core;

/// <summary>
/// The outcome of verifying a licence: whether it is valid, the reason when it is not, the parsed payload
/// when it is, and which signer role authenticated it.
/// </summary>
public sealed record LicenseValidation(
    bool IsValid,
    string? Error,
    LicensePayload? License)
{
    /// <summary>The key role that authenticated the licence.</summary>
    public LicenseSignerRole SignerRole { get; init; }

    /// <summary>Successful verification carrying the parsed payload.</summary>
    public static LicenseValidation Valid(LicensePayload license) => new(true, null, license);

    /// <summary>
    /// Successful verification carrying the parsed payload AND which key role authenticated it.
    /// </summary>
    public static LicenseValidation Valid(LicensePayload license, LicenseSignerRole role) =>
        new(true, null, license) { SignerRole = role };

    /// <summary>Failed verification with a specific, user-facing-safe reason.</summary>
    public static LicenseValidation Invalid(string error) => new(false, error, null);
}

/// <summary>The key role that authenticated a licence: a paid licence key or a trial key.</summary>
public enum LicenseSignerRole
{
    Licence,
    Trial
}
