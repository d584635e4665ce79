/*
 * The cloud client's calls about a linked firm's books: the firm's details and its GST change,
 * the snapshot copy of its books, the change feed, the year-end close, the AI consent and the
 * cloud reading of purchase bills, the migration checklist and master imports, and the shared
 * catalogue feed. Every one of them carries the bearer token and this PC's device identity with
 * its proof, except the firm read before the credential is known and the offline-import advice,
 * whose request carries the licence instead.
 */
using System.Net.Http.Headers;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public sealed partial class CloudApiClient
{
    /// <summary>The firm's details as this device sees them.</summary>
    public Task<CloudApiResult<MobileEnvelope<MobileFirmResponse>>> DesktopFirmAsync(
        string accessToken, Guid deviceId, CancellationToken cancellationToken)
        => SendAsync<MobileEnvelope<MobileFirmResponse>>(
            Device(Bearer(Request(HttpMethod.Get, MobileApiWire.FirmPath), accessToken), deviceId, null), cancellationToken);

    public Task<CloudApiResult<MobileEnvelope<FirmGstChangeReply>>> ChangeGstAsync(
        string accessToken, Guid deviceId, string deviceCredential, FirmGstChangeRequest request,
        CancellationToken cancellationToken)
        => SendAsync<MobileEnvelope<FirmGstChangeReply>>(
            Signed(Request(HttpMethod.Post, FirmGstPath, request), accessToken, deviceId, deviceCredential), cancellationToken);

    /// <summary>
    /// Streams the firm's books as snapshot lines into <paramref name="read"/>, which consumes them
    /// as they arrive. The whole copy, reading included, is bounded by <paramref name="deadline"/>
    /// instead of the client's usual limit. A failure of <paramref name="read"/> itself is its own
    /// business: its result comes back as the value.
    /// </summary>
    public Task<CloudApiResult<T>> ReadSnapshotAsync<T>(
        string accessToken,
        Guid deviceId,
        string? deviceCredential,
        Func<IAsyncEnumerable<string>, CancellationToken, Task<T>> read,
        TimeSpan deadline,
        CancellationToken cancellationToken)
    {
        var request = Signed(Request(HttpMethod.Get, SnapshotPath), accessToken, deviceId, deviceCredential);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-ndjson"));
        return SendAsync(request, async (response, token) =>
            CloudApiResult<T>.Ok(await read(LinesAsync(response, token), token)), deadline, cancellationToken);
    }

    /// <summary>One page of changes committed after <paramref name="after"/>.</summary>
    public Task<CloudApiResult<SyncChangesResponse>> PullChangesAsync(
        string accessToken, Guid deviceId, string deviceCredential, long after, int limit, CancellationToken cancellationToken)
        => SendAsync<SyncChangesResponse>(Signed(Request(HttpMethod.Get, Query(SyncChangesWire.ChangesPath,
                (SyncChangesWire.AfterQuery, after.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                (SyncChangesWire.LimitQuery, limit.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                // This client steps over reserved sequence blocks (ReservedThrough).
                (SyncChangesWire.ReservedQuery, "true"))),
            accessToken, deviceId, deviceCredential), cancellationToken);

    public Task<CloudApiResult<YearEndStatusResponse>> YearEndStatusAsync(
        string accessToken, Guid deviceId, string deviceCredential, CancellationToken cancellationToken)
        => SendAsync<YearEndStatusResponse>(
            Signed(Request(HttpMethod.Get, YearEndWire.StatusPath), accessToken, deviceId, deviceCredential), cancellationToken);

    public Task<CloudApiResult<YearEndCloseResponse>> CloseYearAsync(
        string accessToken, Guid deviceId, string deviceCredential, YearEndCloseRequest request,
        CancellationToken cancellationToken)
        => SendAsync<YearEndCloseResponse>(
            Signed(Request(HttpMethod.Post, YearEndWire.ClosePath, request), accessToken, deviceId, deviceCredential),
            cancellationToken);

    public Task<CloudApiResult<AiConsentStatus>> AiConsentAsync(
        string accessToken, Guid deviceId, string deviceCredential, CancellationToken cancellationToken)
        => SendAsync<AiConsentStatus>(
            Signed(Request(HttpMethod.Get, AiConsentPath), accessToken, deviceId, deviceCredential), cancellationToken);

    public Task<CloudApiResult<AiConsentStatus>> ChangeAiConsentAsync(
        string accessToken, Guid deviceId, string deviceCredential, AiConsentChange change, CancellationToken cancellationToken)
        => SendAsync<AiConsentStatus>(
            Signed(Request(HttpMethod.Put, AiConsentPath, change), accessToken, deviceId, deviceCredential), cancellationToken);

    /// <summary>Uploads a supplier bill for reading; the answer is the new job.</summary>
    public Task<CloudApiResult<PurchaseBillReadJob>> ReadPurchaseBillAsync(
        string accessToken, Guid deviceId, string deviceCredential, byte[] bytes, string fileName, string contentType,
        CancellationToken cancellationToken)
    {
        var request = Signed(Request(HttpMethod.Post, PurchaseBillReadWire.ReadPath), accessToken, deviceId, deviceCredential);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Escaped, so a name in any script fits a header.
        request.Headers.TryAddWithoutValidation(PurchaseBillReadWire.FileNameHeader, Uri.EscapeDataString(fileName));
        return SendAsync<PurchaseBillReadJob>(request, cancellationToken);
    }

    public Task<CloudApiResult<PurchaseBillReadJob>> PurchaseBillReadStatusAsync(
        string accessToken, Guid deviceId, string deviceCredential, Guid jobId, CancellationToken cancellationToken)
        => SendAsync<PurchaseBillReadJob>(
            Signed(Request(HttpMethod.Get, PurchaseBillReadWire.JobPath(jobId)), accessToken, deviceId, deviceCredential),
            cancellationToken);

    /// <summary>
    /// Tells the cloud the reading went into the purchase <paramref name="purchaseSyncId"/>, with
    /// the attachment already uploaded for it. The draft has no number of its own yet.
    /// </summary>
    public Task<CloudApiResult<PurchaseBillReadJob>> ApplyPurchaseBillReadingAsync(
        string accessToken, Guid deviceId, string deviceCredential, Guid jobId, Guid purchaseSyncId,
        CancellationToken cancellationToken, Guid? existingAttachmentId = null)
        => SendAsync<PurchaseBillReadJob>(
            Signed(Request(HttpMethod.Post, PurchaseBillReadWire.AppliedPath(jobId),
                    new PurchaseBillReadApplied(string.Empty, purchaseSyncId, existingAttachmentId)),
                accessToken, deviceId, deviceCredential),
            cancellationToken);

    public Task<CloudApiResult<CloudImportMigrationPlan>> ReadImportMigrationPlanAsync(
        CloudSyncCredentials credentials, CancellationToken cancellationToken)
        => SendAsync<CloudImportMigrationPlan>(Signed(Request(HttpMethod.Get, ImportMigrationPath), credentials),
            cancellationToken);

    public Task<CloudApiResult<CloudImportMigrationPlan>> StartImportMigrationAsync(
        CloudSyncCredentials credentials, DateOnly startDate, CancellationToken cancellationToken)
        => SendAsync<CloudImportMigrationPlan>(
            Signed(Request(HttpMethod.Post, ImportMigrationPath, new CloudImportStartMigration(startDate)), credentials),
            cancellationToken);

    public Task<CloudApiResult<CloudImportTotalsView>> ReadImportTotalsAsync(
        CloudSyncCredentials credentials, CancellationToken cancellationToken)
        => SendAsync<CloudImportTotalsView>(Signed(Request(HttpMethod.Get, ImportTotalsPath), credentials), cancellationToken);

    /// <summary>Sends the figures the person expects, for the cloud to check against its own.</summary>
    public Task<CloudApiResult<CloudImportTotalsView>> CheckImportTotalsAsync(
        CloudSyncCredentials credentials, ImportMigrationTotalsService.Expected expected, CancellationToken cancellationToken)
        => SendAsync<CloudImportTotalsView>(Signed(Request(HttpMethod.Post, ImportTotalsPath, expected), credentials),
            cancellationToken);

    /// <summary>Uploads a master file for the cloud to read and open a review session for.</summary>
    public Task<CloudApiResult<CloudImportReview>> ReviewImportAsync(
        CloudSyncCredentials credentials, byte[] bytes, string fileName, CancellationToken cancellationToken,
        string? entity = null, bool fromMigrationChecklist = false)
    {
        var request = Signed(Request(HttpMethod.Post, Query(ImportReviewPath,
            ("entity", entity), ("fromMigrationChecklist", fromMigrationChecklist ? "true" : null))), credentials);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.TryAddWithoutValidation(PurchaseBillReadWire.FileNameHeader, Uri.EscapeDataString(fileName));
        return SendAsync<CloudImportReview>(request, cancellationToken);
    }

    public Task<CloudApiResult<CloudImportSummary>> ReviewImportMappingAsync(
        CloudSyncCredentials credentials, CloudImportMappingReview review, CancellationToken cancellationToken)
        => SendAsync<CloudImportSummary>(Signed(Request(HttpMethod.Post, ImportMappingPath, review), credentials),
            cancellationToken);

    public Task<CloudApiResult<ImportRowPageResult>> ReadImportRowsAsync(
        CloudSyncCredentials credentials, ImportRowQuery query, CancellationToken cancellationToken)
        => SendAsync<ImportRowPageResult>(Signed(Request(HttpMethod.Post, ImportRowsPath, query), credentials),
            cancellationToken);

    public Task<CloudApiResult<CloudImportSaved>> SaveImportAsync(
        CloudSyncCredentials credentials, CloudImportSave save, CancellationToken cancellationToken)
        => SendAsync<CloudImportSaved>(Signed(Request(HttpMethod.Post, ImportSavePath, save), credentials), cancellationToken);

    /// <summary>Advice for an offline import; the request carries the licence, not a session.</summary>
    public Task<CloudApiResult<OfflineImportSuggestions>> SuggestOfflineImportAsync(
        OfflineImportSuggestRequest request, CancellationToken cancellationToken)
        => SendAsync<OfflineImportSuggestions>(Request(HttpMethod.Post, OfflineImportSuggestionsPath, request),
            cancellationToken);

    public Task<CloudApiResult<CatalogContributionReceipt>> ContributeCatalogReferenceAsync(
        CloudSyncCredentials credentials, CatalogContribution contribution, CancellationToken cancellationToken)
        => SendAsync<CatalogContributionReceipt>(
            Signed(Request(HttpMethod.Post, CatalogContributionsPath, contribution), credentials), cancellationToken);

    public Task<CloudApiResult<CatalogReferencePage>> CatalogReferenceChangesAsync(
        CloudSyncCredentials credentials, long after, CancellationToken cancellationToken)
        => SendAsync<CatalogReferencePage>(Signed(Request(HttpMethod.Get, Query(CatalogChangesPath,
                ("after", after.ToString(System.Globalization.CultureInfo.InvariantCulture)))), credentials),
            cancellationToken);
}
