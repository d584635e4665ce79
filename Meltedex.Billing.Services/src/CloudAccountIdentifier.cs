/*
 * Reads typed sign-in text as either a normalized mobile or a normalized email, with Value
 * returning whichever was set.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// An account identifier typed on the sign-in screen, read as either a mobile number or an email address.
/// </summary>
/// <remarks>
/// <para>What this decides is WHICH form a typed value takes, and only that.</para>
/// </remarks>
public sealed record CloudAccountIdentifier(string? Phone, string? Email)
{
    /// <summary>The value in the form the cloud will use — the normalized mobile or email — and,
    /// without either, an empty string.</summary>
    public string Value => Phone ?? Email ?? string.Empty;

    public static bool TryRead(string? input, out CloudAccountIdentifier identifier)
    {
        // The out value starts empty, so a failed read leaves an identifier whose Value is an
        // empty string.
        identifier = new CloudAccountIdentifier(null, null);
        var value = input?.Trim() ?? string.Empty;
        // The mobile form is tried first, so input that both normalizers accept is kept as a
        // phone.
        if (CloudIdentityFormat.TryNormalizeIndianMobile(value, out var mobile))
        {
            identifier = new CloudAccountIdentifier(mobile, null);
            return true;
        }

        if (CloudIdentityFormat.TryNormalizeEmail(value, out var email, out _))
        {
            identifier = new CloudAccountIdentifier(null, email);
            return true;
        }

        return false;
    }
}
