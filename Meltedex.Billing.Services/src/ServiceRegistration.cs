/*
 * Builds the dependency-injection graph for the desktop host: the public entry point prepares the
 * SQLite connection, registers the database and session objects, then adds the business services
 * and the desktop infrastructure, in that order. The business-service method can also be called on
 * its own by other hosts, with a scoped default lifetime. Its interface bindings are added with
 * TryAdd, so a registration the host made earlier always wins over these standalone defaults. The
 * desktop infrastructure method runs afterwards and uses plain Add. A single-service resolve
 * returns the last registration, so the desktop's cloud-backed implementations replace those
 * defaults, and moving either call breaks that override.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services.Ask;
using Meltedex.Billing.Services.Knowledge;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.Services.CatalogLookup;

namespace Meltedex.Billing.Services;

public static class ServiceRegistration
{
    /// <summary>
    /// Produces the whole desktop container in one call. The same prepared connection value feeds
    /// both the BillingDatabase instance and the EF Core context options, so both talk to the same
    /// database.
    /// </summary>
    public static IServiceCollection AddBillingServices(
        this IServiceCollection services,
        string connectionString,
        bool validateDatabase = true)
    {
        // With validateDatabase true the connection goes through EnsureEncrypted, otherwise only
        // NormalizeConnectionString. Either way the value returned here, not the raw string, is
        // what every later registration uses.
        var sqliteConnection = validateDatabase
            ? BillingDatabase.EnsureEncrypted(connectionString)
            : BillingDatabase.NormalizeConnectionString(connectionString);
        // Durability is configured only on the validating path, so a caller passing false gets a
        // normalized connection with no durability setup applied.
        if (validateDatabase)
            BillingDatabase.ConfigureDurability(sqliteConnection);
        // The instance is built now, at registration time, and the container hands out this one
        // object to every consumer.
        services.AddSingleton(new BillingDatabase(sqliteConnection));
        // The factory itself is a singleton, matching the singleton business services that depend
        // on it. Each CreateDbContext call still yields a new context built from the same options.
        services.AddDbContextFactory<BillingDbContext>(o => o.UseSqlite(sqliteConnection), ServiceLifetime.Singleton);
        services.AddSingleton<AppSession>();
        // Forwarding through the AppSession registration makes IExecutionContext and AppSession
        // resolve to one shared object. Registering the interface with its own implementation type
        // would create a second, separate session.
        services.AddSingleton<IExecutionContext>(sp => sp.GetRequiredService<AppSession>());
        services.AddSingleton<IBusinessClock, SystemBusinessClock>();
        // The desktop passes Singleton rather than the method's Scoped default, so every business
        // service is one instance for the life of the container and any state it holds is shared
        // by all callers.
        AddBillingBusinessServices(services, ServiceLifetime.Singleton);
        // Must follow the business-service call: the overrides in the desktop method only win
        // because they are registered later than the TryAdd defaults.
        AddDesktopInfrastructureServices(services);
        return services;
    }

    /// <summary>
    /// Callable alone by any host; lifetime applies to every type in the list and to each TryAdd
    /// default below.
    /// </summary>
    public static IServiceCollection AddBillingBusinessServices(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Scoped)
    {
        // Each type is registered as itself, with no interface mapping, so consumers must ask for
        // the concrete class. Add is used rather than TryAdd, so calling this method twice leaves
        // duplicate descriptors and single resolves take the later one.
        foreach (var service in new[]
                 {
                     typeof(AuditService),
                     typeof(TaxCalculationService),
                     typeof(NumberSeriesService),
                     typeof(OfflineDocumentSeriesService),
                     typeof(CloudSyncOutboxService),
                     typeof(CloudSyncDispatcher),
                     typeof(CloudFirmLinkService),
                     typeof(AuthService),
                     typeof(CompanyService),
                     typeof(MasterDataService),
                     typeof(ItemTrackingConversionService),
                     typeof(CatalogueService),
                     typeof(ItemEntrySettingsService),
                     typeof(InvoiceService),
                     typeof(BulkPurchaseService),
                     typeof(BulkPartyService),
                     typeof(StockCountService),
                     typeof(OpeningDocumentImportService),
                     typeof(OpeningBalanceImportService),
                     typeof(OfflineOpeningImportService),
                     typeof(OfflineMasterImportService),
                     typeof(OfflineMigrationPlanClient),
                     typeof(AskMeltedexStockWorkflow),
                     typeof(CommandSearchService),
                     typeof(AskDalrovioService),
                     typeof(AskOrchestrator),
                     typeof(VoucherService),
                     typeof(StockService),
                     typeof(ItcReversalService),
                     typeof(ReportService),
                     typeof(AccountsService),
                     typeof(MoneyVoucherContextService),
                     typeof(DashboardService),
                     typeof(PurchasePlanningService),
                     typeof(ItemCostHintService),
                     typeof(SerialService),
                     typeof(BatchService),
                     typeof(SampleDataService),
                     typeof(SettlementService),
                     typeof(BillPaymentAccountService),
                     typeof(YearEndService),
                     typeof(CreditNoteService),
                     typeof(DebitNoteService),
                     typeof(GstFilingService),
                     typeof(Gstr2bReconciliationService),
                     typeof(ProductionService),
                     typeof(SalesOrderReplayService),
                     typeof(PurchaseOrderReplayService),
                     typeof(OrderService),
                     typeof(PurchaseOrderService),
                     typeof(DocumentLocator),
                     typeof(TourResolver),
                     typeof(KnowledgeBase),
                     typeof(CoachRunner),
                     typeof(DocumentService),
                     typeof(ExpenseService),
                     typeof(WhatsAppMessagingService)
                 })
            services.Add(new ServiceDescriptor(service, service, lifetime));

        // Always a singleton, whatever lifetime the caller passed, unlike every other registration
        // in this method.
        services.AddSingleton<HsnSacCatalog>();
        // TryAdd only adds when no descriptor for the service type exists yet. A host that binds a
        // real gateway before calling this method keeps its own, and this placeholder is skipped.
        services.TryAdd(new ServiceDescriptor(typeof(IGstComplianceGateway), typeof(UnconfiguredGstComplianceGateway), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(IWhatsAppBridgeClient), typeof(UnavailableWhatsAppBridgeClient), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSyncTransport), typeof(UnconfiguredCloudSyncTransport), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudAttachmentDownloads), typeof(UnconfiguredCloudAttachmentDownloads), lifetime));
        // Registered under its concrete type with TryAdd, so an earlier host registration of the
        // same class takes precedence.
        services.TryAdd(new ServiceDescriptor(typeof(CloudAttachmentFiles), typeof(CloudAttachmentFiles), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudChangePullTransport), typeof(UnconfiguredCloudChangePullTransport), lifetime));
        // The open gate is only the standalone default. The desktop method later registers a
        // factory-built gate that supersedes it for single resolves.
        services.TryAdd(new ServiceDescriptor(typeof(ICutoverWriteGate), typeof(OpenCutoverWriteGate), lifetime));
        // Standalone defaults. The cloud host overrides these with the shared
        // server-side posting pipeline; desktop cloud mode overrides them with the
        // server-authoritative posting client.
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSalesPosting), typeof(StandaloneSalesPosting), lifetime));
        // Each posting default here has a matching cloud implementation registered later by the
        // desktop method. In the desktop host a resolve therefore returns the cloud class, while
        // resolving the full collection would still yield both.
        services.TryAdd(new ServiceDescriptor(typeof(ICloudPurchasePosting), typeof(StandalonePurchasePosting), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSettlementPosting), typeof(StandaloneSettlementPosting), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudStockPosting), typeof(StandaloneStockPosting), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudStockCountPosting), typeof(StandaloneStockCountPosting), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudExpensePosting), typeof(StandaloneExpensePosting), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudOpeningPosting), typeof(StandaloneOpeningPosting), lifetime));
        // Orders are workflow records: fail-open locally, hub-mode's webservice seam
        // synchronises them after the independent offline queue state machine.
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSalesOrderSync), typeof(StandaloneSalesOrderSync), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICloudPurchaseOrderSync), typeof(StandalonePurchaseOrderSync), lifetime));
        // Replaced in the desktop host by the cloud write hook registered after the inbound
        // replication scope.
        services.TryAdd(new ServiceDescriptor(typeof(IMasterDeltaWriteHook), typeof(NoMasterDeltaWriteHook), lifetime));
        // Local device–licence check-in: off until a
        // cloud service and device registration are configured; never blocks work while
        // the lease holds.
        services.TryAdd(new ServiceDescriptor(typeof(IBillingWriteAuthorization), typeof(LicenceBillingWriteAuthorization), lifetime));
        // Overridden on desktop by forwarding to the background sync runner, so signalling and
        // background work reach one runner instance.
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSyncSignal), typeof(NoCloudSyncSignal), lifetime));
        // Standalone default: there is no signed-in cloud coach to speak of, so the coach
        // resolves the machine identity under its own role. Desktop cloud mode binds the
        // real, signed-in operator over this.
        services.TryAdd(new ServiceDescriptor(typeof(ICloudSyncCredentialSource), typeof(UnauthenticatedCloudSyncCredentialSource), lifetime));
        // No desktop actor outside cloud mode: audit rows keep their explicit actor
        // fields and the standalone database trigger stamps from the policy.
        services.TryAdd(new ServiceDescriptor(typeof(IAuditActor), typeof(NoAuditActor), lifetime));
        // Returning the collection lets callers chain further registrations or overrides after
        // these defaults.
        return services;
    }

    /// <summary>
    /// Private and called only after the business services are in place. Its plain Add calls
    /// override the earlier TryAdd defaults for single resolves.
    /// </summary>
    private static IServiceCollection AddDesktopInfrastructureServices(this IServiceCollection services)
    {
        // Device identity, credential and session stores are single shared instances, so every
        // cloud service sees the same signed-in state.
        services.AddSingleton<IDeviceIdentityProvider, FileDeviceIdentityProvider>();
        services.AddSingleton<IDeviceCredentialProvider, ProtectedDeviceCredentialProvider>();
        services.AddSingleton<ICloudSessionStore, ProtectedCloudSessionStore>();
        services.AddSingleton<ICloudSubscriptionSnapshotStore, FileCloudSubscriptionSnapshotStore>();
        // Registered after the stores it may depend on, though registration order does not affect
        // constructor resolution, only which descriptor wins per service type.
        services.AddSingleton<CloudSessionManager>();
        services.AddSingleton<CurrentSubscriptionReader>();
        // Audit rows written on a signed-in staff device are stamped server-side to THIS
        // desktop device plus the signed-in staff principal.
        services.AddSingleton<IAuditActor, DesktopCloudStaffAuditActor>();
        services.AddSingleton<CloudTrialNoticeService>();
        services.AddSingleton<CloudLeaseNoticeService>();
        services.AddSingleton<CloudDeviceLeaseInstaller>();
        services.AddSingleton<CloudLinkService>();
        services.AddSingleton<DesktopCloudStaffService>();
        services.AddSingleton<ICloudStaffPasswordPendingStore, FileCloudStaffPasswordPendingStore>();
        services.AddSingleton<IDesktopEntitlementStore, FileDesktopEntitlementStore>();
        services.AddSingleton<DesktopEntitlementKeeper>();
        // No Windows dependency here: the clock witness is an seam. Hosts that want the
        // authenticated Windows time source bind it; everywhere else falls back.
        services.TryAddSingleton<ITrustedClockWitness, NoTrustedClockWitness>();
        // Lease renewal resolves whichever ITrustedClockWitness is bound; without a host binding
        // that is the fallback witness registered just above.
        services.AddSingleton<CloudDeviceLeaseRenewal>();
        services.AddSingleton<CloudDesktopAuthority>();
        // Transient, so each resolve builds a fresh workflow instead of reusing a shared one.
        services.AddTransient<CloudPasswordResetWorkflow>();
        services.AddSingleton<CloudMasterBootstrapService>();
        // These posting registrations follow the TryAdd defaults, so a single resolve of each
        // interface returns the cloud class, not the standalone one.
        services.AddSingleton<ICloudSalesPosting, CloudSalesPosting>();
        services.AddSingleton<ICloudPurchasePosting, CloudPurchasePosting>();
        services.AddSingleton<ICloudSettlementPosting, CloudSettlementPosting>();
        services.AddSingleton<ICloudStockPosting, CloudStockPosting>();
        services.AddSingleton<ICloudStockCountPosting, CloudStockCountPosting>();
        services.AddSingleton<ICloudExpensePosting, CloudExpensePosting>();
        services.AddSingleton<ICloudOpeningPosting, CloudOpeningPosting>();
        // The order sync pair likewise overrides the standalone sync defaults by being registered
        // last.
        services.AddSingleton<ICloudSalesOrderSync, CloudSalesOrderSync>();
        services.AddSingleton<ICloudPurchaseOrderSync, CloudPurchaseOrderSync>();
        // Mixed-mode cloud-recipe capture:
        // after a successful offline master save, pull the master recipe row into the
        // local Changes outbox so the operator still sees the eventual cloud state and the
        // sync path can reconcile it against a row Web already holls. Inert in standalone
        // mode, where sync is off, and explicitly suppressed while the ingest applier is
        // writing an inbound master delta so a pulled change is not echoed back.
        services.AddSingleton<IInboundReplicationScope, InboundReplicationScope>();
        // Supersedes the no-op hook, and shares the singleton inbound replication scope registered
        // on the previous line.
        services.AddSingleton<IMasterDeltaWriteHook, CloudMasterDeltaWriteHook>();
        services.AddSingleton<CloudSyncStatusService>();
        services.AddSingleton<CloudSyncProblemService>();
        services.AddSingleton<CloudOnboardingService>();
        // Online certificate-of-balance (year-end export). Not an outbox event —
        // never trips the offline guard, never hidden behind "Work online".
        services.AddSingleton<CloudYearEndClient>();
        services.AddSingleton<CloudGstRegistrationClient>();
        services.AddSingleton<CloudMasterImportClient>();
        // Offline migration's online price-reference step: registry get + portal Items
        // Finder fan-in. CAT07 owns only the hint; it never imports or downloads the
        // whole marketplace catalogue.
        services.TryAddSingleton<IOfflineImportAdvisor, NoOfflineImportAdvisor>();
        // Both advisor and rule store use TryAddSingleton, so a host that binds real
        // implementations first keeps them and these fallbacks are skipped.
        services.TryAddSingleton<IOfflineImportRuleStore, NoOfflineImportRuleStore>();
        services.AddSingleton<OfflineMasterImportClient>();
        services.AddSingleton<CloudDevicesClient>();
        services.AddSingleton<ICloudStaffAdminClient, CloudStaffAdminClient>();
        // Desktop-only, pull-only, strict metadata+receipt attachment sync. The
        // one transport is the download-side host; attachment uploads stay outside the
        // ChangesSyncEnvelope and are deliberately not ICloudSyncTransport members.
        services.AddSingleton<DesktopCloudAttachmentTransport>();
        // Both attachment interfaces forward to the one transport singleton, so downloads and
        // uploads share a single instance. This download binding also overrides the unconfigured
        // default added earlier.
        services.AddSingleton<ICloudAttachmentDownloads>(provider => provider.GetRequiredService<DesktopCloudAttachmentTransport>());
        services.AddSingleton<ICloudAttachmentUploads>(provider => provider.GetRequiredService<DesktopCloudAttachmentTransport>());
        services.AddSingleton<CloudAttachmentUploader>();
        services.AddSingleton<CloudCopyStatusService>();
        services.AddSingleton<CloudSyncBackgroundRunner>();
        // Forwarding gives ICloudSyncSignal and IBackgroundDatabaseWork the same runner instance
        // rather than two separate runners.
        services.AddSingleton<ICloudSyncSignal>(provider => provider.GetRequiredService<CloudSyncBackgroundRunner>());
        services.AddSingleton<IBackgroundDatabaseWork>(provider => provider.GetRequiredService<CloudSyncBackgroundRunner>());
        services.AddSingleton<CloudCutoverLock>();
        // The gate wraps the singleton cutover lock and is passed through CutoverWindow.Use.
        // Whatever Use returns is the object every ICutoverWriteGate consumer receives, and it
        // replaces the open default.
        services.AddSingleton<ICutoverWriteGate>(provider =>
            CutoverWindow.Use(new CutoverWriteGate(provider.GetRequiredService<CloudCutoverLock>())));
        services.AddSingleton<CloudCutoverService>();
        services.AddSingleton<CloudAccountService>();
        // Replaces the unauthenticated credential source, so cloud components resolve the
        // desktop's own credentials.
        services.AddSingleton<ICloudSyncCredentialSource, DesktopCloudSyncCredentialSource>();
        // Push and pull transports both override their unconfigured defaults from the
        // business-service method.
        services.AddSingleton<ICloudSyncTransport, DesktopCloudSyncTransport>();
        services.AddSingleton<ICloudChangePullTransport, DesktopCloudChangePullTransport>();
        // Typed document artifacts (Simple Invoice BIM). The producer registers the
        // invoice-specific renderer and the retire-invoice-pdf.sh comand; the applier itself
        // stays domain-generic.
        services.AddSingleton<CloudInboundCommandApplier>(provider => new CloudInboundCommandApplier(
            () => provider.GetRequiredService<InvoiceService>(),
            provider.GetRequiredService<IBusinessClock>(),
            () => provider.GetRequiredService<VoucherService>(),
            () => provider.GetRequiredService<CreditNoteService>(),
            () => provider.GetRequiredService<DebitNoteService>(),
            provider.GetRequiredService<SalesOrderReplayService>(),
            provider.GetRequiredService<PurchaseOrderReplayService>(),
            () => provider.GetRequiredService<StockService>(),
            () => provider.GetRequiredService<ExpenseService>(),
            () => provider.GetRequiredService<ItcReversalService>()));
        // The applier registered just above takes lambdas for the invoice, voucher, credit and
        // debit note, stock, expense and ITC reversal services. Those are resolved only when the
        // applier invokes them, while the clock and both order replay services are resolved when
        // the applier is built. Because the business services are singletons in this host, each
        // lambda returns the same instance on every call.
        services.AddSingleton<CloudInboundSyncService>();

        // "Ask DALROVIO" local-AI adapter.
        // Registered as an extension rather than in AddBillingBusinessServices so the seam stays
        // optional: the console host deliberately does not reference this namespace at all, and the
        // adapter is constructed with no model configured until a host supplies one.
        services.AddSingleton<ILocalAiChatClient, LocalAiChatClient>();
        services.AddSingleton<AskDalrovioNaturalLanguageService>();
        services.AddSingleton<AskMeltedexNaturalRouter>();
        // The options object is created now with Enabled set to true, and every consumer receives
        // this exact instance.
        services.AddSingleton(new AskCloudOptions { Enabled = true });
        // The consent store is constructed at registration time rather than on first use. The
        // container does not dispose instances it did not create itself.
        services.AddSingleton<IAskCloudConsent>(new FileAskCloudConsentStore());
        // Registered as a concrete singleton so the interpreter binding below can forward to this
        // same instance.
        services.AddSingleton<CloudAskInterpreter>();
        // The console host swaps in the local interpreter; desktop keeps the cloud one by default.
        services.AddSingleton<IAskPlanInterpreter>(provider => provider.GetRequiredService<CloudAskInterpreter>());
        // The local model registration stays so a host that supplies a working model is a
        // one-line switch.
        services.AddSingleton<IAskPlanInterpreter, LocalModelAskInterpreter>();
        services.AddSingleton<AskQuestionFlow>();
        // In-form Ask Meltedex still consumes the shared purchase-entry extraction schema. This local
        // validator remains available for bounded review scaffolding and cloud-reader coverage.
        services.AddSingleton<PurchaseBillExtractionValidator>();
        // Desktop's real catalogue-lookup actors behind the Ask DALROVIO seams:
        // the WebView2 browser + built-in PDF pipeline,
        // and the per-firm marketplace routing memory that owns the kill switch. Only registered
        // together with PurchaseBillBackgroundReader, so stripping Ask DALROVIO out of a host leaves
        // the catalogue seam on NullCatalogueReferenceResolver instead of dangling unused actors.
        services.AddSingleton(_ => new DesktopCatalogLookup());
        // The sync options are created now, while the catalog lookup above is deferred until first
        // resolve through its factory.
        services.AddSingleton(new DesktopCatalogSyncOptions());
        // The registered service type is whatever DesktopCatalogReferenceRunner.Create returns.
        // Its five dependencies are resolved when the runner is first requested, not at
        // registration.
        services.AddSingleton(provider =>
            DesktopCatalogReferenceRunner.Create(provider.GetRequiredService<DesktopCatalogSyncOptions>(),
                provider.GetRequiredService<DesktopCatalogLookup>(),
                provider.GetRequiredService<CloudFirmLinkService>(),
                provider.GetRequiredService<ICloudSyncCredentialSource>(),
                provider.GetRequiredService<AppSession>()));
        // Ask Meltedex. Desktop is an EXPLICIT cloud host: the coach
        // uses the cloud marketplace, and only when staff is signed in AND connected AND policy
        // allows. The Marketing site and the console are standalone and keep the no-op defaults.
        services.AddSingleton(new CloudPurchaseBillOptions { Enabled = true });
        // Reads through the enabled purchase-bill options instance registered on the previous
        // line.
        services.AddSingleton<CloudPurchaseBillReader>();
        // Purchase-bill inbox + background fallback. Registered here, not in
        // AddBillingBusinessServices(), so standalone and Console never reference the LocalAi
        // namespace: the seam stays optional and a host can strip it.
        services.AddSingleton<PurchaseBillInboxService>();
        // The inbox, extraction, background reader and retention services are singletons, so
        // queued bills and reader state are shared across the whole application.
        services.AddSingleton<PurchaseBillExtractionService>();
        services.AddSingleton<PurchaseBillBackgroundReader>();
        services.AddSingleton<PurchaseBillRetentionService>();
        // The core LLM pack: staged, digest-verified, version-gated installs of the local reader model,
        // the selected inference engine and the device build profile. Nothing publishes a manifest,
        // so the installed status floor stays `missing/staged`.
        services.AddSingleton<LocalAiArtifactVerifier>();
        // The installer and verifier are shared singletons alongside the layout below.
        services.AddSingleton<LocalAiPackInstaller>();
        // DefaultRoot is evaluated once, while this method runs, so the install root is fixed for
        // the container's lifetime.
        services.AddSingleton(new LocalAiInstallationLayout(LocalAiArtifactManifest.DefaultRoot()));
        services.AddSingleton<LocalAiPackStatusService>();
        services.AddSingleton<LocalAiRuntimeDiagnostics>();
        // The engine-pack lifecycle that turns a verified installed pack into a server that can
        // answer. The backend cache activates (and only ever demotes) the device's build profile;
        // the manager supervises the llama.cpp server the pack published - or returns a hardware-
        // absent diagnostic, without probing and without launching, when it published none.
        services.AddSingleton<ILocalAiBackendCache, FileLocalAiBackendCache>();
        services.AddSingleton<WindowsLocalAiHardwareProbe>();
        // The launcher and readiness probe are interfaces, so a host can register replacements
        // later to take over single resolves.
        services.AddSingleton<ILlamaServerLauncher, ProcessLlamaServerLauncher>();
        // Any consumer resolving HttpClient gets this single instance. Its infinite timeout
        // disables the client's own time limit, so requests end only through cancellation or the
        // server.
        services.AddSingleton(_ => new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
        services.AddSingleton<ILlamaServerReadinessProbe, HttpLlamaServerReadinessProbe>();
        // The hardware probe is resolved when the manager is built, but only its ProbeAsync method
        // is passed in as a delegate. The probe runs when the manager calls it, not during
        // registration.
        services.AddSingleton(provider => new LocalAiRuntimeManager(
            provider.GetRequiredService<LocalAiInstallationLayout>(),
            provider.GetRequiredService<WindowsLocalAiHardwareProbe>().ProbeAsync,
            provider.GetRequiredService<ILlamaServerLauncher>(),
            provider.GetRequiredService<ILlamaServerReadinessProbe>(),
            provider.GetRequiredService<ILocalAiBackendCache>(),
            provider.GetRequiredService<LocalAiRuntimeDiagnostics>()));
        // Maintenance and notification services are ordinary shared singletons.
        services.AddSingleton<MaintenanceService>();
        services.AddSingleton<NotificationService>();

        // Desktop has no cloud target wired by default: `PixelReceipt` and `CloudBackupService` are null.
        // The headless Console host overrides both with its own defaults (Console/Console/Program.cs).
        // The server stamps (packageId, dbSetId) on ingest; the client pairs its backup with the
        // company it operates.
        services.AddSingleton(new CloudBackupService());
        // The backup service instance above is created eagerly with no arguments, and protection
        // is registered beside it as a lazily built singleton.
        services.AddSingleton<BackupProtectionService>();

        // The collection is returned to the public entry point, which returns it to the caller.
        return services;
    }
}
