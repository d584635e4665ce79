/*
 * Walks this PC through joining a cloud firm in order: sign-in, an optional check of what the plan
 * allows, then registration with certificate and firm checks that yields a PendingCloudActivation,
 * and finally the copy of the books into the local database. Every cloud call uses a client built
 * afresh by the injected factory from the normalized origin, so no client or session state is kept
 * between calls. The prepare steps refuse before anything local is written. ImportFirmAsync is the
 * step that hands the database context to the snapshot importer. Failures return as Result values
 * carrying a message for the user; only null arguments throw.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

/// <summary>
/// Sets up this PC against a firm held in the cloud. It signs in, checks what the chosen
/// firm's plan allows, and registers the PC. It verifies the handed entitlement certificate
/// and fetches the firm's details before anything local changes, so a plan the cloud refuses
/// does not touch this PC. It can afterwards copy the firm's books into the local ledger.
/// </summary>
public sealed class CloudActivationService
{
    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly DesktopEntitlementKeeper _entitlements;
    /// <summary>
    /// Turns a normalized origin into a client, or a failed Result whose Error is passed straight
    /// back to the caller.
    /// </summary>
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;

    /// <summary>
    /// How long copying a firm's books from the cloud may run before it is given up.
    /// </summary>
    public static readonly TimeSpan CopyDeadline = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Shown when the cloud answers that the firm's GST registration has not been chosen yet.
    /// </summary>
    public const string BillingSetupRequired =
        "Choose how this shop is registered for GST before setting up this PC.";

    /// <summary>
    /// Returned when the firm's opening state shows its books have begun and the caller has not
    /// recorded consent to copy them.
    /// </summary>
    private const string BooksBegun =
        "This cloud firm already has entries - for example from the phone app. Setting it up on " +
        "a new PC is not available yet; contact support. Nothing was changed on this PC.";

    /// <param name="clientFactory">Tests stand a fake cloud in front of the workflow.</param>
    public CloudActivationService(
        IDeviceIdentityProvider identity,
        IDeviceCredentialProvider credentials,
        DesktopEntitlementKeeper entitlements,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        _identity = identity;
        _credentials = credentials;
        _entitlements = entitlements;
        // The default builds an HTTP-backed client with the interactive timeout.
        _clientFactory = clientFactory
                         ?? (address => CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout));
    }

    /// <summary>
    /// Step one: sign in with the cloud account the phone uses - the mobile number, and its
    /// e-mail address for a co-owner (empty with a firm id for a bookkeeper or viewer).
    /// </summary>
    public Task<Result<CloudSignInResult>> SignInAsync(
        string cloudAddress,
        string accountIdentifier,
        string password,
        Guid? firmId = null,
        CancellationToken cancellationToken = default)
        => CloudSignIn.SignInAsync(
            _clientFactory, _identity, cloudAddress, accountIdentifier, password, firmId, cancellationToken);

    /// <summary>
    /// Step two for an account: what the cloud says the chosen firm is set up for (and whether
    /// this PC could be handed a licence without replacing another device), in one round-trip.
    /// </summary>
    public async Task<Result<CloudActivationCheck>> CheckAsync(
        string cloudAddress,
        CloudFirmChoice? choice,
        CloudTokenResponse tokens,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudAddress);
        if (origin is null)
        {
            return Result<CloudActivationCheck>.Fail("A valid https cloud address is required.");
        }
        if (choice is null || choice.FirmId == Guid.Empty)
        {
            return Result<CloudActivationCheck>.Fail("Choose the cloud firm to set up on this PC.");
        }
        // A null product list makes the conditional call yield null, which is not true, so a
        // missing list counts the same as a plan without the desktop app; this is settled before
        // any network call.
        if (tokens.Products?.Contains("desktop-cloud") != true)
        {
            return Result<CloudActivationCheck>.Fail(
                "This firm's Meltedex Cloud plan does not include the desktop app. Nothing was changed on this PC.");
        }
        var clientResult = _clientFactory(origin);
        if (!clientResult.Success || clientResult.Value is null)
        {
            return Result<CloudActivationCheck>.Fail(clientResult.Error!);
        }
        var check = await clientResult.Value.DesktopActivationCheckAsync(
            tokens.AccessToken, CloudMachineKey.For(choice.FirmId), cancellationToken);
        // This test must come before the general failure branch; otherwise an older cloud that
        // lacks the route would block setup instead of passing through with a null check.
        if (!check.Success && check.Failure == CloudApiFailure.Refused && check.ErrorCode is null)
        {
            // An older deployment: the lineage check is a newer route, and its absence leaves
            // the ordinary licence route in charge of every decision from here on.
            return Result<CloudActivationCheck>.Ok(new CloudActivationCheck(null));
        }
        // Singled out before the general refusal so this code gets its own message rather than the
        // registration wording.
        if (!check.Success && check.ErrorCode == "billing_setup_required")
        {
            return Result<CloudActivationCheck>.Fail(BillingSetupRequired);
        }
        if (!check.Success || check.Value is null)
        {
            // The failure class and error code are rewrapped as a registration result so the same
            // refusal wording serves both the check and the registration.
            return Result<CloudActivationCheck>.Fail(
                CloudLinkService.DescribeRegistrationRefusal(
                    CloudApiResult<DeviceRegistrationResponse>.Fail(check.Failure, check.ErrorCode)));
        }
        var answer = new CloudActivationCheck(check.Value);
        // A PC the cloud already knows passes even when the account may not add devices, so a role
        // limited this way can still set up again a PC already registered.
        if (!check.Value.MayAddDevice && !check.Value.ThisDeviceRegistered)
        {
            return Result<CloudActivationCheck>.Fail(
                "Only the owner or an administrator can set up a new PC. Sign in with the owner's " +
                "mobile number. Nothing was changed on this PC.");
        }
        // Fails only when there is neither a free slot nor any device to replace; with replaceable
        // devices the answer is returned so one can be passed later as replacesDeviceId.
        if (!answer.MayAddWithoutReplacing && answer.Replaceable.Count == 0)
        {
            return Result<CloudActivationCheck>.Fail(
                $"Your plan's {check.Value.MaximumDevices} devices are all in use by phones. Remove " +
                "one from the phone app's Devices screen, or add a device to your plan, then sign in " +
                "again.");
        }
        return Result<CloudActivationCheck>.Ok(answer);
    }

    /// <summary>
    /// Step two: register this PC for the chosen firm (optionally replacing one of its
    /// devices), verify the handed certificate, and fetch the firm's details. Nothing local
    /// changes here.
    /// </summary>
    /// <remarks>
    /// <paramref name="fromCloudCopy"/> records that the person consented on this PC to the
    /// copy of the firm's books; with it a firm whose books have already begun is accepted,
    /// whereas without it such a firm is refused.
    /// </remarks>
    public async Task<Result<PendingCloudActivation>> PrepareAsync(
        string cloudAddress,
        CloudFirmChoice? choice,
        string accountIdentifier,
        CloudTokenResponse tokens,
        CancellationToken cancellationToken = default,
        Guid? replacesDeviceId = null,
        bool fromCloudCopy = false)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudAddress);
        if (origin is null)
        {
            return Fail("A valid https cloud address is required.");
        }
        // The guards of CheckAsync are repeated because this method does not rely on a check
        // having run first.
        if (choice is null || choice.FirmId == Guid.Empty)
        {
            return Fail("Choose the cloud firm to set up on this PC.");
        }
        if (tokens.Products?.Contains("desktop-cloud") != true)
        {
            return Fail(
                "This firm's Meltedex Cloud plan does not include the desktop app. Nothing was changed on this PC.");
        }
        var clientResult = _clientFactory(origin);
        if (!clientResult.Success || clientResult.Value is null)
        {
            return Fail(clientResult.Error!);
        }

        Guid deviceId;
        string credential;
        CloudApiResult<DeviceRegistrationResponse> registration;
        try
        {
            // Only the four listed exception types become a failure message; any other exception
            // from the identity or credential providers propagates to the caller.
            deviceId = _identity.GetOrCreate().DeviceId;
            credential = _credentials.GetOrCreate(choice.FirmId, deviceId).Credential;
        }
        catch (Exception exception) when (exception is IOException
                                          or UnauthorizedAccessException
                                          or InvalidOperationException
                                          or PlatformNotSupportedException)
        {
            return Fail("This PC's protected cloud credential could not be prepared. Contact support.");
        }
        // The request carries the machine name, the credential just obtained, the machine key for
        // the chosen firm and replacesDeviceId, which when null replaces no device.
        registration = await clientResult.Value.RegisterDeviceAsync(
            tokens.AccessToken,
            new DeviceRegistrationRequest(
                deviceId,
                Environment.MachineName,
                credential,
                "Desktop",
                true,
                CloudMachineKey.For(choice.FirmId),
                replacesDeviceId,
                DeviceCapabilities.ThisBuild),
            cancellationToken);
        if (!registration.Success || registration.Value is null)
        {
            return Fail(RegistrationRefusal(registration));
        }

        // Shared with the staff path, so both routes apply the same firm, device, certificate and
        // opening checks.
        return await FinishPrepareAsync(
            clientResult.Value, origin, choice, accountIdentifier, tokens, deviceId, credential,
            registration.Value, fromCloudCopy, cancellationToken);
    }

    /// <summary>
    /// Step two for a staff sign-in whose PC the cloud has already registered: verify the
    /// handed certificate and fetch the firm's details, with the firm's books to be copied.
    /// </summary>
    public async Task<Result<PendingCloudActivation>> PrepareFromStaffEnrollmentAsync(
        string cloudAddress,
        DesktopCloudStaffSignIn signIn,
        string username,
        DeviceRegistrationResponse registration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(registration);
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudAddress);
        if (origin is null)
        {
            return Fail("A valid https cloud address is required.");
        }
        // A staff sign-in without tokens is not complete, so the user is sent back to sign in.
        if (signIn.Tokens is not { } tokens)
        {
            return Fail("Sign in with your staff username to finish.");
        }
        if (tokens.Products?.Contains("desktop-cloud") != true)
        {
            return Fail(
                "This shop's Meltedex Cloud plan does not include the desktop app. Nothing was changed on this PC.");
        }
        var clientResult = _clientFactory(origin);
        if (!clientResult.Success || clientResult.Value is null)
        {
            return Fail(clientResult.Error!);
        }

        string credential;
        try
        {
            // The credential is keyed by the firm and device named in the staff sign-in, not by
            // this PC's identity provider, so it matches the device the cloud registered.
            credential = _credentials.GetOrCreate(signIn.FirmId, signIn.DeviceId).Credential;
        }
        catch (Exception exception) when (exception is IOException
                                          or UnauthorizedAccessException
                                          or InvalidOperationException
                                          or PlatformNotSupportedException)
        {
            return Fail("This PC's protected cloud credential could not be prepared. Contact support.");
        }

        // Passes true for the copy consent, so a staff set-up never stops at a firm whose books
        // have begun.
        return await FinishPrepareAsync(
            clientResult.Value, origin, signIn.Firm, DesktopCloudStaffService.AccountIdentifierFor(username),
            tokens, signIn.DeviceId, credential, registration, true, cancellationToken);
    }

    /// <remarks>
    /// Registers this PC again for a staff sign-in's firm, with the credential already held in
    /// this PC's store and no device replaced.
    /// </remarks>
    public async Task<Result<DeviceRegistrationResponse>> RenewRegistrationAsync(
        string cloudAddress,
        DesktopCloudStaffSignIn signIn,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signIn);
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudAddress);
        // A bad address and missing tokens give the same message.
        if (origin is null || signIn.Tokens is null)
        {
            return Result<DeviceRegistrationResponse>.Fail("Sign in with your staff username to finish.");
        }
        var clientResult = _clientFactory(origin);
        if (!clientResult.Success || clientResult.Value is null)
        {
            return Result<DeviceRegistrationResponse>.Fail(clientResult.Error!);
        }
        string credential;
        CloudApiResult<DeviceRegistrationResponse> registration;
        try
        {
            credential = _credentials.GetOrCreate(signIn.FirmId, signIn.DeviceId).Credential;
        }
        catch (Exception exception) when (exception is IOException
                                          or UnauthorizedAccessException
                                          or InvalidOperationException
                                          or PlatformNotSupportedException)
        {
            return Result<DeviceRegistrationResponse>.Fail(
                "This PC's protected cloud credential could not be prepared. Contact support.");
        }
        // Unlike PrepareAsync, the device id comes from the sign-in and no replacement is
        // requested.
        registration = await clientResult.Value.RegisterDeviceAsync(
            signIn.Tokens.AccessToken,
            new DeviceRegistrationRequest(
                signIn.DeviceId,
                Environment.MachineName,
                credential,
                "Desktop",
                true,
                CloudMachineKey.For(signIn.FirmId),
                null,
                DeviceCapabilities.ThisBuild),
            cancellationToken);
        return registration.Success && registration.Value is not null
            ? Result<DeviceRegistrationResponse>.Ok(registration.Value)
            : Result<DeviceRegistrationResponse>.Fail(RegistrationRefusal(registration));
    }

    private async Task<Result<PendingCloudActivation>> FinishPrepareAsync(
        CloudApiClient client,
        string origin,
        CloudFirmChoice choice,
        string accountIdentifier,
        CloudTokenResponse tokens,
        Guid deviceId,
        string credential,
        DeviceRegistrationResponse response,
        bool fromCloudCopy,
        CancellationToken cancellationToken)
    {
        // Rejects an answer for another firm or device before its certificate is trusted.
        if (response.FirmId != choice.FirmId || response.DeviceId != deviceId)
        {
            return Fail("The cloud answered for a different firm or PC. Nothing was changed on this PC.");
        }
        // The certificate is checked against this PC's credential and the server's time; only a
        // Full state goes on, and every other state is turned into a message by
        // EntitlementRefusal.
        var entitlement = _entitlements.Verify(
            choice.FirmId, deviceId, credential, response.Entitlement, response.ServerUtc);
        if (entitlement.State != DesktopEntitlementState.Full)
        {
            return Fail(EntitlementRefusal(entitlement));
        }

        // The firm's details are requested for this device.
        var firmCall = await client.DesktopFirmAsync(tokens.AccessToken, deviceId, cancellationToken);
        if (!firmCall.Success || firmCall.Value?.Data is not { } firm)
        {
            return Fail(CloudLinkService.Describe(firmCall.Failure));
        }
        if (firm.FirmId != choice.FirmId)
        {
            return Fail("The cloud sent the details of a different firm. Nothing was changed on this PC.");
        }
        // Any state other than the exact, case-sensitive "AwaitingOpening" counts as begun; for
        // example null or "awaitingopening" both make openingSet true.
        var openingSet = !string.Equals(firm.OpeningState, "AwaitingOpening", StringComparison.Ordinal);
        // A firm whose books have begun is refused unless the caller recorded consent to copy
        // them.
        if (openingSet && !fromCloudCopy)
        {
            return Fail(BooksBegun);
        }
        // FromCloudCopy takes openingSet, not the consent flag: with consent given but the firm
        // still awaiting opening it is false.
        return Result<PendingCloudActivation>.Ok(new PendingCloudActivation(
            origin, choice, accountIdentifier, tokens, deviceId, credential, response, firm)
        { FromCloudCopy = openingSet });
    }

    /// <summary>
    /// Takes the firm on this PC's local ledger by streaming its books from the cloud into the
    /// snapshot importer, within <see cref="CopyDeadline"/>.
    /// </summary>
    public async Task<Result<CloudFirmSnapshotImport>> ImportFirmAsync(
        PendingCloudActivation pending,
        BillingDbContext db,
        DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(db);
        // The client is rebuilt from the origin kept in the pending activation, so this step needs
        // nothing from the earlier calls but that record and the database.
        var clientResult = _clientFactory(pending.CloudOrigin);
        if (!clientResult.Success || clientResult.Value is null)
        {
            return Result<CloudFirmSnapshotImport>.Fail(clientResult.Error!);
        }
        // The reader passes the streamed lines to the importer together with the firm and device
        // from the pending activation and the caller's clock, and gives up after CopyDeadline.
        var read = await clientResult.Value.ReadSnapshotAsync(
            pending.Tokens.AccessToken,
            pending.DeviceId,
            pending.DeviceCredential,
            (lines, token) => CloudFirmSnapshotImporter.ImportAsync(
                db, lines, pending.Firm.FirmId, pending.DeviceId, nowUtc, token),
            CopyDeadline,
            cancellationToken);
        // A successful read returns the importer's own Result unchanged, so an import failure
        // reaches the caller with the importer's message.
        if (read.Success && read.Value is { } outcome)
        {
            return outcome;
        }
        // Authentication failures ask for a new sign-in, network drops and time-outs blame the
        // connection, and every other failure asks for a later retry.
        return Result<CloudFirmSnapshotImport>.Fail(read.Failure switch
        {
            CloudApiFailure.Authentication =>
                "Meltedex Cloud would not hand this PC the firm's books. Sign in again with the owner's mobile number.",
            CloudApiFailure.Network or CloudApiFailure.Timeout =>
                "The connection to Meltedex Cloud dropped while the books were copying. Nothing was kept; " +
                "check the internet and open Meltedex Billing again.",
            _ => "Meltedex Cloud could not send the firm's books just now. Nothing was kept; try again in a few minutes.",
        });
    }

    private static string RegistrationRefusal(CloudApiResult<DeviceRegistrationResponse> result)
        => CloudLinkService.DescribeRegistrationRefusal(result);

    /// <summary>
    /// The state arms are tried first, so a Subscription or Expired state gets the renewal message
    /// whatever the reason; the reason "missing" is looked at only for the other states.
    /// </summary>
    private static string EntitlementRefusal(DesktopEntitlementCheck check)
        => check.State switch
        {
            DesktopEntitlementState.Subscription or DesktopEntitlementState.Expired =>
                "This firm's Meltedex Cloud subscription is not active. Renew it, then set up this PC.",
            _ when check.Reason == "missing" =>
                "Setting up a PC with Meltedex Cloud alone is not switched on yet. Use a licence key for now. " +
                "Nothing was changed on this PC.",
            _ =>
                "The cloud's certificate for this PC could not be verified. Check the PC's date and time, " +
                "then try again.",
        };

    private static Result<PendingCloudActivation> Fail(string error)
        => Result<PendingCloudActivation>.Fail(error);
}
