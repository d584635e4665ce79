/*
 * Checks staff sign-in, the forced password change and invite enrollment against the cloud. Every
 * path rejects bad input before any network call, then builds a client through the injected
 * factory. Sign-in and enrollment completion get the device id and protected credential from
 * Installation. Each cloud reply is compared with the firm and device that were asked for, and any
 * difference is refused with the Mismatch text. Enrollment takes two calls in order:
 * PrepareEnrollmentAsync returns a challenge and a firm id, and CompleteEnrollmentAsync must be
 * given that same prepared reply. Explain turns refusal codes into text a shop can act on.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The desktop side of staff sign-in.
///
/// This moves NO data. It checks a staff member's username and password against the cloud,
/// completes a forced password change, and enrolls this PC from an owner's invite.
///
/// The shop's own sign-in is unchanged: the cloud being down must never stop a shop
/// working. The one thing this touches locally is the protected device credential,
/// and only to mint it once.
/// </summary>
public sealed class DesktopCloudStaffService
{
    /// <summary>
    /// The marker that begins the account identifier of a staff claim.
    /// </summary>
    public const string AccountIdentifierPrefix = "staff:";

    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    /// <summary>
    /// Maps a cloud origin to a client. A failed Result makes Connect return null, which every
    /// public method reports as NoCloud.
    /// </summary>
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;

    private const string NoCloud = "A valid https cloud address is required.";
    private const string NoCredential = "This PC's protected cloud key could not be prepared. Contact support.";
    private const string Mismatch = "Meltedex Cloud answered for a different shop or PC. Nothing was changed on this PC.";
    private const string Unreadable = "Meltedex Cloud sent a reply this version could not read. Update Meltedex Billing.";
    private const string ProofExpired = "The time to change your password ran out. Sign in again with the temporary password.";

    public DesktopCloudStaffService(
        IDeviceIdentityProvider identity,
        IDeviceCredentialProvider credentials,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        _identity = identity;
        _credentials = credentials;
        // The default factory passes the interactive timeout, because these calls run while a
        // person waits at the screen.
        _clientFactory = clientFactory ?? (address => CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout));
    }

    /// <summary>The account identifier a staff claim carries.</summary>
    public static string AccountIdentifierFor(string username) =>
        AccountIdentifierPrefix + username.Trim();

    /// <summary>Whether an account identifier belongs to a staff member.</summary>
    public static bool IsStaffIdentifier(string? accountIdentifier) =>
        accountIdentifier?.StartsWith(AccountIdentifierPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Verifies a staff member's username and password against Meltedex Cloud.
    ///
    /// The proof is this call's response and nothing else; there is deliberately no
    /// local copy of either secret to check against. A wrong username and a wrong
    /// password come back as the same refusal.
    /// </summary>
    public async Task<Result<DesktopCloudStaffSignIn>> SignInAsync(
        string cloudOrigin,
        Guid firmId,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // This is checked first, so an unlinked firm never reaches the network and never makes
        // Installation create a credential.
        if (firmId == Guid.Empty)
        {
            return Fail<DesktopCloudStaffSignIn>("Link this firm to Meltedex Cloud first.");
        }

        if (!CloudStaffWire.IsUsableUsername(username))
        {
            return Fail<DesktopCloudStaffSignIn>("Enter the staff username your shop gave you: 3 to 16 letters, digits or + . _ -");
        }

        // Only emptiness and the 128-character cap are checked. The password is sent untrimmed, so
        // leading and trailing spaces count as part of it.
        if (string.IsNullOrEmpty(password) || password.Length > 128)
        {
            return Fail<DesktopCloudStaffSignIn>("Enter your password.");
        }

        var client = Connect(cloudOrigin);
        if (client is null)
        {
            return Fail<DesktopCloudStaffSignIn>(NoCloud);
        }

        // This runs only after the input checks and a usable client, because the credential
        // provider's GetOrCreate may create and store this firm's credential.
        var installation = Installation(firmId);
        if (installation is not { } pair)
        {
            return Fail<DesktopCloudStaffSignIn>(NoCredential);
        }

        var (deviceId, credential) = pair;

        // The username is sent trimmed, matching AccountIdentifierFor, and the password is sent
        // exactly as typed. The device credential is passed as a separate argument, not as a
        // request field.
        var login = await client.StaffLoginAsync(new CloudLoginRequest
        {
            StaffUsername = username.Trim(),
            Password = password,
            FirmId = firmId,
            DeviceId = deviceId,
            ClientName = "Meltedex Billing Desktop"
        }, credential, cancellationToken);

        if (!login.Success || login.Value is null)
        {
            return Fail<DesktopCloudStaffSignIn>(Explain(login.ErrorCode, login.Failure));
        }

        var response = login.Value;
        // A successful login that names another firm or device is still refused. For example, a
        // reply for device B while this PC is device A gives Mismatch.
        if (response.FirmId != firmId || response.DeviceId != deviceId)
        {
            return Fail<DesktopCloudStaffSignIn>(Mismatch);
        }

        // One firm, and it is the one this username was asked for. A staff member is
        // signed in per firm, so the list cannot hold more than one here. Refusing anything
        // but exactly that is what stops a malformed or substituted reply from pointing
        // this username at a different shop.
        var firm = response.Firms.Count == 1 && response.Firms[0].FirmId == firmId ? response.Firms[0] : null;
        if (firm is null)
        {
            return Fail<DesktopCloudStaffSignIn>(Mismatch);
        }

        if (response.PasswordChangeRequired)
        {
            // A password-change reply must carry a proof and no tokens. A reply holding both is
            // treated as unreadable rather than trusted either way.
            if (string.IsNullOrWhiteSpace(response.PasswordChangeProof) || response.Tokens is not null)
            {
                return Fail<DesktopCloudStaffSignIn>(Unreadable);
            }

            // Tokens stay null in this branch. The proof and its expiry go to the caller for
            // ChangePasswordAsync, and the caller then signs in again.
            return Result<DesktopCloudStaffSignIn>.Ok(new DesktopCloudStaffSignIn(
                firmId, deviceId, firm, null, response.PasswordChangeProof, response.PasswordChangeProofExpiresAtUtc));
        }

        // A normal sign-in needs tokens with a non-blank access token, and its proof fields stay
        // null.
        return response.Tokens is null || string.IsNullOrWhiteSpace(response.Tokens.AccessToken)
            ? Fail<DesktopCloudStaffSignIn>(Unreadable)
            : Result<DesktopCloudStaffSignIn>.Ok(new DesktopCloudStaffSignIn(
                firmId, deviceId, firm, response.Tokens, null, null));
    }

    /// <summary>
    /// Completes the forced first-password change using the short-lived proof from
    /// <see cref="SignInAsync" />. Nothing is stored locally: the old and new passwords
    /// travel to Meltedex Cloud and are checked there. This PC's protected credential does
    /// not change, so the sign-in the caller then redoes uses the same credential.
    /// </summary>
    public async Task<Result> ChangePasswordAsync(
        string cloudOrigin,
        string proof,
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        // A blank proof means there is no open change window, so the message asks for a new
        // sign-in rather than a retry.
        if (string.IsNullOrWhiteSpace(proof))
        {
            return Result.Fail(ProofExpired);
        }

        // Length is counted in UTF-16 chars: 7 chars fails, 8 passes, 128 passes and 129 fails.
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8 || newPassword.Length > 128)
        {
            return Result.Fail("Choose a new password of 8 to 128 characters.");
        }

        // The comparison is ordinal, so a new password that differs from the temporary one only in
        // letter case is accepted.
        if (string.Equals(newPassword, currentPassword, StringComparison.Ordinal))
        {
            return Result.Fail("Choose a new password different from the one you were given.");
        }

        // No device id or credential is read here. The request carries only the proof and the two
        // passwords.
        var client = Connect(cloudOrigin);
        if (client is null)
        {
            return Result.Fail(NoCloud);
        }

        var result = await client.ChangeStaffPasswordAsync(new CloudStaffPasswordChangeRequest
        {
            Proof = proof,
            CurrentPassword = currentPassword,
            NewPassword = newPassword
        }, cancellationToken);

        if (result.Success)
        {
            return Result.Ok();
        }

        // The cloud can still reject a password that passed the local checks. invalid_request
        // reuses the local length text, and invalid_proof sends the user back to sign in.
        var message = result.ErrorCode switch
        {
            "invalid_proof" => ProofExpired,
            "invalid_request" => "Choose a new password of 8 to 128 characters.",
            _ => Explain(result.ErrorCode, result.Failure),
        };

        return Result.Fail(message);
    }

    /// <summary>
    /// Reserves the invited staff identity and returns a short-lived challenge. Nothing is
    /// stored locally and the temporary password is sent once and never logged.
    /// </summary>
    public async Task<Result<CloudStaffEnrollmentPrepareResponse>> PrepareEnrollmentAsync(
        string cloudOrigin,
        string inviteCode,
        string username,
        string password,
        string? displayName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inviteCode))
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>("Enter the invite code your shop gave you.");
        }

        if (!CloudStaffWire.IsUsableUsername(username))
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>("Enter the staff username your shop gave you: 3 to 16 letters, digits or + . _ -");
        }

        if (string.IsNullOrEmpty(password) || password.Length > 128)
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>("Enter the temporary password your shop gave you.");
        }

        var client = Connect(cloudOrigin);
        if (client is null)
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>(NoCloud);
        }

        Guid deviceId;
        try
        {
            // Only the device id is read here, not the credential. The firm is unknown until the
            // cloud answers, and the credential is keyed by firm and device.
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>(NoCredential);
        }

        // A blank display name falls back to the machine name. Either one is cut to 100 chars, so
        // a 130-char name sends its first 100.
        var machine = string.IsNullOrWhiteSpace(displayName) ? Environment.MachineName : displayName.Trim();
        var result = await client.PrepareStaffEnrollmentAsync(new CloudStaffEnrollmentPrepareRequest(
            inviteCode.Trim(),
            username.Trim(),
            password,
            deviceId,
            machine.Length > 100 ? machine[..100] : machine,
            "Desktop"), cancellationToken);

        if (!result.Success || result.Value is null)
        {
            // invalid_invite and invalid_request share one message, so the reply never says
            // whether the invite, the username or the password was wrong.
            var message = result.ErrorCode switch
            {
                "invalid_invite" or "invalid_request"
                    => "That invite, username or password is not right, or the invite has expired. Ask the owner for a new invite.",
                _ => Explain(result.ErrorCode, result.Failure),
            };
            return Fail<CloudStaffEnrollmentPrepareResponse>(message);
        }

        var prepared = result.Value;
        // The prepared reply must name this PC's device, a non-empty firm and a non-blank
        // challenge. CompleteEnrollmentAsync uses its FirmId to create the credential.
        if (prepared.DeviceId != deviceId || prepared.FirmId == Guid.Empty || string.IsNullOrWhiteSpace(prepared.Challenge))
        {
            return Fail<CloudStaffEnrollmentPrepareResponse>(Mismatch);
        }

        return Result<CloudStaffEnrollmentPrepareResponse>.Ok(prepared);
    }

    /// <summary>
    /// Completes the prepared enrollment with this PC's protected credential and returns
    /// the cloud's answer, once its registration matches this firm and this PC.
    /// </summary>
    public async Task<Result<CloudStaffEnrollmentCompleteResponse>> CompleteEnrollmentAsync(
        string cloudOrigin,
        CloudStaffEnrollmentPrepareResponse prepared,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);

        var client = Connect(cloudOrigin);
        if (client is null)
        {
            return Fail<CloudStaffEnrollmentCompleteResponse>(NoCloud);
        }

        // This loads or creates the credential for the firm named during prepare. If the device id
        // now differs from the one prepare sent, nothing is sent.
        var installation = Installation(prepared.FirmId);
        if (installation is not { } pair || pair.DeviceId != prepared.DeviceId)
        {
            return Fail<CloudStaffEnrollmentCompleteResponse>(NoCredential);
        }

        var (deviceId, credential) = pair;

        // Only the challenge and the credential are sent; the temporary password went out once, in
        // the prepare step.
        var result = await client.CompleteStaffEnrollmentAsync(new CloudStaffEnrollmentCompleteRequest(
            prepared.Challenge, credential), cancellationToken);

        if (!result.Success || result.Value is null)
        {
            // invalid_challenge means the prepare step has to run again to get a new challenge.
            var message = result.ErrorCode switch
            {
                "invalid_challenge" => "Setting up this PC took too long. Start again with the same invite.",
                "device_limit_reached" => "Your shop's plan has no free place for another PC. Ask the owner to free one, then try again.",
                _ => Explain(result.ErrorCode, result.Failure),
            };
            return Fail<CloudStaffEnrollmentCompleteResponse>(message);
        }

        var completed = result.Value;
        // The outer reply and its Registration must both name the prepared firm and this device,
        // and the registration needs a device code. If any one differs, the result is Mismatch.
        if (completed.FirmId != prepared.FirmId || completed.DeviceId != deviceId
            || completed.Registration is null || completed.Registration.FirmId != prepared.FirmId
            || completed.Registration.DeviceId != deviceId || string.IsNullOrWhiteSpace(completed.Registration.DeviceCode))
        {
            return Fail<CloudStaffEnrollmentCompleteResponse>(Mismatch);
        }

        return Result<CloudStaffEnrollmentCompleteResponse>.Ok(completed);
    }

    private CloudApiClient? Connect(string cloudOrigin)
    {
        var client = _clientFactory(cloudOrigin);
        // A failed factory Result becomes null, so callers only need a null check.
        return client.Success ? client.Value : null;
    }

    /// <summary>
    /// This machine's cloud device id and its protected device credential.
    ///
    /// The same two values the shop's own linking uses, so changing who is signed in on
    /// a PC that is already linked reuses that device; it cannot mint a second device.
    /// </summary>
    private (Guid DeviceId, string Credential)? Installation(Guid firmId)
    {
        try
        {
            // The device id is read first, because the credential provider is keyed by firm and
            // device id.
            var deviceId = _identity.GetOrCreate().DeviceId;
            return (deviceId, _credentials.GetOrCreate(firmId, deviceId).Credential);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Only the four listed exception types become null here. Any other exception
            // propagates to the public method that called this.
            return null;
        }
    }

    /// <summary>
    /// Turns a cloud refusal into something a shop's owner can act on.
    ///
    /// A wrong username and a wrong password are deliberately the same reply; saying
    /// which one was wrong would tell a guesser which half to keep.
    /// </summary>
    private static string Explain(string? code, CloudApiFailure failure) => code switch
    {
        "too_many_attempts" => "Too many attempts. Wait a few minutes and try again.",
        "account_unavailable" => "This shop's Meltedex Cloud access is not available right now. Ask the owner to check the subscription.",
        _ when failure == CloudApiFailure.Authentication =>
            "That username or password was not accepted. Check both, or ask the owner to reset your password.",
        _ => CloudLinkService.Describe(failure),
    };

    private static Result<T> Fail<T>(string error) => Result<T>.Fail(error);
}
