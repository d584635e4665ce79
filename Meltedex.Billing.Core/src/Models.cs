/*
 * Builds and checks offline password-recovery tokens of the form prefix.payload.signature, where
 * the payload is the JSON of a PasswordResetPayload and the signature is ECDSA with SHA-256 over
 * those exact JSON bytes. Sign makes the token with a private key. Validate strips whitespace,
 * splits the token, verifies it with a PEM public key and then checks version, computer,
 * administrator, request ID and dates in that order. It returns either the payload or one error
 * message. PaymentAccount holds a bank or UPI destination and derives display names, a cleaned
 * copy and a detail comparison from one shared trimming rule.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;

namespace Meltedex.Billing.Core;

/// <summary>
/// Offline password-recovery key for the local administrator.
/// It contains no password and is signed with a private key held by support.
/// The app verifies it with a public key.
/// </summary>
public sealed record PasswordResetPayload(
    int Version,
    string MachineId,
    string Username,
    string RequestId,
    DateTime IssuedUtc,
    string ExpiresOn);

/// <summary>
/// Error is set only on invalid results and Reset only on valid ones, as the two factories below
/// guarantee.
/// </summary>
public sealed record PasswordResetValidation(
    bool IsValid,
    string? Error,
    PasswordResetPayload? Reset)
{
    public static PasswordResetValidation Valid(PasswordResetPayload reset)
        => new(true, null, reset);

    public static PasswordResetValidation Invalid(string error)
        => new(false, error, null);
}

/// <summary>
/// Keyboard-friendly token format. Admin support can read the payload to
/// confirm machine/user/request, then produce IFTIR1.payload.signature.
/// </summary>
public static class OfflinePasswordReset
{
    /// <summary>
    /// Validate rejects any token whose first dot-separated segment differs from this value.
    /// </summary>
    public const string Prefix = "IFTIR1";

    /// <summary>
    /// The signed bytes are the same bytes embedded in the token, so Validate can verify them
    /// without re-serializing the payload.
    /// </summary>
    public static string Sign(PasswordResetPayload payload, ECDsa privateKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = privateKey.SignData(json, HashAlgorithmName.SHA256);
        return $"{Prefix}.{Base64Url(json)}.{Base64Url(signature)}";
    }

    public static PasswordResetValidation Validate(
        string? key,
        string machineId,
        string username,
        string requestId,
        string publicKeyPem,
        DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(key))
            return PasswordResetValidation.Invalid("Enter the recovery key sent by support.");

        try
        {
            // Every whitespace character is removed, so a key pasted with spaces or line breaks
            // still splits into three parts.
            key = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var parts = key.Split('.');
            if (parts.Length != 3 || parts[0] != Prefix)
                return PasswordResetValidation.Invalid("This is not a valid password recovery key.");

            var json = FromBase64Url(parts[1]);
            var signature = FromBase64Url(parts[2]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature is checked over the raw JSON before deserializing, so no payload field
            // is read from unverified data.
            if (!ecdsa.VerifyData(json, signature, HashAlgorithmName.SHA256))
                return PasswordResetValidation.Invalid("The recovery key signature is invalid.");

            var reset = JsonSerializer.Deserialize<PasswordResetPayload>(json);
            if (reset is null || reset.Version != 1)
                return PasswordResetValidation.Invalid("This recovery-key version is not supported.");
            // Both sides go through OfflineLicense.NormalizeMachineId before an ordinal
            // comparison.
            if (!string.Equals(OfflineLicense.NormalizeMachineId(reset.MachineId), OfflineLicense.NormalizeMachineId(machineId), StringComparison.Ordinal))
                return PasswordResetValidation.Invalid("This recovery key belongs to a different computer.");
            // Usernames match after trimming and ignoring case, so " Admin" matches "admin".
            if (!string.Equals(reset.Username.Trim(), username.Trim(), StringComparison.OrdinalIgnoreCase))
                return PasswordResetValidation.Invalid("This recovery key belongs to a different administrator.");
            // Only letters and digits count, upper-cased, so "ab-12 cd" matches "AB12CD".
            if (!string.Equals(NormalizeRequest(reset.RequestId), NormalizeRequest(requestId), StringComparison.Ordinal))
                return PasswordResetValidation.Invalid("This recovery key is old or has already been used. Request a new key.");
            // An issue time up to five minutes ahead of utcNow is accepted: with utcNow at 10:00,
            // 10:04 passes and 10:06 fails.
            if (reset.IssuedUtc > utcNow.AddMinutes(5))
                return PasswordResetValidation.Invalid("The recovery key has an invalid issue time.");
            if (!DateOnly.TryParseExact(reset.ExpiresOn, "yyyy-MM-dd", out var expires))
                return PasswordResetValidation.Invalid("The recovery key has an invalid expiry date.");
            // A key issued on day D may expire on D+7 at the latest; D+8 is rejected.
            if (expires > DateOnly.FromDateTime(reset.IssuedUtc).AddDays(7))
                return PasswordResetValidation.Invalid("Recovery keys cannot be valid for more than 7 days.");
            // The expiry day is inclusive, so the key still works on that whole UTC date.
            if (DateOnly.FromDateTime(utcNow) > expires)
                return PasswordResetValidation.Invalid($"This recovery key expired on {expires:dd-MM-yyyy}.");

            return PasswordResetValidation.Valid(reset);
        }
        catch
        {
            // Bad base64, an unreadable PEM, malformed JSON and any other exception all end here
            // with one generic message.
            return PasswordResetValidation.Invalid("The recovery key is damaged or incomplete.");
        }
    }

    public static string NormalizeRequest(string? value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// The token uses URL-safe characters without padding, so it contains only letters, digits,
    /// '-', '_' and the two separating dots.
    /// </summary>
    private static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: a remainder of 2 adds "==" and 3 adds "=". A
        // remainder of 1 adds nothing, so Convert throws and Validate reports a damaged key.
        text += (text.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(text);
    }
}

/// <summary>One named payment destination.</summary>
public sealed record PaymentAccount(string Id, string? Label, string? BankName,
    string? BankAccount, string? BankIfsc, string? BankBranch, string? UpiId,
    bool IsDefault = false, Guid? LedgerSyncId = null,
    bool? OpeningBalanceReviewNeeded = null, string? AccountName = null)
{
    /// <summary>
    /// HasBank is true when any one of the four bank fields is non-blank. IsEmpty also requires a
    /// blank UPI ID.
    /// </summary>
    public bool HasBank => !string.IsNullOrWhiteSpace(BankName) || !string.IsNullOrWhiteSpace(BankAccount)
        || !string.IsNullOrWhiteSpace(BankIfsc) || !string.IsNullOrWhiteSpace(BankBranch);
    public bool IsEmpty => !HasBank && string.IsNullOrWhiteSpace(UpiId);

    /// <summary>True when the account takes UPI payments, that is when it carries a UPI ID.</summary>
    public bool IsUpi => !string.IsNullOrWhiteSpace(UpiId);

    /// <summary>The account's own name on an invoice.</summary>
    public string Name => Clean(Label) ?? Clean(BankName) ?? Clean(UpiId) ?? "Account";

    /// <summary>A short suffix telling two otherwise-identical entries apart in
    /// pickers and lists — the last 4 digits of the account number when there is
    /// one, otherwise the UPI ID.</summary>
    public string? Distinguisher
    {
        get
        {
            // Separators are dropped first. "12-3456 789" becomes "123456789" and shows "···6789",
            // while "12" shows "···12".
            var acc = new string((BankAccount ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (acc.Length > 0)
                return "···" + (acc.Length <= 4 ? acc : acc[^4..]);
            return Clean(UpiId);
        }
    }

    /// <summary>Name plus <see cref="Distinguisher"/> — what pickers actually show.</summary>
    public string DisplayName
    {
        get
        {
            var distinguisher = Distinguisher;
            // The suffix is left off when it equals the name, for example an unlabelled UPI-only
            // account whose Name is already its UPI ID.
            return distinguisher is null || string.Equals(distinguisher, Name, StringComparison.OrdinalIgnoreCase)
                ? Name
                : Name + " · " + distinguisher;
        }
    }

    /// <summary>
    /// Blank strings become null, the IFSC is upper-cased, and an empty Guid becomes null, so
    /// stored copies follow one form.
    /// </summary>
    public PaymentAccount Normalized() => this with
    {
        Label = Clean(Label),
        BankName = Clean(BankName),
        BankAccount = Clean(BankAccount),
        BankIfsc = Clean(BankIfsc)?.ToUpperInvariant(),
        BankBranch = Clean(BankBranch),
        UpiId = Clean(UpiId),
        LedgerSyncId = LedgerSyncId == Guid.Empty ? null : LedgerSyncId,
        AccountName = Clean(AccountName),
    };

    /// <summary>True iff the bank-identifying fields match another entry.</summary>
    public bool SameDetails(PaymentAccount other) =>
        Eq(BankName, other.BankName) && Eq(BankAccount, other.BankAccount) &&
        Eq(BankIfsc, other.BankIfsc) && Eq(BankBranch, other.BankBranch) &&
        Eq(UpiId, other.UpiId) && Eq(AccountName, other.AccountName);

    internal static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Null, blank and differently padded values count as equal, ignoring case. SameDetails
    /// therefore leaves Id, Label and IsDefault out of the match.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);
}
