/*
 * Runs password recovery by text message in two steps. Open sets RequestCode, and RequestCodeAsync
 * normalizes the mobile number and asks the cloud to send a code. Only after the cloud accepts
 * does it keep the number and move to ConfirmCode. ConfirmAsync then checks the code and the
 * matching passwords, sends them with the kept number, and closes the workflow on success. The
 * _inFlight flag lets one call run at a time, and a second call gets a Busy answer without
 * touching state. Each action tells the caller whether the call succeeded, whether the flow has
 * ended, and whether to clear the confirmation fields.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;
/// <summary>
/// Terminal true means the workflow has been closed and Open must be called before another request.
/// </summary>
public sealed record CloudPasswordResetAction(
    bool Success,
    bool Terminal,
    bool ClearConfirmationFields,
    string Message)
{
    public override string ToString() => nameof(CloudPasswordResetAction);
}

public sealed class CloudPasswordResetWorkflow
{
    readonly Func<string, Result<CloudApiClient>> _clientFactory;
    int _inFlight;
    string? _normalizedPhone;

    /// <summary>
    /// With no factory given, clients come from CloudHttpClientFactory with the interactive
    /// timeout.
    /// </summary>
    public CloudPasswordResetWorkflow(Func<string, Result<CloudApiClient>>? clientFactory = null)
        => _clientFactory = clientFactory ??
            (address => CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout));

    public CloudPasswordResetStep Step { get; private set; }
    public bool IsBusy => Volatile.Read(ref _inFlight) != 0;

    public void Open()
    {
        // Ignored while a call is running, so the kept phone and step cannot be reset mid-request.
        if (IsBusy) return;
        _normalizedPhone = null;
        Step = CloudPasswordResetStep.RequestCode;
    }

    public void Close()
    {
        _normalizedPhone = null;
        Step = CloudPasswordResetStep.Closed;
    }

    public async Task<CloudPasswordResetAction> RequestCodeAsync(
        string? cloudAddress,
        string? phone,
        CancellationToken cancellationToken = default)
    {
        // Sets the flag only if it was 0, and the finally block clears it even when the call
        // throws or is cancelled.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return Busy();
        try
        {
            // From ConfirmCode or Closed, a new code needs Open first.
            if (Step != CloudPasswordResetStep.RequestCode)
                return Invalid("Start password recovery again.");
            if (!CloudIdentityFormat.TryNormalizeIndianMobile(phone, out var normalized))
                return Invalid("Enter a valid 10-digit Indian mobile number.");
            var client = _clientFactory(cloudAddress!);
            if (!client.Success || client.Value is null)
                return Terminal(client.Error ?? "The cloud address is not configured.");
            var result = await client.Value.RequestPasswordResetAsync(
                new CloudPasswordResetRequest { Phone = normalized }, cancellationToken);
            // On failure the step and phone stay as they were, unless Failure returns Terminal,
            // which closes the flow.
            if (!result.Success) return Failure(result, requesting: true);
            _normalizedPhone = normalized;
            Step = CloudPasswordResetStep.ConfirmCode;
            // The message does not say whether the number belongs to an account.
            return new CloudPasswordResetAction(true, false, false,
                "If an account uses this mobile number, a 6-digit code will be sent. Delivery may take a moment.");
        }
        finally { Volatile.Write(ref _inFlight, 0); }
    }

    public async Task<CloudPasswordResetAction> ConfirmAsync(
        string? cloudAddress,
        string? code,
        string? newPassword,
        string? confirmation,
        CancellationToken cancellationToken = default)
    {
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return Busy();
        try
        {
            // Confirmation fields are cleared on every refusal in this method.
            if (Step != CloudPasswordResetStep.ConfirmCode || _normalizedPhone is null)
                return Invalid("Request a new code before changing the password.", clear: true);
            // The code must be exactly six ASCII digits: "12 456" and "1234567" are both refused.
            if (code is not { Length: 6 } || !code.All(char.IsAsciiDigit))
                return Invalid("Enter the 6-digit code from the text message.", clear: true);
            // Only presence and an exact ordinal match are checked here; strength is judged by the
            // server through weak_password.
            if (string.IsNullOrEmpty(newPassword) || !string.Equals(newPassword, confirmation, StringComparison.Ordinal))
                return Invalid("The new passwords do not match.", clear: true);

            var client = _clientFactory(cloudAddress!);
            if (!client.Success || client.Value is null)
                return Terminal(client.Error ?? "The cloud address is not configured.", clear: true);
            var result = await client.Value.ConfirmPasswordResetAsync(
                new CloudPasswordResetConfirmRequest { Phone = _normalizedPhone, Code = code, NewPassword = newPassword! }, cancellationToken);
            if (!result.Success)
                return Failure(result, requesting: false);

            // Clears the phone and the step, so a second confirm needs a new code request.
            Close();
            return new CloudPasswordResetAction(
                true, true, true, "Cloud password changed. Sign in with the new password.");
        }
        finally { Volatile.Write(ref _inFlight, 0); }
    }

    /// <summary>
    /// Named error codes are checked first, and invalid_code and weak_password apply only to the
    /// confirm step. Confirmation fields are cleared only when not requesting. Any failure kind not
    /// listed, including an unknown one, ends the flow.
    /// </summary>
    CloudPasswordResetAction Failure(CloudApiResult<bool> response, bool requesting)
    {
        if (response.ErrorCode == "password_reset_not_configured")
            return Terminal("Password reset by text message is not available yet.", clear: !requesting);
        if (!requesting && response.ErrorCode == "invalid_code")
            return Invalid("That code is not right or has expired. Request a new one if needed.", clear: true);
        if (!requesting && response.ErrorCode == "weak_password")
            return Invalid("Use at least 10 characters with three of: lowercase, uppercase, numbers, symbols.", clear: true);
        return response.Failure switch
        {
            CloudApiFailure.Throttled => Invalid("Too many attempts. Wait before trying again.", clear: !requesting),
            CloudApiFailure.Network => Invalid("Could not reach the cloud. Check the internet connection and try again.", clear: !requesting),
            CloudApiFailure.Timeout => Invalid("The cloud did not answer in time. Try again.", clear: !requesting),
            CloudApiFailure.Server => Invalid("Password reset is temporarily unavailable. Try again later.", clear: !requesting),
            _ => Terminal("The cloud sent an unexpected answer. Password reset was not completed.", clear: !requesting),
        };
    }

    CloudPasswordResetAction Terminal(string message, bool clear = false)
    {
        Close();
        return new CloudPasswordResetAction(false, true, clear, message);
    }
    static CloudPasswordResetAction Invalid(string message, bool clear = false) => new(false, false, clear, message);
    static CloudPasswordResetAction Busy() => new(false, false, false, "A password-reset request is already in progress.");
}
