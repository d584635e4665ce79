/*
 * Parses the account field, builds a client for the given cloud address, reads this computer's
 * device id and sends one login carrying all three. It stops at the first step that fails and
 * returns a sentence ready to show. A successful login ends one of two ways. Either the account
 * must still pick a firm, so the firm list comes back without tokens, or tokens arrive and are
 * returned with an owner-login proof built from the same origin, identifier and password.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Signs in to the cloud this desktop points at: reads the device
/// identity, logs in, and either takes the single firm the account spans
/// or hands back the list when it must ask which.
/// </summary>
internal static class CloudSignIn
{
    /// <summary>
    /// A failure is the finished sentence the drawer shows; success is
    /// either a chosen firm's token pair or the firm list still to
    /// pick from.
    /// </summary>
    public static async Task<Result<CloudSignInResult>> SignInAsync(
        Func<string, Result<CloudApiClient>> clientFactory,
        IDeviceIdentityProvider identity,
        string? cloudAddress,
        string accountIdentifier,
        string password,
        Guid? firmId,
        CancellationToken cancellationToken)
    {
        // One sign-in field takes both kinds of account: a mobile number,
        // or for an older account its email.
        if (!CloudAccountIdentifier.TryRead(accountIdentifier, out CloudAccountIdentifier identifier))
        {
            return Result<CloudSignInResult>.Fail(
                "Enter the mobile number you signed up with - or, for an older account, its email.");
        }

        // A client that cannot be built ends the sign-in with the factory's own error text, before
        // the device identity is touched.
        Result<CloudApiClient> client = clientFactory(cloudAddress!);
        if (!client.Success || client.Value is null)
        {
            return Result<CloudSignInResult>.Fail(client.Error);
        }

        // The device identity goes with the login.
        Guid deviceId;
        // Only these three exception kinds become a message; any other exception from the identity
        // provider propagates to the caller.
        try
        {
            deviceId = identity.GetOrCreate().DeviceId;
        }
        catch (Exception exc) when (exc is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result<CloudSignInResult>.Fail(
                "This installation's device identity could not be read. Contact support.");
        }

        CloudApiResult<CloudLoginResponse> login = await client.Value.LoginAsync(
            new CloudLoginRequest
            {
                Phone = identifier.Phone,
                Email = identifier.Email,
                Password = password ?? string.Empty,
                FirmId = firmId,
                DeviceId = deviceId,
                ClientName = "Meltedex Billing Desktop",
            },
            cancellationToken);
        // Only an authentication failure gets the wording and lockout hint here; every other
        // failure kind is worded by CloudLinkService.Describe.
        if (!login.Success || login.Value is null)
        {
            return Result<CloudSignInResult>.Fail(
                login.Failure == CloudApiFailure.Authentication
                    // The retry message names the kind of account entered.
                    ? identifier.Phone is null
                        ? "That email or password was not accepted. After 5 wrong passwords, sign-in waits 15 minutes: wait, then try once."
                        : "That mobile number or password was not accepted. After 5 wrong passwords, sign-in waits 15 minutes: wait, then try once."
                    : CloudLinkService.Describe(login.Failure));
        }

        CloudLoginResponse answer = login.Value;
        // The firm pick is checked before tokens, since a selection answer is returned as success
        // with a null token pair; a missing firm list becomes an empty one.
        if (answer.RequiresFirmSelection)
        {
            return Result<CloudSignInResult>.Ok(new CloudSignInResult(
                true, answer.Firms ?? Array.Empty<CloudFirmChoice>(), null, identifier.Value));
        }
        // Without a pick to make, a login that returned no tokens is treated as a failure.
        if (answer.Tokens is null)
        {
            return Result<CloudSignInResult>.Fail("The cloud did not return a usable session.");
        }
        return Result<CloudSignInResult>.Ok(new CloudSignInResult(
            false, answer.Firms ?? Array.Empty<CloudFirmChoice>(), answer.Tokens, identifier.Value)
        {
            OwnerLogin = CloudOwnerLoginProof.FromResponse(
                answer, client.Value.Origin.AbsoluteUri, identifier.Value, password ?? string.Empty),
        });
    }
}
