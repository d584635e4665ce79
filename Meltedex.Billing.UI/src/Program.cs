/*
 * Runs the desktop app's whole life in one thread: startup checks, composing the service
 * container, database upgrade, the sign-in and workspace loop, and shutdown. Main takes a lock
 * file so only one copy runs, loads configuration, lets the operator pick a company database, and
 * builds the container. It backs up and migrates that database and settles licence and cloud
 * access. It then loops between the login dialog and the main window, starting background sync,
 * catalog and backup runners once. On exit it stops those runners in order, takes a shutdown
 * backup and hands any downloaded update to the updater. The static Services provider is shared by
 * every helper here, so UseServices must run before any of them.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.CatalogLookup;
using Meltedex.Billing.Data;
using Meltedex.Billing.UI.Forms;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Tools;
using Meltedex.Billing.UI.Forms.Transactions;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using QuestPDF.Infrastructure;

namespace Meltedex.Billing.UI;
public static class Program
{
    /// <summary>
    /// Holds the single-instance lock stream for the process. It is released before any restart so
    /// the new process can take the lock.
    /// </summary>
    private static FileStream? _desktopInstance;

    /// <summary>
    /// Interlocked.Exchange lets only one caller take and dispose the stream. Later calls see null
    /// and do nothing, so calling this twice is harmless.
    /// </summary>
    internal static void ReleaseDesktopInstance() =>
        Interlocked.Exchange(ref _desktopInstance, null)?.Dispose();

    internal static void RestartDesktop()
    {
        // The lock is freed first. Otherwise the restarted process could find the lock file still
        // held and report that the app is already open.
        ReleaseDesktopInstance();
        Application.Restart();
    }

    /// <summary>Application-wide DI container. Forms resolve their dependencies from here.</summary>
    public static IServiceProvider Services { get; private set; } = default!;

    /// <summary>
    /// Publishes the container and resolves the cutover write gate from it.
    /// </summary>
    public static void UseServices(IServiceProvider services)
    {
        // Forms and the static helpers below read this property, so it must be set before any of
        // them run.
        Services = services;
        // Resolving the gate here makes the container build it as soon as the container is
        // published, not at first use. GetService returns null rather than throwing when nothing
        // is registered.
        _ = Services.GetService<ICutoverWriteGate>();
    }

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Child-process roles run before the single-instance lock.
        if (AiPackHelperMode.TryRun(args)) return;
        // Each helper mode returns true when the arguments ask for that role. Startup then ends
        // without touching the lock, settings or database.
        if (RemoteSupportInstallMode.TryRun(args)) return;
        if (UpdateHelperMode.TryRun(args)) return;

        // A null result means another running copy already holds the lock file under the user's
        // local application data folder.
        using var duplicateGuard = DesktopInstanceLock.TryAcquire(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalrovioBilling", "desktop-instance.lock"));
        if (duplicateGuard is null)
        {
            MessageBox.Show(
                "Meltedex is already open. Use its existing window on the taskbar.",
                "Meltedex Billing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The field keeps the stream so restart paths can release it early. The using declaration
        // still disposes it when Main ends, and a second dispose of a stream does nothing.
        _desktopInstance = duplicateGuard;
        // Every form is hosted in a Blazor WebView, so startup stops here if the WebView2 runtime
        // is missing and not installed.
        if (!WebView2Requirement.EnsureInstalled()) return;

        // Apply localization and branding to open windows whenever the application is idle.
        Application.AddMessageFilter(new LocalizationMessageFilter());
        // Idle fires each time the message queue empties, so forms opened later are picked up on
        // the next idle pass.
        Application.Idle += (_, _) => LocalizationLifecycle.AttachOpenForms();
        Application.Idle += (_, _) => UiKit.BrandOpenForms();

        // QuestPDF requires a licence type to be chosen before any document is generated.
        QuestPDF.Settings.License = LicenseType.Community;
        // The saved language is used when one exists, otherwise English. The company's own
        // language replaces it once a company is loaded.
        UiLocalizer.SetLanguage(UiLocalizer.LoadSavedPreference() ?? "en");

        // Never show .NET's raw trace window to a desktop operator.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // With CatchException set, exceptions on the UI thread land here and the app keeps running
        // after the warning. The message carries whatever UiErrorReporter.Report returns.
        Application.ThreadException += (_, e) =>
        {
            MessageBox.Show(
                UiErrorReporter.Report(e.Exception, "Something went wrong on this screen. Your saved bills and data are safe"),
                "⚠ Unexpected Error · अनपेक्षित समस्या",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };

        // Licence activation is settled before any database file is touched; of the
        // configuration, the activation window reads only the trial service's address.
        if (!LicenseGate.EnsureActivated()) return;

        IConfigurationRoot cfg = LoadSettings();

        // The raw configured connection string is only used to find the data folder that is
        // scanned for databases without their key.
        var defaultDbFile = BillingDatabase.ConfiguredFile(cfg.GetConnectionString("Billing"));
        var dataDirectory = Path.GetDirectoryName(defaultDbFile);
        var orphans = DatabaseKeyRecovery.OrphanedDatabases(dataDirectory);
        // The dialog is shown only when orphaned databases exist. Any choice other than Exit lets
        // startup continue.
        if (orphans.Count > 0 && MissingDatabaseKeyDialog.Show(dataDirectory, orphans) == MissingKeyChoice.Exit) return;

        // The default connection string is used when configuration has none, and it is normalised
        // before use.
        var connString = BillingDatabase.NormalizeConnectionString(cfg.GetConnectionString("Billing") ?? BillingDatabase.DefaultConnectionString);
        Directory.CreateDirectory(Path.GetDirectoryName(CompanyRegistry.FileOf(connString))!);
        // A read-only licence never runs a pending factory reset and is treated as a reset that
        // did nothing (0). A value above 0 means a reset ran, which triggers the message below.
        var fresh = LicenseRuntime.IsReadOnly ? Result<int>.Ok(0) : FactoryResetService.ProcessPending(connString);
        if (!fresh.Success)
        {
            UiKit.Error(fresh.Error!
                + "\n\nYour licence and backup files are safe. Contact support or restore a backup.",
                "Factory Reset Could Not Finish");
            return;
        }
        if (fresh.Value > 0)
            MessageBox.Show(
                "Factory reset is complete. The app will now start like a new installation.\n" +
                "फैक्टरी रीसेट पूरा हुआ। अब नई दुकान की जानकारी भरें।" +
                "\n\nYour licence and backup files were kept.",
                "Fresh Start · नई शुरुआत", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The picker appears only when the registry lists companies. With an empty registry, the
        // default connection string from configuration is kept.
        var companies = CompanyRegistry.Load();
        if (companies.Count > 0)
        {
            // Pick which company's database to open this session (each company has its own file).
            using var picker = new CompanyPickerForm(companies, connString);
            UiKit.ShowInForeground(picker);
            // Cancelling the picker ends startup before any database is opened.
            if (picker.ShowDialog() != DialogResult.OK) return;
            connString = picker.SelectedConnectionString;
            // The chosen company's file may live in a folder that does not exist yet, so it is
            // created as for the default.
            Directory.CreateDirectory(Path.GetDirectoryName(CompanyRegistry.FileOf(connString))!);
        }

        // ---- Dependency injection composition root ----
        var services = new ServiceCollection();
        // The bridge client is tied to the selected company's database, so the company must be
        // chosen before the container is built.
        services.AddSingleton<IWhatsAppBridgeClient>(new LocalWhatsAppBridgeProcessClient(CompanyRegistry.DatabaseOf(connString)));
        services.AddSingleton<ITrustedClockWitness, LicenseClockWitness>();
        services.AddSingleton<IOfflineImportAdvisor, HttpOfflineImportAdvisor>();
        // The factory runs on first request, so BillingDatabase is taken from the container that
        // AddBillingServices fills below.
        services.AddSingleton<IOfflineImportRuleStore>(sp =>
            new FileOfflineImportRuleStore(sp.GetRequiredService<BillingDatabase>()));
        // The protected registration throws DatabaseSecurityException when the database or its key
        // cannot be opened. That switches startup into the recovery path.
        try
        {
            services.AddBillingServices(connString, validateDatabase: true);
        }
        catch (DatabaseSecurityException ex)
        {
            // Recovery gets its own container registered without protection. It is disposed before
            // Main returns, whatever the workflow does.
            try
            {
                var recoveryServices = new ServiceCollection();
                recoveryServices.AddBillingServices(connString, validateDatabase: false);
                using var recoveryProvider = recoveryServices.BuildServiceProvider();
                // A true result from the workflow starts a fresh process on the recovered data.
                // Either way, this process ends at the return below.
                if (StartupRecoveryWorkflow.Run(recoveryProvider, ex)) RestartApplication();
            }
            catch (Exception recoveryError)
            {
                // A failure inside recovery is only reported. The return that follows exits
                // without deleting anything.
                UiKit.Error(UiErrorReporter.ReportReadOnly(
                    recoveryError, "The database and its recovery key could not be opened")
                    + "\n\nNothing was deleted. Contact support and keep the Data and backup folders unchanged.",
                    "Recovery could not start");
            }
            // The protected container was never built, so startup cannot continue in this process.
            return;
        }
        // Register forms
        RegisterForms(services);
        // Must come before the splash block, because everything after it reads Services.
        UseServices(services.BuildServiceProvider());

        // The splash is created before the try so the finally block disposes it on every return
        // path inside.
        var splash = new SplashForm();
        try
        {
            splash.Show();
            BackupProtectionService? protection = null;
            try
            {
                splash.SetStatus(UiLocalizer.Bilingual("Startup_OpeningDatabase", "Splash"));
                var factory = Services.GetRequiredService<IDbContextFactory<BillingDbContext>>();
                using (var db = factory.CreateDbContext())
                {
                    // The pre-upgrade backup must succeed before Migrate runs. On failure startup
                    // returns with the schema untouched.
                    var baseline = Services.GetRequiredService<MaintenanceService>().BackupBeforeUpgrade();
                    if (!baseline.Success)
                    {
                        splash.Hide();
                        UiErrorReporter.Log(new InvalidOperationException(baseline.Error!), "Backup before update");
                        UiKit.Error(
                            "Meltedex Billing could not save a safety copy of your data before updating it, so nothing was changed.\n\n" +
                            "Free some space on the computer's disk and open Meltedex Billing again. If this keeps happening, call Meltedex support on " +
                            SupportContact.Display("+910000000000") + ".",
                            "Update paused");
                        return;
                    }
                    // Applies any pending Entity Framework Core migrations to the opened database.
                    db.Database.Migrate();

                    var authority = Services.GetRequiredService<CloudDesktopAuthority>();
                    // While a cloud activation is pending and the cloud authority still reports
                    // Unknown, a licence gets a provisional status. Otherwise the authority's
                    // verdict applies. For example, a first sign-in before the cloud has answered
                    // starts provisionally.
                    LicenseGate.FirmAuthority = licence => CloudActivationSession.Pending is not null
                        && authority.Current().State == CloudDesktopAccessState.Unknown
                            ? CloudActivationSession.ProvisionalStatus(licence)
                            : authority.Apply(licence);
                    // Access is recalculated only after the authority delegate above is set, so
                    // the check uses it.
                    if (!LicenseGate.RefreshAccess().CanStart)
                    {
                        splash.Hide();
                        UiKit.Error(
                            "This firm is not linked to Meltedex Cloud, and this PC has no Meltedex Billing licence key.\n\n" +
                            "Open a firm that is linked to Meltedex Cloud, or activate this PC with a licence key.\n" +
                            "यह फर्म ट्रेडो क्लाउड से जुड़ी नहीं है और इस पीसी पर लाइसेंस की नहीं है।",
                            "Licence required · लाइसेंस आवश्यक");
                        return;
                    }

                    var pendingActivation = CloudActivationSession.Pending;
                    // A cloud copy is refused when the database already has a company row. The
                    // pending activation is cleared so it is not applied later in this session.
                    if (pendingActivation is { FromCloudCopy: true } && db.Companies.Any())
                    {
                        splash.Hide();
                        CloudActivationSession.Pending = null;
                        UiKit.Error(
                            "This PC already holds a firm's books, so the copy from Meltedex Cloud was not loaded over them.\n\n" +
                            "Open that firm with its licence key, or ask support to move its data aside, then sign in to Meltedex Cloud again.",
                            "The firm could not be copied");
                        return;
                    }

                    // Pending is read again here. The refusal above either clears it or has
                    // already returned.
                    var cloudCopy = CloudActivationSession.Pending;
                    if (cloudCopy is { FromCloudCopy: true })
                    {
                        splash.SetStatus("Copying " + cloudCopy.Firm.DisplayName + " from Meltedex Cloud…");
                        // The copy runs synchronously under the splash. On failure startup ends,
                        // and the message says nothing was kept.
                        var copied = CopyFirmFromCloud(cloudCopy, factory);
                        if (!copied.Success)
                        {
                            splash.Hide();
                            UiKit.Error(copied.Error + "\n\nNothing was kept on this PC. Close and open Meltedex Billing to try again.",
                                "The firm could not be copied");
                            return;
                        }
                    }

                    // Seeding writes to the database, so a read-only licence skips it.
                    if (!LicenseRuntime.IsReadOnly) DbSeeder.Seed(db);
                    ApplyCurrentCompanyLanguage();
                    splash.SetStatus(UiLocalizer.Bilingual("Startup_TakingBackup", "Splash"));
                    // The upload runs on the thread pool and is not awaited, and only a successful
                    // backup is uploaded. The protection service is kept so the first login pass
                    // can start it and shutdown can back up through it.
                    var autoBackup = Services.GetRequiredService<MaintenanceService>().AutoBackup();
                    protection = Services.GetRequiredService<BackupProtectionService>();
                    if (autoBackup.Success)
                        _ = Task.Run(() => protection.UploadStartupBackupAsync(autoBackup.Value!));
                    splash.SetStatus(UiLocalizer.Bilingual("Startup_Ready", "Splash"));
                }
            }
            catch (Exception ex)
            {
                splash.Hide();
                UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not initialize the database") +
                    "\n\nCheck that the Meltedex Billing data folder is writable and has free disk space.",
                    "Startup Error · ऐप शुरू नहीं हुआ");
                return;
            }

            // The splash is hidden only after all database work is done, so later dialogs are not
            // covered by it.
            splash.Hide();

            bool openBulkItemsAfterLogin, restoredBackup;
            try
            {
                // False means no usable company or financial year, so the app exits quietly. The
                // method has already shown any message.
                if (!EnsureCompany(out openBulkItemsAfterLogin, out restoredBackup)) return;
            }
            catch (Exception ex)
            {
                UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open the selected firm's setup") +
                    "\n\nNo billing transaction was posted. Close and reopen Meltedex Billing, or restore a verified backup if the problem continues.",
                    "Firm Could Not Open · फर्म नहीं खुली");
                return;
            }

            // A restored backup replaced the database file, so start a new instance on it.
            if (restoredBackup)
            {
                try
                {
                    // The lock is released before the new process starts, so the new process can
                    // take it. This process then returns without opening the old database further.
                    ReleaseDesktopInstance();
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "The backup was restored, but the app could not restart") +
                        "\nPlease close and open Meltedex Billing again.", "Restart Needed · ऐप दोबारा खोलें");
                }
                return;
            }

            // A cloud owner login is applied only to a database with no users. The session is
            // filled directly so the first login dialog is skipped.
            var ownerSignedIn = false;
            var auth = Services.GetRequiredService<AuthService>();
            var signInActivation = CloudActivationSession.Pending;
            if (signInActivation?.OwnerLogin is { } ownerLogin && !auth.HasAnyUser())
            {
                var owner = auth.ApplyCloudOwnerLogin(ownerLogin, signInActivation.CloudOrigin,
                    signInActivation.Firm.FirmId, allowCreate: true);
                // If the offline owner login cannot be prepared, startup ends rather than falling
                // back to the default admin.
                if (!owner.Success)
                {
                    UiKit.Error(owner.Error ?? "Could not prepare the offline owner login.", "Problem");
                    return;
                }
                var session = Services.GetRequiredService<AppSession>();
                session.CurrentUser = owner.Value;
                session.SignedInWithPin = false;
                ownerSignedIn = true;
            }

            if (!LicenseRuntime.IsReadOnly)
            {
                // Always make sure an admin exists.
                var authService = Services.GetRequiredService<AuthService>();
                // Runs only when no user exists yet, which also covers databases where no cloud
                // owner was applied.
                if (!authService.HasAnyUser()) authService.EnsureDefaultAdmin();
            }

            // activationPending stays true until the first pass reaches the main window. It guards
            // the one-time work below and tells shutdown whether the runners were ever started.
            var skipLogin = ownerSignedIn;
            var activationPending = true;
            CloudSyncBackgroundRunner? cloudSync = null;
            DesktopCatalogReferenceRunner? catalogReference = null;
            NetworkReturnWatcher? networkReturn = null;
            var restartForUpdate = false;
            var shutdownByWindows = false;
            while (true)
            {
                // Closing the login dialog without OK leaves the loop. If this happens on the
                // first pass, no background work has started.
                if (!skipLogin)
                {
                    using (var loginForm = Services.GetRequiredService<LoginBlazorForm>())
                    {
                        UiKit.ShowInForeground(loginForm);
                        if (loginForm.ShowDialog() != DialogResult.OK) break;
                    }
                }
                // The owner or shell sign-in skip applies to one pass only.
                skipLogin = false;

                // A pending cloud link is finished only on the first pass, after someone has
                // signed in. If it cannot be recorded, Main returns at once.
                if (activationPending
                    && CloudActivationSession.Pending is { } cloudActivation
                    && !CompleteCloudActivation(cloudActivation))
                    return;

                // Remember who just signed in, and offer PIN unlock so future logins on this PC stay offline.
                var session = Services.GetRequiredService<AppSession>();
                var auth2 = Services.GetRequiredService<AuthService>();
                var databaseName = Services.GetRequiredService<MaintenanceService>().DatabaseName();
                // The last user is remembered per database name, so each company file keeps its
                // own.
                LastLoginStore.Remember(databaseName, session.CurrentUser!.Username);
                // The PIN offer is shown at most once per database and user. It is marked before
                // the dialog opens, so closing the dialog without a PIN still counts as offered.
                if (!session.SignedInWithPin && !LastLoginStore.PinOffered(databaseName, session.CurrentUser.Username)
                    && auth2.CanOfferQuickPin(session.CurrentUser.Id))
                {
                    LastLoginStore.MarkPinOffered(databaseName, session.CurrentUser.Username);
                    using var pinForm = new QuickPinSetupForm(auth2, session.CurrentUser.Id);
                    UiKit.ShowInForeground(pinForm);
                    pinForm.ShowDialog();
                }

                // A staff password that still has to be set is enforced before billing opens.
                if (!OfferPendingStaffPassword()) break;

                // Check the computer's date once per start before trusting the clock.
                var session2 = Services.GetRequiredService<AppSession>();
                // The date check runs once per start. Trusted clock updates are enabled only when
                // MaintenanceService reports no clock warning.
                if (activationPending)
                {
                    if (Services.GetRequiredService<MaintenanceService>().ClockWarning(session2.CurrentFinancialYear) is { } clockWarning)
                        MessageBox.Show(clockWarning, "⚠ Check Computer Date · तारीख जाँचें",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else LicenseGate.EnableTrustedClockUpdates();
                }

                // MainForm is registered as transient, so each pass gets a new window.
                var main = Services.GetRequiredService<MainForm>();
                // The first-run bulk item entry opens only on the first pass, and only when the
                // onboarding dialog asked for it.
                if (activationPending && openBulkItemsAfterLogin) main.OpenFirstRunBulkItemEntry();
                // Background runners start once, on the first pass that reaches the main window.
                // Later sign-ins reuse them.
                if (activationPending)
                {
                    protection ??= Services.GetRequiredService<BackupProtectionService>();
                    protection.Start();
                    cloudSync = Services.GetRequiredService<CloudSyncBackgroundRunner>();
                    cloudSync.Start();
                    catalogReference = Services.GetRequiredService<DesktopCatalogReferenceRunner>();
                    catalogReference.Start();
                    networkReturn = new NetworkReturnWatcher(cloudSync);
                    networkReturn.Start();
                    activationPending = false;
                }
                // Blocks until the main window closes. Its Next value then decides whether to
                // exit, skip the login dialog or show it again.
                Application.Run(main);
                if (main.Next == ShellNext.Exit)
                {
                    // These flags are read only when exiting, since they decide the update
                    // hand-off after the loop.
                    restartForUpdate = main.RestartForUpdate;
                    shutdownByWindows = main.ClosedByWindows;
                    break;
                }
                // SignedIn means the shell already switched to a signed-in user, so the login
                // dialog is skipped. Any other non-exit result clears the session and shows the
                // login dialog again.
                skipLogin = main.Next == ShellNext.SignedIn;
                if (!skipLogin)
                {
                    session2.CurrentUser = null;
                    session2.SignedInWithPin = false;
                }
            }
            // Still pending means no pass reached the main window, so the runners and protection
            // service were never started and there is nothing to stop.
            if (activationPending) return;
            // Past the check above, the first-pass block has run, so catalogReference and
            // cloudSync are set. Each stop is waited on synchronously before the next.
            networkReturn?.Dispose();
            catalogReference.StopAsync().GetAwaiter().GetResult();
            cloudSync.StopAsync().GetAwaiter().GetResult();
            // Stop background work, then take the shutdown backup.
            protection.BackupOnShutdown();
            protection.Dispose();
            var updates = Services.GetRequiredService<DesktopUpdateService>();
            // A shutdown Windows itself announced must never block on an update dialog.
            if (!shutdownByWindows && updates.State.Stage == DesktopUpdateStage.Ready)
                DesktopUpdateHandoff.Hand(updates.State, restartForUpdate);
            updates.Dispose();
        }
        finally
        {
            // Covers the paths that `return` out of the flow above.
            splash?.Dispose();
        }
    }

    /// <summary>
    /// The app settings. Both files are optional. The per-user roaming file is added last, so its
    /// keys override the same keys in the file beside the executable.
    /// </summary>
    internal static IConfigurationRoot LoadSettings()
    {
        var localConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling", "appsettings.json");
        return new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true).AddJsonFile(localConfigPath, optional: true).Build();
    }

    /// <summary>Builds the desktop update service with its rollout bucket, update folder and download client.</summary>
    private static DesktopUpdateService CreateDesktopUpdates(IServiceProvider services)
    {
        // 99 is kept when the device identity cannot be read. The catch narrows this to I/O,
        // access and invalid-operation errors; any other exception propagates.
        var bucket = 99; // Withholds by default until this installation can be identified.
        try { bucket = DesktopUpdateService.BucketFor(services.GetRequiredService<IDeviceIdentityProvider>().GetOrCreate().DeviceId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { /* no identity → not in the rollout */ }
        // An update must carry the same Windows signer as this program.
        var signer = new WindowsAuthenticodeSigner();
        // No automatic redirects, no cookies and no total timeout for the update download.
        var transport = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false };
        // With no overall timeout, a long download is limited only by the cancellation token
        // passed to each request.
        var download = new HttpClient(transport) { Timeout = Timeout.InfiniteTimeSpan };
        // The service gets the local update folder, the running assembly version (0.0.0 when none
        // is stamped), the rollout bucket and whether this install updates itself.
        return new DesktopUpdateService(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalrovioBilling", "Updates"),
            typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0),
            bucket,
            DesktopInstall.UpdatesItself,
            async (current, rolloutBucket, cancellationToken) =>
            {
                // A new cloud client with a 20-second timeout is made for each update check, on the
                // address "Updates:Origin" in appsettings.json names, else the release server.
                var client = CloudHttpClientFactory.Create(LoadSettings()["Updates:Origin"] ?? "https://api.billing-cloud.example", TimeSpan.FromSeconds(20));
                // When no client could be created, the check reports a network failure instead of
                // throwing.
                return client.Success && client.Value is not null
                    ? await client.Value!.DesktopUpdateAsync(current, rolloutBucket, cancellationToken)
                    : CloudApiResult<Meltedex.Billing.Contracts.DesktopUpdateOffer>.Fail(CloudApiFailure.Network);
            },
            download,
            signer,
            DesktopInstall.Publisher(signer));
    }

    /// <summary>
    /// Finishes linking this PC to the cloud firm chosen at sign-in. Returns false when the link
    /// could not be recorded and startup cannot continue.
    /// </summary>
    private static bool CompleteCloudActivation(PendingCloudActivation pending)
    {
        var linkService = Services.GetRequiredService<CloudLinkService>();
        // Pending is cleared right after the attempt, whether it succeeded or not, so the link is
        // never attempted twice in one session.
        var linked = linkService.FinishLink(pending.CloudOrigin, pending.Firm, pending.AccountIdentifier,
            pending.Tokens, pending.DeviceId, pending.DeviceCredential, pending.Registration);
        CloudActivationSession.Pending = null;
        // The credentials and registration just arrived: re-check this PC's access.
        LicenseGate.RefreshAccess();
        if (!linked.Success)
        {
            UiKit.Error(linked.Error + "\n\nNothing was lost. Close Meltedex Billing and open it again to finish setting up this PC.",
                "Cloud setup did not finish · क्लाउड सेटअप पूरा नहीं हुआ");
            return false;
        }
        // A cloud staff account's pending password notice is cleared once it is linked here.
        if (DesktopCloudStaffService.IsStaffIdentifier(pending.AccountIdentifier))
            Services.GetRequiredService<ICloudStaffPasswordPendingStore>().Clear();
        // A firm copied from the cloud needs no further cloud setup.
        if (pending.FromCloudCopy) return true;
        // Start the cloud setup; the desktop opens whether or not it could start.
        var plan = Services.GetRequiredService<CloudOnboardingService>().Start();
        UiKit.Info("This PC is now linked to " + pending.Firm.DisplayName + " on Meltedex Cloud.\n\n" +
            (plan.Success
                ? "Cloud setup has started and finishes by itself in a moment; billing opens as soon as the cloud confirms it. Add items, opening stock and opening balances whenever you like - they reach the cloud like any other entry."
                : "Cloud setup could not start: " + plan.Error + " Open Tools > Cloud Account to start it.") +
            "\nयह पीसी ट्रेडो क्लाउड से जुड़ गया है।",
            "Linked to Meltedex Cloud · क्लाउड से जुड़ा");
        return true;
    }

    /// <summary>
    /// Enforces any password a cloud staff member still has to set before billing opens.
    /// </summary>
    private static bool OfferPendingStaffPassword()
    {
        // False ends the login loop in Main, which then exits.
        return StaffPasswordQuarantine.Enforce(null);
    }

    /// <summary>
    /// Copies the firm chosen at sign-in from the cloud into this PC's database.
    /// </summary>
    private static Result<CloudFirmSnapshotImport> CopyFirmFromCloud(
        PendingCloudActivation pending, IDbContextFactory<Data.BillingDbContext> factory)
    {
        try
        {
            // The activation service is built directly from file-based providers rather than taken
            // from the container.
            var activation = new CloudActivationService(
                new FileDeviceIdentityProvider(), new ProtectedDeviceCredentialProvider(),
                new DesktopEntitlementKeeper(new FileDesktopEntitlementStore()));
            // The import is awaited on the thread pool. Blocking on it from the UI thread then
            // cannot deadlock on the Windows Forms synchronisation context.
            return Task.Run(async () =>
            {
                await using var db = await factory.CreateDbContextAsync();
                return await activation.ImportFirmAsync(pending, db, DateTime.UtcNow);
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying the error reference, and the caller
            // shows it with its own text.
            var reference = UiErrorReporter.ReportReadOnly(ex,
                "The firm's books could not be copied");
            return Result<CloudFirmSnapshotImport>.Fail(reference);
        }
    }

    /// <summary>
    /// Starts a new instance of the app after recovery; a failure is reported plainly.
    /// </summary>
    private static void RestartApplication()
    {
        try
        {
            ReleaseDesktopInstance();
            // Same launch as the backup-restore path: release the lock, then start the executable
            // through the shell.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Recovery succeeded, but the app could not restart") +
                "\nClose and open Meltedex Billing again.", "Restart needed");
        }
    }

    private static void ApplyCurrentCompanyLanguage()
    {
        // A read-only licence keeps the saved or default language and does not read the company.
        if (LicenseRuntime.IsReadOnly) return;
        try
        {
            var company = Services.GetRequiredService<CompanyService>().GetCurrentCompany();
            // A missing company passes null to the localizer and saves null as the preference.
            UiLocalizer.SetLanguage(company?.SecondaryLanguageCode);
            UiLocalizer.SavePreference(company?.SecondaryLanguageCode);
        }
        catch
        {
            // The saved language or default remains safe if the company setting cannot be read.
        }
    }

    /// <summary>
    /// Returns true when both a company and its current financial year are set. It also returns
    /// true right after a restored backup, which the caller handles by restarting. False means
    /// startup should end.
    /// </summary>
    private static bool EnsureCompany(out bool openBulkItemsAfterLogin, out bool restoredBackup)
    {
        openBulkItemsAfterLogin = false;
        restoredBackup = false;
        var companySvc = Services.GetRequiredService<CompanyService>();
        var session = Services.GetRequiredService<AppSession>();

        // A bank-link failure is only logged. The company still opens.
        var bankLinks = companySvc.EnsureStandaloneBankLinks();
        if (!bankLinks.Success)
        {
            UiErrorReporter.ReportReadOnly(
                new InvalidOperationException(bankLinks.Error),
                "Bank accounts could not be linked to books");
        }

        var company = companySvc.GetCurrentCompany();
        if (company is null)
        {
            // With a read-only licence no company can be created, so startup ends here.
            if (LicenseRuntime.IsReadOnly)
            {
                UiKit.Error(
                    "This installation has no company to view. Renew the licence before creating the first company.\n" +
                    "देखने के लिए कोई कंपनी नहीं है। पहली कंपनी बनाने से पहले लाइसेंस नवीनीकरण करें।",
                    "Licence renewal required · लाइसेंस नवीनीकरण");
                return false;
            }
            var onboarding = Services.GetRequiredService<CompanySetupBlazorForm>();
            var pendingCloud = CloudActivationSession.Pending;
            var cloudLogin = pendingCloud?.AccountIdentifier;
            // The cloud profile prefills onboarding. A staff login identifier is not passed on as
            // the owner's login, while any other cloud identifier is.
            onboarding.StartFirstRun(
                pendingCloud?.Profile,
                DesktopCloudStaffService.IsStaffIdentifier(cloudLogin) ? null : cloudLogin);
            UiKit.ShowInForeground(onboarding);
            var dlg = onboarding.ShowDialog();
            // A restore replaces the database, so the method returns at once and the caller
            // restarts on the restored file.
            restoredBackup = onboarding.RestoredBackup;
            if (restoredBackup) return true;
            // Only an explicit OK saves a company — any other close cancels and the desktop exits,
            // so a half-finished first-run session can never run on a database that has no company row yet.
            if (dlg != DialogResult.OK) return false;
            // The bulk-item flag and the company are read only after an OK close, once the new
            // company row exists.
            openBulkItemsAfterLogin = onboarding.OpenBulkItemsAfterLogin;
            company = companySvc.GetCurrentCompany();
        }
        session.CurrentCompany = company;
        // The financial year is rolled over before the current year is read, so a session that
        // starts after year end gets the new year.
        if (company is not null) companySvc.RollOverFinancialYear(company.Id);
        session.CurrentFinancialYear = company is not null ? companySvc.GetCurrentFinancialYear(company.Id) : null;
        UiLocalizer.SetLanguage(company?.SecondaryLanguageCode);
        UiLocalizer.SavePreference(company?.SecondaryLanguageCode);
        // A company without a current financial year still fails startup.
        return company is not null && session.CurrentFinancialYear is not null;
    }

    private static void RegisterForms(IServiceCollection s)
    {
        // Blazor WebView hosting for the forms.
        s.AddWindowsFormsBlazorWebView();
        // Log output from container services goes through the UI error logger provider.
        s.AddLogging(logging => logging.AddProvider(new UiErrorLoggerProvider()));
        s.AddSingleton<SubscriptionPlanService>();
        s.AddTransient<TransactionMessageSender>();

        // Forms resolve their dependencies from the container.
        s.AddTransient<SalesListBlazorForm>();
        s.AddTransient<CounterBillBlazorForm>();
        s.AddTransient<MoneyInBlazorForm>();
        s.AddTransient<PurchaseInvoiceBlazorForm>();
        s.AddTransient<BulkPurchaseEntryBlazorForm>();
        s.AddTransient<DetailedSaleBlazorForm>();
        s.AddTransient<JournalVoucherBlazorForm>();
        s.AddTransient<StockAdjustBlazorForm>();
        s.AddTransient<StockCountBlazorForm>();
        s.AddTransient<SalesOrderBlazorForm>();
        s.AddTransient<ProductionBlazorForm>();
        s.AddTransient<PendingOrdersBlazorForm>();
        s.AddTransient<PurchaseOrderEntryBlazorForm>();
        s.AddTransient<PurchaseOrderListBlazorForm>();
        s.AddTransient<VoucherListBlazorForm>();
        s.AddTransient<SalesReturnBlazorForm>();
        s.AddTransient<PurchaseReturnBlazorForm>();
        s.AddTransient<PurchaseListBlazorForm>();
        s.AddTransient<CreditNoteListBlazorForm>();
        s.AddTransient<DebitNoteListBlazorForm>();
        s.AddTransient<DashboardBlazorForm>();
        s.AddTransient<FileGstBlazorForm>();
        s.AddTransient<Gstr2bReconciliationBlazorForm>();
        s.AddTransient<ProfitLossBlazorForm>();
        s.AddTransient<BalanceSheetBlazorForm>();
        s.AddTransient<GstSummaryBlazorForm>();
        s.AddTransient<OutstandingBlazorForm>();
        s.AddTransient<AccountStatementBlazorForm>();
        s.AddTransient<DayBookBlazorForm>();
        s.AddTransient<StockSummaryBlazorForm>();
        s.AddTransient<ExpiryReportBlazorForm>();
        s.AddTransient<ReportsBlazorForm>();
        s.AddTransient<ItcReversalRegisterBlazorForm>();
        s.AddTransient<AuditLogBlazorForm>();
        s.AddTransient<PurchasePlanBlazorForm>();
        s.AddTransient<StockLedgerBlazorForm>();
        s.AddTransient<PartyMasterBlazorForm>();
        s.AddTransient<BulkPartyEntryBlazorForm>();
        s.AddTransient<UserManagementBlazorForm>();
        s.AddTransient<ItemMasterBlazorForm>();
        s.AddTransient<BulkItemEntryBlazorForm>();
        s.AddTransient<ItemEntryListsBlazorForm>();
        s.AddTransient<CompanySetupBlazorForm>();
        s.AddTransient<PermissionsBlazorForm>();
        s.AddTransient<PaymentVoucherBlazorForm>();
        s.AddTransient<ExpenseBlazorForm>();
        s.AddTransient<TrialBalanceBlazorForm>();
        s.AddTransient<WhatsAppSendBlazorForm>();
        s.AddTransient<WhatsAppSettingsBlazorForm>();
        s.AddTransient<WhatsAppOutboxBlazorForm>();
        s.AddTransient<ApplicationPreferencesBlazorForm>();
        s.AddTransient<PlansPricingBlazorForm>();
        s.AddTransient<HelpSupportBlazorForm>();
        s.AddTransient<CloudAccountBlazorForm>();
        // The checklist form is built by its own factory method.
        s.AddTransient(sp => MigrationChecklistBlazorForm.Create(sp));
        s.AddTransient<LoginBlazorForm>();
        s.AddTransient<CommandPaletteBlazorForm>();
        s.AddTransient<MainForm>();
        // CreateDesktopUpdates runs once, on the first request for DesktopUpdateService, and that
        // instance is shared and disposed at shutdown.
        s.AddSingleton(CreateDesktopUpdates);
        s.AddTransient<ToolsActions>();
        s.AddTransient<ToolsBlazorForm>();
    }
}
