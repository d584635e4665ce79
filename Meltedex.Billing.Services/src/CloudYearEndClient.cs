/*
 * Gives the client side of a Cloud firm's year-end: a local check on whether to show the close
 * action, a status fetch and a close request. Both network calls go through ConnectAsync, which
 * needs a firm link, current sync credentials and an API client for the link's origin. If any of
 * these is missing, the caller gets the sign-in message. Server failures become user text through
 * Explain, which looks at the error code first and then at the failure category. Only a successful
 * close calls QueueChanged on the sync signal.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// The Cloud firm's year close. Asks the server for the year-end status and to close a financial year;
    /// the server decides whether the close is allowed.
    /// </summary>
    public sealed class CloudYearEndClient
    {
        /// <summary>
        /// How long after its end a closed year still counts when deciding whether to offer the close.
        /// </summary>
        public static readonly TimeSpan OfferClosedYearFor = TimeSpan.FromDays(120);

        private readonly IDbContextFactory<BillingDbContext> _factory;
        private readonly CloudFirmLinkService _links;
        private readonly ICloudSyncCredentialSource _credentials;
        private readonly ICloudSyncSignal _signal;
        private readonly IBusinessClock _clock;
        /// <summary>
        /// Turns the link's origin into an API client result. A null constructor argument selects
        /// CloudHttpClientFactory.Create.
        /// </summary>
        private readonly Func<string, Result<CloudApiClient>> _clientFactory;

        private const string SignIn = "Sign in to Meltedex Cloud on this PC first (Tools → Cloud Account).";

        public CloudYearEndClient(IDbContextFactory<BillingDbContext> factory, CloudFirmLinkService links,
            ICloudSyncCredentialSource credentials, ICloudSyncSignal signal, IBusinessClock clock,
            Func<string, Result<CloudApiClient>>? clientFactory = null)
        {
            _factory = factory; _links = links; _credentials = credentials; _signal = signal; _clock = clock;
            _clientFactory = clientFactory ?? (address => CloudHttpClientFactory.Create(address));
        }

        /// <summary>
        /// Whether offering the action is worthwhile right now. Advisory only: it reads the local periods, and the
        /// server still decides on every attempt.
        /// </summary>
        public bool ShouldOffer()
        {
            // An unlinked firm is never offered the close.
            if (_links.Current() is null) return false;
            var today = _clock.Today.Date;
            using var db = _factory.CreateDbContext();
            // The database returns only years whose end date is before today, and the lock and age
            // test then runs in memory on that list. The close is offered if any ended year is
            // unlocked, or is locked but ended no more than 120 days ago. For example, a locked
            // year that ended 120 days ago still counts, but at 121 days it does not unless
            // another year qualifies.
            return db.FinancialYears.AsNoTracking().Where(x => x.EndDate < today).ToList()
                .Any(x => !x.IsLocked || today - x.EndDate.Date <= OfferClosedYearFor);
        }

        public async Task<Result<YearEndStatusResponse>> StatusAsync(CancellationToken cancellationToken)
        {
            var connected = await ConnectAsync(cancellationToken);
            // Every reason for a null connection gives the same sign-in message, including a
            // client factory that failed for the origin.
            if (connected is null) return Result<YearEndStatusResponse>.Fail(SignIn);
            var (client, credentials) = connected.Value;

            var response = await client.YearEndStatusAsync(
                credentials.AccessToken, credentials.DeviceId, credentials.DeviceCredential, cancellationToken);
            // A response marked successful but carrying no value is treated as a failure.
            return response.Success && response.Value is not null
                ? Result<YearEndStatusResponse>.Ok(response.Value)
                : Result<YearEndStatusResponse>.Fail(Explain(response.ErrorCode, response.Failure));
        }

        public async Task<Result<YearEndCloseResponse>> CloseAsync(Guid financialYearSyncId, CancellationToken cancellationToken)
        {
            var connected = await ConnectAsync(cancellationToken);
            if (connected is null) return Result<YearEndCloseResponse>.Fail(SignIn);
            var (client, credentials) = connected.Value;

            var response = await client.CloseYearAsync(
                credentials.AccessToken, credentials.DeviceId, credentials.DeviceCredential,
                new YearEndCloseRequest(financialYearSyncId, true), cancellationToken);
            // On failure the method returns before the signal, so a refused close queues nothing.
            if (!response.Success || response.Value is null)
                return Result<YearEndCloseResponse>.Fail(Explain(response.ErrorCode, response.Failure));

            _signal.QueueChanged();
            return Result<YearEndCloseResponse>.Ok(response.Value);
        }

        private async Task<(CloudApiClient Client, CloudSyncCredentials Credentials)?> ConnectAsync(
            CancellationToken cancellationToken)
        {
            // The checks run in this order: link, then credentials, then client. The first missing
            // piece returns null, so credentials are only fetched for a linked firm, and the
            // client is only built once credentials exist.
            var binding = _links.Current();
            if (binding is null) return null;
            var credentials = await _credentials.CurrentAsync(cancellationToken);
            if (credentials is null) return null;
            var client = _clientFactory(binding.CloudOrigin);
            return client.Success && client.Value is not null ? (client.Value, credentials) : null;
        }

        /// <summary>Plain language for the few answers a firm user can act on; everything else stays generic.</summary>
        private static string Explain(string? code, CloudApiFailure failure) => code switch
        {
            "year_end_forbidden" => "Only the owner or an administrator can close the financial year.",
            "year_end_not_ended" => "That financial year has not ended yet.",
            "year_end_not_possible" => "The year cannot be closed right now - refresh to see why.",
            "year_end_changed" => "The year was just closed from another device. Refresh to see it.",
            "subscription_read_only" => "Your Meltedex Cloud plan is read-only, so the year cannot be closed until it is renewed.",
            _ when failure == CloudApiFailure.Authentication =>
                "Only the owner or an administrator can close the financial year. If that is you, sign in to Meltedex Cloud again.",
            _ when failure is CloudApiFailure.Network or CloudApiFailure.Server =>
                "Could not reach Meltedex Cloud. Check the internet and try again.",
            _ => "Meltedex Cloud could not do that just now. Try again in a minute.",
        };
    }
}
