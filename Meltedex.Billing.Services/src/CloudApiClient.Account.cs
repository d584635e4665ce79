/*
 * The account calls of the cloud client: the health check, sign-in, refresh and sign-out, the
 * password reset by text message, the phone sign-up, staff sign-in and staff management, this
 * PC's registration and the firm's device list, the plan catalogue and the desktop update offer.
 * Calls made before a session exists carry no token; every other call carries the bearer token
 * the caller passes in.
 */
using System.Globalization;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public sealed partial class CloudApiClient
{
    /// <summary>Whether the cloud answers, and what it is switched on for.</summary>
    public Task<CloudApiResult<CloudStatusResponse>> HealthAsync(CancellationToken cancellationToken)
        => SendAsync<CloudStatusResponse>(Request(HttpMethod.Get, StatusPath), cancellationToken);

    public Task<CloudApiResult<CloudLoginResponse>> LoginAsync(CloudLoginRequest request, CancellationToken cancellationToken)
        => SendAsync<CloudLoginResponse>(Request(HttpMethod.Post, CloudStaffWire.LoginPath, request), cancellationToken);

    /// <summary>A staff sign-in: the same login, with this PC's credential beside it.</summary>
    public Task<CloudApiResult<CloudLoginResponse>> StaffLoginAsync(
        CloudLoginRequest request, string deviceCredential, CancellationToken cancellationToken)
    {
        var message = Request(HttpMethod.Post, CloudStaffWire.LoginPath, request);
        message.Headers.TryAddWithoutValidation(CloudStaffWire.DeviceCredentialHeader, deviceCredential);
        return SendAsync<CloudLoginResponse>(message, cancellationToken);
    }

    /// <summary>
    /// Trades the stored refresh token for a new token pair. A refusal of the token itself comes
    /// back with the cloud's reason as <see cref="CloudRefreshResult.AuthenticationFailure"/>, so
    /// the caller can tell a dead session from a passing fault.
    /// </summary>
    public async Task<CloudRefreshResult> RefreshAsync(
        string cloudOrigin, Guid cloudFirmId, Guid deviceId, string refreshToken, CancellationToken cancellationToken)
    {
        // A session belongs to one origin; this client never sends it anywhere else.
        if (!string.Equals(CloudFirmLinkService.NormalizeOrigin(cloudOrigin), Origin.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase))
        {
            return new CloudRefreshResult(CloudApiResult<CloudTokenResponse>.Fail(CloudApiFailure.Unconfigured), null);
        }

        // The refresh token names the firm on the server; the device header ties it to this PC.
        var message = Device(Request(HttpMethod.Post, RefreshPath, new CloudRefreshRequest { RefreshToken = refreshToken }),
            deviceId, null);
        var result = await SendAsync<CloudTokenResponse>(message, cancellationToken);
        return new CloudRefreshResult(
            result,
            result.Failure == CloudApiFailure.Authentication ? result.ErrorCode ?? SessionSignalPolicy.Unauthorized : null);
    }

    public Task<CloudApiResult<bool>> LogoutAsync(string accessToken, string refreshToken, CancellationToken cancellationToken)
        => SendAsync(Bearer(Request(HttpMethod.Post, LogoutPath, new CloudLogoutRequest { RefreshToken = refreshToken }),
            accessToken), cancellationToken);

    public Task<CloudApiResult<bool>> RequestPasswordResetAsync(CloudPasswordResetRequest request, CancellationToken cancellationToken)
        => SendAsync(Request(HttpMethod.Post, PasswordResetPath, request), cancellationToken);

    public Task<CloudApiResult<bool>> ConfirmPasswordResetAsync(
        CloudPasswordResetConfirmRequest request, CancellationToken cancellationToken)
        => SendAsync(Request(HttpMethod.Post, PasswordResetConfirmPath, request), cancellationToken);

    public Task<CloudApiResult<SignupCodeResult>> SignupSendCodeAsync(SignupCodeRequest request, CancellationToken cancellationToken)
        => SendAsync<SignupCodeResult>(Request(HttpMethod.Post, SignupCodePath, request), cancellationToken);

    public Task<CloudApiResult<SignupVerifyResult>> SignupVerifyAsync(SignupVerifyRequest request, CancellationToken cancellationToken)
        => SendAsync<SignupVerifyResult>(Request(HttpMethod.Post, SignupVerifyPath, request), cancellationToken);

    /// <summary>Where the account the sign-up session belongs to stands.</summary>
    public Task<CloudApiResult<SignupAccountResult>> SignupStatusAsync(string signupSession, CancellationToken cancellationToken)
        => SendAsync<SignupAccountResult>(Bearer(Request(HttpMethod.Get, SignupStatusPath), signupSession), cancellationToken);

    public Task<CloudApiResult<SignupAccountResult>> SignupCreateAccountAsync(
        string signupSession, SignupAccountRequest details, CancellationToken cancellationToken)
        => SendAsync<SignupAccountResult>(Bearer(Request(HttpMethod.Post, SignupAccountPath, details), signupSession),
            cancellationToken);

    public Task<CloudApiResult<bool>> ChangeStaffPasswordAsync(
        CloudStaffPasswordChangeRequest request, CancellationToken cancellationToken)
        => SendAsync(Request(HttpMethod.Post, CloudStaffWire.PasswordChangePath, request), cancellationToken);

    public Task<CloudApiResult<CloudStaffEnrollmentPrepareResponse>> PrepareStaffEnrollmentAsync(
        CloudStaffEnrollmentPrepareRequest request, CancellationToken cancellationToken)
        => SendAsync<CloudStaffEnrollmentPrepareResponse>(
            Request(HttpMethod.Post, CloudStaffWire.EnrollmentPreparePath, request), cancellationToken);

    public Task<CloudApiResult<CloudStaffEnrollmentCompleteResponse>> CompleteStaffEnrollmentAsync(
        CloudStaffEnrollmentCompleteRequest request, CancellationToken cancellationToken)
        => SendAsync<CloudStaffEnrollmentCompleteResponse>(
            Request(HttpMethod.Post, CloudStaffWire.EnrollmentCompletePath, request), cancellationToken);

    public Task<CloudApiResult<IReadOnlyList<CloudStaffSummary>>> ListStaffAsync(string accessToken, CancellationToken cancellationToken)
        => SendAsync<IReadOnlyList<CloudStaffSummary>>(Bearer(Request(HttpMethod.Get, CloudStaffWire.StaffPath), accessToken),
            cancellationToken);

    public Task<CloudApiResult<bool>> AddStaffAsync(string accessToken, CloudAddStaffRequest request, CancellationToken cancellationToken)
        => SendAsync(Bearer(Request(HttpMethod.Post, CloudStaffWire.StaffPath, request), accessToken), cancellationToken);

    public Task<CloudApiResult<bool>> ResetStaffPasswordAsync(
        string accessToken, Guid staffId, CloudResetStaffPasswordRequest request, CancellationToken cancellationToken)
        => SendAsync(Bearer(Request(HttpMethod.Post, CloudStaffWire.PasswordResetPath(staffId), request), accessToken),
            cancellationToken);

    public Task<CloudApiResult<CloudStaffInviteResponse>> CreateStaffInviteAsync(
        string accessToken, Guid staffId, CancellationToken cancellationToken)
        => SendAsync<CloudStaffInviteResponse>(Bearer(Request(HttpMethod.Post, CloudStaffWire.InvitesPath(staffId)), accessToken),
            cancellationToken);

    public Task<CloudApiResult<bool>> DeactivateStaffAsync(string accessToken, Guid staffId, CancellationToken cancellationToken)
        => SendAsync(Bearer(Request(HttpMethod.Post, CloudStaffWire.DeactivatePath(staffId)), accessToken), cancellationToken);

    /// <summary>What the signed-in firm's plan allows this machine, before it registers.</summary>
    public Task<CloudApiResult<DesktopActivationCheckResponse>> DesktopActivationCheckAsync(
        string accessToken, string? machineKey, CancellationToken cancellationToken)
        => SendAsync<DesktopActivationCheckResponse>(
            Bearer(Request(HttpMethod.Get, Query(ActivationCheckPath, ("machineKey", machineKey))), accessToken),
            cancellationToken);

    /// <summary>Registers this PC with the firm, or renews its registration and lease.</summary>
    public Task<CloudApiResult<DeviceRegistrationResponse>> RegisterDeviceAsync(
        string accessToken, DeviceRegistrationRequest request, CancellationToken cancellationToken)
        => SendAsync<DeviceRegistrationResponse>(Bearer(Request(HttpMethod.Post, DevicesPath, request), accessToken),
            cancellationToken);

    public Task<CloudApiResult<CloudDeviceListResponse>> ListDevicesAsync(string accessToken, CancellationToken cancellationToken)
        => SendAsync<CloudDeviceListResponse>(Bearer(Request(HttpMethod.Get, DevicesPath), accessToken), cancellationToken);

    public Task<CloudApiResult<bool>> RevokeDeviceAsync(string accessToken, Guid deviceId, CancellationToken cancellationToken)
        => SendAsync(Bearer(Request(HttpMethod.Post, $"{DevicesPath}/{deviceId:D}/revoke"), accessToken), cancellationToken);

    public Task<CloudApiResult<BillAccountChoiceResponse>> EnableBillAccountChoiceAsync(
        string accessToken, CancellationToken cancellationToken)
        => SendAsync<BillAccountChoiceResponse>(Bearer(Request(HttpMethod.Post, BillAccountChoicePath), accessToken),
            cancellationToken);

    /// <summary>The plans on sale, with the annual AI fee the desktop shows.</summary>
    public Task<CloudApiResult<SubscriptionPlanCatalogResponse>> GetPlansAsync(CancellationToken cancellationToken)
        => SendAsync<SubscriptionPlanCatalogResponse>(Request(HttpMethod.Get, SubscriptionPlansWire.CapableCatalogPath),
            cancellationToken);

    /// <summary>The update this version may take, for its rollout bucket.</summary>
    public Task<CloudApiResult<DesktopUpdateOffer>> DesktopUpdateAsync(
        string currentVersion, int rolloutBucket, CancellationToken cancellationToken)
        => SendAsync<DesktopUpdateOffer>(Request(HttpMethod.Get, Query(DesktopUpdatePath,
                ("current", currentVersion), ("bucket", rolloutBucket.ToString(CultureInfo.InvariantCulture)))),
            cancellationToken);
}
