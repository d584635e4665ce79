/*
 * Runs a phone-verified sign-up as a short state machine: SendCodeAsync stores a challenge token,
 * VerifyAsync trades it for a session token, and CreateAccountAsync and CheckStatusAsync use that
 * session to learn the account's setup state. Every call to the service goes through RunAsync,
 * which lets only one request run at a time, gives it a fresh client and the current cancellation
 * token, and marks the result stale if Reset ran meanwhile. Replies pass through Failed or
 * AfterStatus, which either move Step or return a refusal that keeps Step and carries the sentence
 * from MessageFor.
 */
using System.Linq;
using System.Threading;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// Stale is true when a second action found a request already running, when Reset cancelled the
    /// request, or when Reset ran while it was in flight; such an outcome carries no Message and
    /// its Step is just the current one.
    /// </summary>
    public sealed record NativeSignupOutcome(
        NativeSignupStep Step,
        string Message = null,
        int RetryAfterSeconds = 0,
        bool Stale = false);

    /// <summary>
    /// Drives the native sign-up cycle against the stateless adapter.
    /// A refusal names a Cloud error code, and the MessageFor catalogue says
    /// what the owner should read instead - the UI never composes its own
    /// sentence from the code.
    ///
    /// One request is outstanding at a time - a second action while one is
    /// running comes back as a stale outcome.
    /// </summary>
    public sealed class NativeSignupClient : System.IDisposable
    {
        /// <summary>
        /// Called once per RunAsync, so each request gets its own client; a failed or null result
        /// becomes the "unavailable" refusal.
        /// </summary>
        private readonly System.Func<string, Result<CloudApiClient>> _clientFactory;
        private readonly string _address;

        /// <summary>
        /// Held from a successful send until verification returns a valid session token, Reset
        /// runs, or Cloud answers verification_required.
        /// </summary>
        private string _challenge;
        /// <summary>
        /// Set by a successful verify and dropped once the account reaches Ready or NeedsSupport,
        /// so later status checks make no call.
        /// </summary>
        private string _session;
        /// <summary>
        /// Only Reset bumps this; RunAsync compares it before and after awaiting to spot answers
        /// that belong to a retired flow.
        /// </summary>
        private int _generation;
        /// <summary>
        /// 0 or 1, flipped to 1 atomically by RunAsync and back to 0 in its finally block.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Replaced on every Reset, so only requests already running see the cancellation.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancel = new System.Threading.CancellationTokenSource();

        public NativeSignupClient(string cloudAddress, System.Func<string, Result<CloudApiClient>> clientFactory = null)
        {
            _address = cloudAddress;
            // Without a factory, the client uses the interactive timeout.
            _clientFactory = clientFactory
                ?? ((address) => CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout));
        }

        /// <summary>
        /// Only written after Cloud accepts a send, so it always names the number the held
        /// challenge belongs to.
        /// </summary>
        public string Phone { get; private set; } = "";

        public NativeSignupStep Step { get; private set; }

        /// <summary>True while a challenge or session is held.</summary>
        internal bool HoldsCredentials => _challenge != null || _session != null;

        /// <summary>Drops any in-flight work and returns the owner to the top,
        /// so answers already on the wire are discarded.</summary>
        public void Reset()
        {
            // The generation moves before the cancellation, so a request that finishes between the
            // two steps is still reported stale.
            System.Threading.Interlocked.Increment(ref _generation);
            // The new source is in place before the old one is cancelled, so any run that starts
            // next gets a live token.
            var retired = _cancel;
            _cancel = new System.Threading.CancellationTokenSource();
            retired.Cancel();
            retired.Dispose();
            _challenge = null;
            _session = null;
            Step = NativeSignupStep.MobileNumber;
        }

        public System.Threading.Tasks.Task<NativeSignupOutcome> SendCodeAsync(string phone, bool consent)
        {
            var trimmed = phone.Trim();
            // Consent is checked first, so a missing tick is reported even when the number is also
            // invalid.
            if (!consent) return System.Threading.Tasks.Task.FromResult(Refusal("consent_required"));
            // Only the format is checked; the normalised value is discarded and the trimmed text
            // is what gets sent and stored.
            if (!CloudIdentityFormat.TryNormalizeIndianMobile(trimmed, out _))
                return System.Threading.Tasks.Task.FromResult(Refusal("invalid_phone"));

            // Resending to the same number on the Code step keeps the current challenge until a
            // new one arrives; anything else also drops any session and makes running requests
            // stale.
            if (Step != NativeSignupStep.ConfirmSms || trimmed != Phone)
            {
                // A different number, or a request outside the code step,
                // starts a fresh challenge.
                Reset();
            }

            return RunAsync(async (client, ct) =>
            {
                var response = await client.SignupSendCodeAsync(new SignupCodeRequest(trimmed, true), ct);
                if (Failed(response, out var refusal)) return refusal;

                var body = response.Value;
                // The server's retry delay is passed on and clamped inside Refusal.
                if (body.Error != null) return Refusal(body.Error, body.RetryAfterSeconds);
                // A token must be 64 hex characters, as IsToken checks.
                if (!IsToken(body.ChallengeToken)) return Refusal("unavailable");

                _challenge = body.ChallengeToken;
                Phone = trimmed;
                // The delay is kept between 0 and 86400 seconds: 90000 becomes 86400 and -5
                // becomes 0.
                return Move(NativeSignupStep.ConfirmSms, System.Math.Clamp(body.RetryAfterSeconds, 0, 86400));
            });
        }

        public System.Threading.Tasks.Task<NativeSignupOutcome> VerifyAsync(string code)
        {
            // Captured before the request starts, so the request sends the challenge held at the
            // moment of the call.
            var challenge = _challenge;
            if (challenge == null) return System.Threading.Tasks.Task.FromResult(Refusal("expired"));
            var typed = code.Trim();
            // After trimming, the code must be exactly six ASCII digits: " 123456 " passes, while
            // "12345" and "12 345" fail without a request.
            if (typed.Length != 6 || !typed.All(char.IsAsciiDigit))
                return System.Threading.Tasks.Task.FromResult(Refusal("invalid_code"));

            return RunAsync(async (client, ct) =>
            {
                var response = await client.SignupVerifyAsync(new SignupVerifyRequest(challenge, typed), ct);
                if (Failed(response, out var refusal)) return refusal;

                var body = response.Value;
                if (body.Error != null) return Refusal(body.Error);
                if (!IsToken(body.SignupSessionToken)) return Refusal("unavailable");

                // The challenge is cleared only here, so a wrong code leaves it in place and the
                // owner can try again.
                _challenge = null;
                _session = body.SignupSessionToken;

                // The state is read straight after verification, so the next
                // step comes from Cloud.
                var status = await client.SignupStatusAsync(_session, ct);
                // Failures of the status call are handled by AfterStatus, which may send the owner
                // back to Phone.
                return AfterStatus(status);
            });
        }

        public System.Threading.Tasks.Task<NativeSignupOutcome> CreateAccountAsync(SignupAccountRequest details)
        {
            // Captured before the request starts, so a later Reset cannot change which session is
            // sent.
            var session = _session;
            if (session == null)
            {
                // Without a session, the flow goes back to Phone and the refusal is built
                // afterwards, so it carries Step Phone.
                Reset();
                return System.Threading.Tasks.Task.FromResult(Refusal("verification_required"));
            }

            return RunAsync(async (client, ct) =>
            {
                var response = await client.SignupCreateAccountAsync(session, details, ct);

                // An `in_progress` refusal means the account is still being
                // created, so the owner waits on SettingUp. Every other reply
                // goes through the status handling.
                return response.Success && response.Value?.Error == null
                    ? AfterStatus(response)
                    : (response.Value?.Error ?? response.ErrorCode) == "in_progress"
                        ? Move(NativeSignupStep.SigningUp)
                        : AfterStatus(response);
            });
        }

        public System.Threading.Tasks.Task<NativeSignupOutcome> CheckStatusAsync()
        {
            var session = _session;
            // With no session held, this makes no request and reports the current step with no
            // message.
            if (session == null) return System.Threading.Tasks.Task.FromResult(new NativeSignupOutcome(Step));

            return RunAsync(async (client, ct) =>
            {
                var response = await client.SignupStatusAsync(session, ct);
                return AfterStatus(response);
            });
        }

        private async System.Threading.Tasks.Task<NativeSignupOutcome> RunAsync(
            System.Func<CloudApiClient, System.Threading.CancellationToken, System.Threading.Tasks.Task<NativeSignupOutcome>> action)
        {
            // A single guard turns a second entry into a stale outcome. The
            // generation then discards whatever a Reset left on the wire.
            if (System.Threading.Interlocked.Exchange(ref _busy, 1) == 1)
                return new NativeSignupOutcome(Step, Stale: true);

            // Read only after the guard is won, so the value matches the flow this request belongs
            // to.
            var generation = System.Threading.Volatile.Read(in _generation);
            try
            {
                var clientResult = _clientFactory(_address);
                if (!clientResult.Success || clientResult.Value == null) return Refusal("unavailable");

                // The token is read once here; a later Reset cancels this token, not the new one.
                var result = await action(clientResult.Value, _cancel.Token);
                // A result from a flow that Reset has since retired is swapped for a stale
                // outcome, so its step and message are not reported.
                return generation == System.Threading.Volatile.Read(in _generation)
                    ? result
                    : new NativeSignupOutcome(Step, Stale: true);
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation comes from Reset, so it is reported as stale, not as a refusal.
                return new NativeSignupOutcome(Step, Stale: true);
            }
            finally
            {
                // Runs on every path, so a failed or cancelled request never leaves the client
                // locked.
                System.Threading.Volatile.Write(ref _busy, 0);
            }
        }

        private NativeSignupOutcome AfterStatus(CloudApiResult<SignupAccountResult> reply)
        {
            // The body's error wins, then the reply's error code, then the transport failure: a
            // failed reply with no code and a Timeout failure gives "network".
            var error = reply.Value?.Error ?? (reply.Success && reply.Value != null ? null : reply.ErrorCode ?? Transport(reply.Failure));
            if (error != null)
            {
                // verification_required means Cloud has dropped the session, so
                // the owner goes back to the top of the flow.
                if (error == "verification_required")
                {
                    _challenge = null;
                    _session = null;
                    Step = NativeSignupStep.MobileNumber;
                }
                return Refusal(error);
            }

            // Both "Recording" and "SettingUp" map to SettingUp; any other state string becomes
            // the "unavailable" refusal.
            var step = reply.Value!.State switch
            {
                "Details" => NativeSignupStep.BusinessProfile,
                "Ready" => NativeSignupStep.Ready,
                "NeedsSupport" => NativeSignupStep.NeedsSupport,
                "Recording" or "SettingUp" => NativeSignupStep.SigningUp,
                _ => (NativeSignupStep?)null
            };
            if (step == null) return Refusal("unavailable");
            // Ready and NeedsSupport end the flow, so the session is dropped and CheckStatusAsync
            // afterwards returns the step without calling Cloud.
            if (step is NativeSignupStep.NeedsSupport or NativeSignupStep.Ready)
                _session = null;

            return Move(step.Value);
        }

        /// <summary>
        /// The only place besides Reset and AfterStatus that changes Step; its outcome has no
        /// message.
        /// </summary>
        private NativeSignupOutcome Move(NativeSignupStep step, int retryAfter = 0)
        {
            Step = step;
            return new NativeSignupOutcome(step, RetryAfterSeconds: retryAfter);
        }

        private bool Failed<T>(CloudApiResult<T> reply, out NativeSignupOutcome refusal)
        {
            refusal = null;
            // A successful reply with a null body also counts as a failure.
            if (reply.Success && reply.Value != null) return false;

            refusal = Refusal(reply.ErrorCode ?? Transport(reply.Failure));
            return true;
        }

        /// <summary>
        /// A throttled transport maps to "cooldown", so the owner reads the wait message, not the
        /// generic one.
        /// </summary>
        private static string Transport(CloudApiFailure failure) => failure switch
        {
            CloudApiFailure.Network or CloudApiFailure.Timeout => "network",
            CloudApiFailure.Throttled => "cooldown",
            _ => "unavailable"
        };

        /// <summary>
        /// A refusal never moves the flow; it reports the current Step with the message and a delay
        /// clamped to 0 to 86400 seconds.
        /// </summary>
        private NativeSignupOutcome Refusal(string error, int retryAfter = 0)
            => new(Step, MessageFor(error), System.Math.Clamp(retryAfter, 0, 86400));

        private static bool IsToken(string value)
            => value != null && value.Length == 64 && value.All(char.IsAsciiHexDigit);

        /// <summary>Maps a Cloud error code to the sentence the owner reads.
        /// Unknown codes collapse to one generic line.</summary>
        public static string MessageFor(string error)
        {
            // Codes with no entry of their own, such as "unavailable" or "in_progress", get the
            // last, generic line.
            return error switch
            {
                "invalid_phone" => "Enter a valid 10-digit Indian mobile number.",
                "consent_required" => "Please accept the Terms of Service and Privacy Policy to continue.",
                "cooldown" => "Please wait a little before asking for another code.",
                "daily_limit" => "Too many codes for this number today. Please try again tomorrow.",
                "delivery_failed" => "The SMS could not be sent. Please try again.",
                "invalid_code" => "That code is not right. Check the SMS and try again.",
                "expired" => "This code has expired. Send a new code.",
                "invalid_challenge" or "superseded" => "Use the latest code we sent, or send a new one.",
                "attempts_exhausted" => "Too many wrong tries. Send a new code.",
                "verification_required" => "Your verification has expired. Please verify your number again.",
                "invalid_details" => "Please check the details and try again.",
                "password_mismatch" => "The two passwords do not match.",
                "password_policy" => "Use at least 10 characters with three of: lowercase, uppercase, numbers, symbols.",
                "no_capacity" => "New accounts cannot be created right now. Please try again later.",
                "account_exists" => "This mobile number or email already has a Meltedex account. Sign in, or use Forgot password.",
                "conflict" => "An account is already being created for this number with different details.",
                "network" => "Meltedex Cloud could not be reached. Check the internet connection and try again.",
                _ => "Sign-up is not available right now. Please try again in a few minutes."
            };
        }

        public void Dispose()
        {
            // Reset cancels any running request before the current source is disposed.
            Reset();
            _cancel.Dispose();
        }
    }
}
