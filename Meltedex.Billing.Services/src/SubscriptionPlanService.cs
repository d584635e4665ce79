/*
 * Supplies the subscription plan catalogue, the current licence state and the action to show for
 * each plan. Reads go through GetCatalogSnapshot, which never touches the network: it returns the
 * snapshot held for the process, else a validated disk cache file, else the catalogue embedded in
 * the assembly. GetCatalogSnapshotAsync adds a live fetch that tries the linked tenant's cloud
 * origin and then the public origin. A successful fetch writes the disk cache and replaces the
 * in-memory snapshot under the same lock. GetCurrentPlanInfo combines the licence runtime with the
 * linked cloud record in the database, and GetPlanAction turns that state and a plan's flags into
 * a button choice.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Single allow-listed operator support channels (tel / WhatsApp from bundled fallback or cloud catalogue).
/// </summary>
public sealed record SupportChannels(
    string Phone,
    string WhatsApp,
    string Email,
    string? WebsiteUrl = null,
    string? PricingUrl = null,
    string? YouTubeUrl = null,
    string? RemoteSupportDownloadUrl = null)
{
    /// <summary>Channels from catalogue; bundled fallback numbers when cloud omits support.</summary>
    public static SupportChannels From(SubscriptionPlanCatalogResponse catalog)
    {
        // catalog is read with ?. so a null catalogue gives every fallback value instead of
        // throwing.
        var support = catalog?.Support;
        // A phone number is kept only if it passes the E.164 check after trimming; otherwise the
        // built-in fallback number is used.
        var phone = Usable(support?.Phone) ?? "+919000000000";
        // WhatsApp falls back to the resolved phone, so both channels share one number when the
        // catalogue has no valid WhatsApp entry.
        var whatsApp = Usable(support?.WhatsApp) ?? phone;
        // The email only has to be non-blank and is trimmed; a missing or blank value uses
        // SupportContact.Email.
        var email = support?.Email is { } e && !string.IsNullOrWhiteSpace(e) ? e!.Trim() : SupportContact.Email;
        // Each web link is kept only if SupportLinkPolicy allows it, and the remote-support
        // download link must pass its own dedicated check; a rejected link becomes null rather
        // than a default.
        return new SupportChannels(
            phone, whatsApp, email,
            Web(support?.WebsiteUrl), Web(support?.PricingUrl), Web(support?.YouTubeUrl),
            SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl(support?.RemoteSupportDownloadUrl)
                ? support!.RemoteSupportDownloadUrl
                : null);
    }

    /// <summary>Display form of the phone number.</summary>
    public string PhoneDisplay => SupportContact.Display(Phone);

    /// <summary>Display form of the WhatsApp number.</summary>
    public string WhatsAppDisplay => SupportContact.Display(WhatsApp);

    /// <summary>
    /// Prefilled WhatsApp deep link with context: plan is a <i>suggestion</i>, identifier
    /// is the MachineID.
    /// </summary>
    public string WhatsAppAbout(string? planName, string? machineId, string? billingPeriod = null)
    {
        // Builds the message line by line: a fixed greeting, a plan line only when a plan name is
        // given, and a machine ID line only when one is given.
        var lines = new List<string> { "Hello Meltedex, I want to buy / renew Meltedex Billing." };
        // The billing period is appended in parentheses only when present; for example planName
        // "Pro" with billingPeriod "Yearly" gives "Plan: Pro (Yearly)", and without a period just
        // "Plan: Pro".
        if (!string.IsNullOrWhiteSpace(planName)) lines.Add("Plan: " + planName + (string.IsNullOrWhiteSpace(billingPeriod) ? "" : " (" + billingPeriod + ")"));
        if (!string.IsNullOrWhiteSpace(machineId)) lines.Add("Machine ID: " + machineId);
        // Lines are joined with a newline before SupportContact.WhatsAppLink turns the number and
        // text into the link.
        return SupportContact.WhatsAppLink(WhatsApp, string.Join("\n", lines));
    }

    /// <summary>WhatsApp link for the free Desktop Offline trial key request.</summary>
    public string WhatsAppTrial(string? machineId) => SupportContact.WhatsAppLink(
        WhatsApp,
        "Hello Meltedex, please send a free Desktop Offline trial key for this PC.\nMachine ID: " + machineId);

    /// <summary>
    /// The value is trimmed both for the check and in the result, so whitespace from the catalogue
    /// never reaches the links.
    /// </summary>
    private static string? Usable(string? number) =>
        number is not null && SubscriptionPlanCatalogValidator.IsE164(number.Trim()) ? number.Trim() : null;

    /// <summary>
    /// Returns the original string unchanged when the policy accepts it, else null.
    /// </summary>
    private static string? Web(string? value) =>
        SupportLinkPolicy.IsAllowedWebUrl(value) ? value : null;
}

/// <summary>
/// Holds one in-memory snapshot per instance, so callers sharing an instance also share that cache
/// and its fallback state.
/// </summary>
public sealed class SubscriptionPlanService
{
    /// <summary>
    /// Public pricing / catalogue origin. The desktop reads the catalogue from here when no
    /// cloud link takes priority; it does not upgrade its licence automatically.
    /// Lab / private clouds can still be selected via the linked tenant's <see cref="CloudFirmLink.CloudOrigin"/>.
    /// </summary>
    public const string DefaultPublicCatalogueOrigin = "https://api.pricing-catalogue.example";

    /// <summary>
    /// Applied to each candidate origin separately, so two unreachable origins cost up to roughly
    /// six seconds in total.
    /// </summary>
    private static readonly TimeSpan PerOriginTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write and
    /// read the disk cache, so the two stay compatible.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Optional; when null, no linked origin is resolved and plan info treats the desktop as
    /// unlinked.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext>? _dbFactory;
    /// <summary>
    /// Turns an origin into an API client; a failed Result makes the fetch skip that origin.
    /// </summary>
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;
    /// <summary>
    /// Used only to supply the current company name as the customer when the licence payload has
    /// none.
    /// </summary>
    private readonly IExecutionContext? _session;
    private readonly string _cacheFilePath;
    private readonly string _publicCatalogueOrigin;

    /// <summary>Last good catalogue loaded (or fetched) for this process — avoids redundant disk/network work per screen.</summary>
    private CatalogSnapshot? _inMemorySnapshot;
    /// <summary>
    /// Guards _inMemorySnapshot for both the synchronous lookup and the async fetch that replaces
    /// it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Bundled fallback catalogue, loaded from the snapshot shipped as a manifest
    /// resource of this assembly.
    /// </summary>
    public static SubscriptionPlanCatalogResponse ShippingFallback { get; } = LoadShippingCatalogue();

    /// <summary>
    /// Every dependency is optional, so the service can run without a database or session; a blank
    /// public origin falls back to DefaultPublicCatalogueOrigin.
    /// </summary>
    public SubscriptionPlanService(
        IDbContextFactory<BillingDbContext>? dbFactory = null,
        Func<string, Result<CloudApiClient>>? clientFactory = null,
        IExecutionContext? session = null,
        string? customCachePath = null,
        string? publicCatalogueOrigin = null)
    {
        _dbFactory = dbFactory;
        _clientFactory = clientFactory ?? (address => CloudHttpClientFactory.Create(address));
        _session = session;
        // The default path only names the file; SaveToDisk creates the folder before its first
        // write.
        _cacheFilePath = customCachePath ?? DefaultCachePath();
        _publicCatalogueOrigin = !string.IsNullOrWhiteSpace(publicCatalogueOrigin)
            ? publicCatalogueOrigin!
            : DefaultPublicCatalogueOrigin;
    }

    private static string DefaultCachePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "DalrovioBilling");
        return Path.Combine(folder, "subscription-plans.annual-ai-fee-v1.cache.json");
    }

    /// <summary>
    /// Runs once from the static property initializer; a missing resource or a null result throws,
    /// which surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    private static SubscriptionPlanCatalogResponse LoadShippingCatalogue()
    {
        using var stream = typeof(SubscriptionPlanService).Assembly.GetManifestResourceStream("Meltedex.SubscriptionPlans.json")
            ?? throw new InvalidOperationException("Shipping subscription catalogue is missing.");
        using var document = JsonDocument.Parse(stream);
        // The catalogue sits under a SubscriptionPlans property of the resource's root object, and
        // GetProperty throws if that property is absent.
        var root = document.RootElement.GetProperty("SubscriptionPlans");
        var snapshot = JsonSerializer.Deserialize<SubscriptionPlanCatalogResponse>(root, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("Shipping subscription catalogue is invalid.");
        // Plans are sorted by SortOrder and a missing entitlement list becomes empty:
        // an absent value is never an implicit "all products" grant.
        return snapshot with { Plans = snapshot.Plans.OrderBy(p => p.SortOrder).Select(p => p with
        {
            ProductEntitlements = p.ProductEntitlements ?? Array.Empty<string>()
        }).ToArray() };
    }

    /// <summary>
    /// Current state: last snapshot for this process, else disk cache mirror, else bundled fallback catalogue. Does not call the network (startup stays non-blocking).
    /// </summary>
    public CatalogSnapshot GetCatalogSnapshot()
    {
        // The whole lookup runs under the lock, so concurrent first calls read the disk once and
        // all receive the same snapshot instance.
        lock (_sync)
        {
            // Once set, this snapshot is returned for the rest of the process; only
            // GetCatalogSnapshotAsync replaces it, so a fallback snapshot stays until a fetch
            // succeeds.
            if (_inMemorySnapshot is not null)
                return _inMemorySnapshot;

            var cached = TryLoadFromDisk();
            if (cached is not null)
            {
                var fileInfo = new FileInfo(_cacheFilePath);
                // The capture time comes from the cache file's last write time; if the file is
                // gone after the read, the current time is used.
                var capturedAt = fileInfo.Exists ? (DateTimeOffset)fileInfo.LastWriteTimeUtc : DateTimeOffset.UtcNow;
                _inMemorySnapshot = new CatalogSnapshot(
                    cached,
                    CatalogSource.Cache,
                    capturedAt);
                return _inMemorySnapshot;
            }

            // The bundled catalogue is cached too, so later calls skip the disk check; its
            // timestamp records when it was chosen.
            _inMemorySnapshot = new CatalogSnapshot(
                ShippingFallback,
                CatalogSource.ShippingFallback,
                DateTimeOffset.UtcNow);
            return _inMemorySnapshot;
        }
    }

    /// <summary>
    /// The freshest known subscription-plan catalogue without a live cloud call; when
    /// nothing usable is cached this falls back to the bundled shipping catalogue.
    /// Callers may show that result immediately and pass <c>forceRefresh: true</c>
    /// to <see cref="GetCatalogSnapshotAsync"/> afterwards to block for a live fetch.
    /// </summary>
    public SubscriptionPlanCatalogResponse GetCatalog() => GetCatalogSnapshot().Catalog;

    /// <summary>
    /// Async variant of <see cref="GetCatalog"/>. By default it answers from the in-memory or
    /// disk snapshot without touching the network; only a bundled-fallback snapshot triggers a fetch.
    /// Pass <c>forceRefresh: true</c> to always attempt a fresh fetch, while the disk snapshot
    /// remains the offline floor.
    /// </summary>
    public async Task<CatalogSnapshot> GetCatalogSnapshotAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Without forceRefresh, a disk or server snapshot is returned as it is; only the bundled
        // fallback triggers a network attempt, so this path never refreshes an existing disk
        // cache.
        if (!forceRefresh)
        {
            var existing = GetCatalogSnapshot();
            if (existing.Source != CatalogSource.ShippingFallback)
                return existing;
        }

        // The linked tenant origin is probed first, then the public pricing origin, each
        // capped so a dead cloud can never hang the caller. A failed probe falls through
        // to the disk snapshot / bundled fallback.
        foreach (var origin in GetCandidateOrigins())
        {
            if (cancellationToken.IsCancellationRequested) break;
            // The linked source cancels on either the caller's token or the per-origin timeout,
            // and is disposed at the end of each iteration.
            using var perOrigin = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // ~3 s per candidate (linked tenant + public).
            perOrigin.CancelAfter(PerOriginTimeout);
            try
            {
                var clientResult = _clientFactory(origin);
                // An origin whose client cannot be created is skipped without any request.
                if (!clientResult.Success || clientResult.Value is null) continue;
                var result = await clientResult.Value
                    .GetPlansAsync(perOrigin.Token);

                // A fetched catalogue that fails validation is treated like a failure, and the
                // next origin is tried.
                if (result.Success && result.Value is not null && ValidateCatalog(result.Value))
                {
                    // The disk is written before the snapshot is swapped; SaveToDisk swallows its
                    // own errors, so a failed write still returns the fresh catalogue.
                    SaveToDisk(result.Value);
                    var fresh = new CatalogSnapshot(result.Value, CatalogSource.Server, DateTimeOffset.UtcNow);
                    // Only the assignment is locked; the network call stays outside the lock, so
                    // synchronous readers are not blocked while a fetch runs.
                    lock (_sync) { _inMemorySnapshot = fresh; }
                    return fresh;
                }
            }
            catch
            {
                // This also catches caller cancellation; the check at the top of the loop then
                // breaks, and the method returns the existing snapshot instead of throwing.
                continue; // transport/cancel failure → try next origin, then fall through quietly.
            }
        }

        // Reached when every origin failed or was skipped; the result may again be the bundled
        // fallback.
        return GetCatalogSnapshot();
    }

    /// <summary>
    /// Same lookup and fetch rules as GetCatalogSnapshotAsync, returning only the catalogue and
    /// dropping its source and timestamp.
    /// </summary>
    public async Task<SubscriptionPlanCatalogResponse> GetCatalogAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
        => (await GetCatalogSnapshotAsync(forceRefresh, cancellationToken)).Catalog;

    /// <summary>
    /// Origins to try, in priority order: the tenant's linked cloud first, then the public
    /// pricing origin (so an unlinked desktop still shows the live catalogue). Deduplicated;
    /// empty entries skipped.
    /// </summary>
    private IEnumerable<string> GetCandidateOrigins()
    {
        var linked = ResolveCloudOrigin();
        // The null-forgiving operator only silences the compiler, because the preceding check
        // guarantees a value.
        if (!string.IsNullOrWhiteSpace(linked)) yield return linked!;
        // The public origin is skipped when it matches the linked origin apart from letter case,
        // so one host is not probed twice.
        if (!string.IsNullOrWhiteSpace(_publicCatalogueOrigin)
            && !string.Equals(_publicCatalogueOrigin, linked, StringComparison.OrdinalIgnoreCase))
            yield return _publicCatalogueOrigin;
    }

    /// <summary>
    /// Single-origin resolver (linked origin only, no public fallback).
    /// </summary>
    private string? ResolveCloudOrigin()
    {
        if (_dbFactory is null)
            return null;

        try
        {
            using var db = _dbFactory.CreateDbContext();
            // A read-only query; the first row in the Linked state supplies the origin.
            var link = db.CloudFirmLinks
                .AsNoTracking()
                .FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
            // A linked row with a blank origin counts as no link for fetching.
            if (link is not null && !string.IsNullOrWhiteSpace(link.CloudOrigin))
                return link.CloudOrigin;
        }
        catch
        {
            // Ignore DB read failures and fall back to cache.
        }

        return null;
    }

    private SubscriptionPlanCatalogResponse? TryLoadFromDisk()
    {
        try
        {
            if (!File.Exists(_cacheFilePath))
                return null;

            var json = File.ReadAllText(_cacheFilePath);
            var payload = JsonSerializer.Deserialize<SubscriptionPlanCatalogResponse>(json, JsonOptions);
            // A cache that deserializes but fails validation is ignored just like a missing or
            // corrupt file, so the caller falls back to the bundled catalogue.
            if (payload is not null && ValidateCatalog(payload))
                return payload;
        }
        catch
        {
            // Ignore cache read issues and keep service non-blocking.
        }

        return null;
    }

    private void SaveToDisk(SubscriptionPlanCatalogResponse catalog)
    {
        try
        {
            var folder = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            var json = JsonSerializer.Serialize(catalog, JsonOptions);
            // The cache is written to a sibling .tmp file and then moved over the cache path, so
            // the cache file is only replaced by a fully written one.
            var tempPath = _cacheFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _cacheFilePath, overwrite: true);
        }
        catch
        {
            // Caching must never break UI/API behavior.
        }
    }

    /// <summary>
    /// The same validation gates both server responses and the disk cache.
    /// </summary>
    public static bool ValidateCatalog(SubscriptionPlanCatalogResponse catalog)
        => SubscriptionPlanCatalogValidator.IsValid(catalog);

    /// <summary>
    /// Operative licence behaviour, computed offline:
    /// cloud-linked → tenant status; desktop → bounded local states.
    /// </summary>
    public CurrentLicensePlanInfo GetCurrentPlanInfo()
    {
        // Reads the process licence runtime and machine fingerprint, then looks for a linked cloud
        // record and an active device registration; any database error leaves the desktop treated
        // as unlinked.
        var runtime = LicenseRuntime.Current;
        var payload = runtime.License;
        var machineId = MachineFingerprint.Current();

        var isCloudLinked = false;
        string? cloudDisplayName = null;
        string? deviceCode = null;

        if (_dbFactory is not null)
        {
            try
            {
                using var db = _dbFactory.CreateDbContext();
                var link = db.CloudFirmLinks
                    .AsNoTracking()
                    .FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);

                if (link is not null)
                {
                    isCloudLinked = true;
                    cloudDisplayName = link.CloudDisplayName;

                    // The device code is looked up only when a link exists, and the first active
                    // registration is used.
                    var device = db.CloudDeviceRegistrations
                        .AsNoTracking()
                        .FirstOrDefault(x => x.IsActive);
                    deviceCode = device?.DeviceCode;
                }
            }
            catch
            {
                // Ignore DB load failures for UI fallback
            }
        }

        var isCloudSubscription = runtime.IsCloudSubscription;
        // Not activated means there is no cloud subscription, no cloud link and no local licence
        // payload, all at once.
        var isNotActivated = !isCloudSubscription && !isCloudLinked && payload is null;
        string planName;
        // Any cloud subscription or link shows the fixed cloud plan name; otherwise the licence
        // edition is shown, or "Not activated" when there is no payload.
        if (isCloudSubscription || isCloudLinked) planName = "Meltedex Cloud";
        else planName = payload?.Edition ?? "Not activated";

        string status;
        if (isCloudSubscription)
        {
            // For a cloud subscription the expiry is formatted dd-MM-yyyy; grace and every other
            // mode get fixed renewal texts.
            status = runtime.Mode switch
            {
                LicenseAccessMode.Active => runtime.ExpiresOn is { } e ? $"Active · until {e:dd-MM-yyyy}" : "Active",
                LicenseAccessMode.ReadOnlyGrace => "Read-only · renew to keep billing",
                _ => "Access ended · renew the subscription"
            };
        }
        else if (isCloudLinked)
        {
            // Linked without a cloud subscription in the runtime, so no mode-based text is shown.
            status = "Cloud linked — subscription status unavailable";
        }
        else
        {
            // For a local licence a null expiry reads as perpetual, and DaysRemaining is clamped
            // at zero, so a negative count shows "0 day(s) remaining".
            status = isNotActivated ? "Not activated" : runtime.Mode switch
            {
                LicenseAccessMode.Active => runtime.ExpiresOn is null
                    ? "Active · Perpetual (no expiry)"
                    : $"Active · {Math.Max(0, runtime.DaysRemaining)} day(s) remaining",
                LicenseAccessMode.ReadOnlyGrace => "Expired — Read-only; renew to make new entries",
                _ => "Activation / Renewal required"
            };
        }

        // True only when a licence or cloud subscription exists, the desktop is not linked without
        // a cloud subscription, and the runtime mode is Active.
        var isPerpetual = !isNotActivated && (isCloudSubscription || !isCloudLinked) && runtime.Mode == LicenseAccessMode.Active;
        var isReadOnly = runtime.IsReadOnly;

        var machineIdSafe = machineId;
        var customer = payload?.Customer;
        // The customer comes from the licence payload, then the session's current company name,
        // then "Main Firm".
        if (customer is null) customer = _session?.CurrentCompany?.Name ?? "Main Firm";
        var expiresOn = runtime.ExpiresOn;
        var daysRemaining = runtime.DaysRemaining;

        // The plan name fills two arguments, and the last flag is false only when the desktop is
        // linked without a cloud subscription.
        return new CurrentLicensePlanInfo(
            planName,
            planName,
            status,
            runtime.Mode,
            isPerpetual,
            isReadOnly,
            machineIdSafe,
            customer,
            expiresOn,
            daysRemaining,
            payload?.LicenseId,
            isCloudLinked,
            cloudDisplayName,
            deviceCode,
            isCloudSubscription || !isCloudLinked);
    }

    /// <summary>
    /// Calls GetCurrentPlanInfo every time, so the database is queried once for each plan shown.
    /// </summary>
    public PlanActionInfo GetPlanAction(SubscriptionPlanResponse plan)
    {
        var current = GetCurrentPlanInfo();
        // A plan counts as coming soon when it is closed to new sales or its purchase mode is
        // "coming-soon" in any letter case.
        var comingSoon = !plan.AvailableForNewSales
            || string.Equals(plan.PurchaseMode, "coming-soon", StringComparison.OrdinalIgnoreCase);

        // For plans that need no cloud account, an active unlinked desktop sees Current Plan and a
        // grace or locked licence sees Renew Licence; anything else gets Coming soon or Contact
        // Support. Each result carries both English and Hindi labels.
        if (!plan.RequiresCloudAccount)
        {
            if (!current.IsCloudLinked && current.IsActive)
                return new PlanActionInfo(PlanActionKind.CurrentPlan, "Current Plan", "वर्तमान प्लान", false, true);
            if (current.IsReadOnlyGrace || current.Mode == LicenseAccessMode.Blocked)
                return new PlanActionInfo(PlanActionKind.RenewLicense, "Renew Licence", "लाइसेंस चालू करें", true, false);
            return new PlanActionInfo(
                comingSoon ? PlanActionKind.ComingSoon : PlanActionKind.ContactSupport,
                comingSoon ? "Coming soon" : "Contact Support",
                comingSoon ? "जल्द आ रहा है" : "संपर्क करें",
                false, comingSoon);
        }

        // For cloud plans, a linked desktop always goes to account management, even when the plan
        // is coming soon.
        if (current.IsCloudLinked)
            return new PlanActionInfo(PlanActionKind.LinkCloud, "Manage in Cloud Account", "क्लाउड खाता देखें", false, false);
        if (comingSoon)
            return new PlanActionInfo(PlanActionKind.ComingSoon, "Coming soon", "जल्द आ रहा है", false, true);
        // For an unlinked desktop, the plan's own call-to-action label is used only when a trial
        // is available and the label is non-blank; the Hindi label switches to the free-trial text
        // whenever a trial is available.
        return new PlanActionInfo(
            PlanActionKind.LinkCloud,
            plan.TrialAvailable && !string.IsNullOrWhiteSpace(plan.CallToActionLabel) ? plan.CallToActionLabel! : "Link Cloud Account",
            plan.TrialAvailable ? "मुफ़्त आज़माएँ" : "क्लाउड खाता जोड़ें",
            true, false);
    }
}
