/*
 * Turns each Tools card key into one guarded action and supplies the status lines the Tools pages
 * display. RunAsync first refuses data-changing keys while the licence is read-only. It then runs
 * the staff password check and, for guarded keys, the owner password check, and only after that
 * switches to the private handler. Handlers run dialogs and confirmations and leave the real work
 * to the injected services; several end with Program.RestartDesktop so the app reopens on the
 * changed database or licence. Bind supplies the parent form; until it is called, every owner is
 * null and dialogs open without a parent.
 */
using System.Diagnostics;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Tools;

namespace Meltedex.Billing.UI.Forms;

/// <summary>
/// The Tools area actions. Every Tools page routes its cards through these methods,
/// so each action behaves the same wherever it is started.
/// </summary>
public sealed class ToolsActions
{
    public Action? NavigationPreferenceChanged { get; set; }

    private readonly MaintenanceService _maintenance;
    private readonly SampleDataService _sampleData;
    private readonly CloudBackupService _cloud;
    private readonly YearEndService _yearEnd;
    private readonly CompanyService _company;
    private readonly AppSession _session;
    private readonly AuditService _audit;
    /// <summary>
    /// Holds the same CompanyService instance as _company, since both come from the constructor's
    /// company argument. It is used only to construct the Invoice Studio form.
    /// </summary>
    private readonly CompanyService _companyForStudio;
    private readonly LocalAiPackStatusService _localAi;
    private readonly BackupProtectionService _backupProtection;
    /// <summary>
    /// The default supplier returns null, so Owner and OwnerWin can be read before Bind is called.
    /// </summary>
    private Func<Form?> _owner = () => null;

    /// <summary>Actions that stay available while the licence allows reading only.</summary>
    private static IReadOnlySet<string> GraceAllowedActionKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "backup", "openfolder", "drive", "recovery", "errorlogs", "license", "cloudaccount", "localai"
    };

    /// <summary>Every action key that <see cref="RunAsync"/> handles.</summary>
    public static IReadOnlySet<string> SupportedActionKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "backup", "openfolder", "drive", "cloudrestore", "restore", "recovery", "lock", "studio",
        "yearend", "yearundo", "addfirm", "cloudaccount", "errorlogs", "demo", "reset", "license", "localai"
    };

    public ToolsActions(
        MaintenanceService maintenance,
        SampleDataService sampleData,
        CloudBackupService cloud,
        YearEndService yearEnd,
        CompanyService company,
        AppSession session,
        AuditService audit,
        LocalAiPackStatusService localAi,
        BackupProtectionService backupProtection)
    {
        _maintenance = maintenance;
        _sampleData = sampleData;
        _cloud = cloud;
        _yearEnd = yearEnd;
        _company = company;
        _session = session;
        _audit = audit;
        _companyForStudio = company;
        _localAi = localAi;
        _backupProtection = backupProtection;
    }

    /// <summary>
    /// The supplier is called each time an owner is needed, so it can return whichever form is
    /// current at that moment rather than the form that existed when Bind ran.
    /// </summary>
    public void Bind(Func<Form?> owner) => _owner = owner;
    private Form? Owner => _owner();
    /// <summary>
    /// The same form as Owner, typed as IWin32Window because the dialogs and password gates take
    /// that type.
    /// </summary>
    private IWin32Window? OwnerWin => _owner();

    /// <summary>The live cloud backup service.</summary>
    public CloudBackupService Cloud => _cloud;
    public AppSession Session => _session;

    /// <summary>The maintenance service.</summary>
    public MaintenanceService Maintenance => _maintenance;

    // ── Backup indicator + year-end status for the current company ────────

    /// <summary>The exact local-checkpoint/cloud-retention policy, spelled plainly instead of summarized.</summary>
    public string BackupProtectionLine()
    {
        // The policy is read fresh on every call, so the text follows the current settings. For
        // example, a 30-minute interval reads "every 30 minutes" and a 60-minute interval reads
        // "every 1 hour".
        var p = _maintenance.CurrentProtectionPolicy();
        string interval = p.LocalCheckpointInterval.TotalMinutes < 60
            ? $"every {p.LocalCheckpointInterval.TotalMinutes:0} minutes"
            : $"every {p.LocalCheckpointInterval.TotalHours:0} hour";
        // The property pattern matches only a non-null operation, so the "Now:" prefix appears
        // only while a protection operation is running.
        string busy = _backupProtection.CurrentOperation is { } running ? $"Now: {running} · " : "";
        // This part depends only on whether a OneDrive backup folder is found on this machine.
        string onedrive = MaintenanceService.GetOneDriveBackupFolder() is null ? "OneDrive not detected" : "OneDrive: compressed daily only";
        return busy + $"Recovery checkpoint {interval} after saved work · keep {p.LocalCheckpointRetention} rolling + " +
               $"{p.LocalDailyRetention} local daily · {p.CloudDailyRetention} compressed cloud daily · " + onedrive +
               " · Google rotation permanently removes expired app backups.";
    }

    /// <summary>The short live state shown on the Back up button itself.</summary>
    public string BackupShortLine()
    {
        var p = _maintenance.CurrentProtectionPolicy();
        // The "0" format rounds, so a 90-minute interval (1.5 hours) reads "2 hour(s)" and a
        // 45-minute interval reads "45 minutes".
        string interval = p.LocalCheckpointInterval.TotalMinutes >= 60
            ? $"{p.LocalCheckpointInterval.TotalHours:0} hour(s)"
            : $"{p.LocalCheckpointInterval.TotalMinutes:0} minutes";
        string busy = _backupProtection.CurrentOperation is { } running ? $"Now: {running} · " : "";
        return busy + $"Saved by itself every {interval}. Press to back up now.";
    }

    public string LocalAiStatusLine()
    {
        // When the pack is not installed, the line only explains that the download is optional.
        var status = _localAi.GetQuickStatus();
        if (!status.Installed) return "Optional — download only when purchase-bill reading is enabled.";
        // FirstOrDefault over an enum returns the enum's default value when nothing matches, never
        // null. That is why the next line tests the result against the two GPU kinds again; a
        // plain non-null check would report GPU even when none is installed. When both kinds are
        // present, the one listed first in InstalledBackends wins.
        var best = status.InstalledBackends.FirstOrDefault(x => x is LocalAiBackendKind.Cuda or LocalAiBackendKind.Vulkan);
        return best is LocalAiBackendKind.Cuda or LocalAiBackendKind.Vulkan
            ? $"Installed · {best} + CPU fallback"
            : "Installed · CPU mode";
    }

    public string YearStatusLine()
    {
        // Any failure is logged, and a general prompt is returned so the Tools page still renders.
        try { return _yearEnd.YearStatusLine(); }
        catch (Exception ex) { UiErrorReporter.Log(ex, "Read the financial year status"); return "Close last year once the new year has started."; }
    }

    public string LicenseStatusLine()
    {
        // A cloud subscription is checked first and does not depend on the local licence object
        // shown below it.
        var runtime = LicenseRuntime.Current;
        if (runtime.IsCloudSubscription)
        {
            // Every mode other than Active is described as read-only here. The day count is
            // shown only when full access is confirmed.
            return runtime.Mode != LicenseAccessMode.Active
                ? "This firm runs on its Meltedex Cloud subscription · read-only until the cloud confirms it (Cloud Account)"
                : $"This firm runs on its Meltedex Cloud subscription · confirmed for {runtime.DaysRemaining} more day(s) offline";
        }
        var license = runtime.License;
        if (license is null) return "No valid licence is currently loaded.";
        // The issue time is stored in UTC and converted to local time before formatting. A missing
        // expiry date is shown as "Perpetual".
        string issued = license.IssuedUtc.ToLocalTime().ToString("dd-MM-yyyy");
        string expiry = runtime.ExpiresOn?.ToString("dd-MM-yyyy") ?? "Perpetual";
        // Any mode other than the two named ones falls to "Renewal required".
        string mode = runtime.Mode switch
        {
            LicenseAccessMode.Active => "Active",
            LicenseAccessMode.ReadOnlyGrace => "Expired — read-only",
            _ => "Renewal required"
        };
        return $"{mode} · {license.Edition} · Start {issued} · End {expiry}";
    }

    /// <summary>The line and colour for the backup indicator on Tools.</summary>
    public (bool today, bool hasBackup, string text) StatusLine()
    {
        // When no company is loaded, the database name stands in for the firm name.
        string firm = _session.CurrentCompany?.Name ?? _maintenance.DatabaseName();
        var last = _maintenance.LastBackup();
        if (last is null) return (false, false, "No backup yet for " + firm + " · इस फर्म का अभी तक कोई बैकअप नहीं");
        // "Today" compares only the date part with DateTime.Today. A backup today at 14:05 gives
        // (true, true, "Last backup: today 14:05"); a backup from yesterday at 23:59 gives a false
        // first flag and the full dd-MM-yyyy HH:mm stamp.
        string stamp = last.Value.when.Date == DateTime.Today
            ? $"today {last.Value.when:HH:mm}"
            : $"{last.Value.when:dd-MM-yyyy HH:mm}";
        return (last.Value.when.Date == DateTime.Today, true, "Last backup: " + stamp);
    }

    // ── Dispatch: every Tools page routes its cards through here ──────────

    public async Task RunAsync(string key)
    {
        // A lapsed licence keeps backup, recovery, error logs and licence renewal reachable;
        // everything that would write data is refused with a clear, bilingual message.
        if (!LicenseRuntime.CanWrite && !GraceAllowedActionKeys.Contains(key))
        {
            // The message depends on whether the firm runs on a cloud subscription or a local
            // licence. Both messages are bilingual, and the action stops here.
            UiKit.Error(
                LicenseRuntime.Current.IsCloudSubscription
                    ? "Meltedex Cloud has not confirmed this firm's subscription recently. Reports, backup and Cloud Account are available, but this action changes business data.\nक्लाउड सब्सक्रिप्शन की पुष्टि नहीं हुई है। रिपोर्ट, बैकअप और क्लाउड अकाउंट उपलब्ध हैं; यह बदलाव अभी नहीं किया जा सकता।"
                    : "The licence has expired. Reports, backup and licence renewal remain available, but new entries are paused.\nलाइसेंस केवल देखने के मोड में है। रिपोर्ट, बैकअप और लाइसेंस नवीनीकरण उपलब्ध हैं; यह बदलाव अभी नहीं किया जा सकता।",
                "Read-only mode · केवल देखें");
            return;
        }
        // The staff password check runs for every key, including the read-only-allowed ones, and
        // comes after the licence check. Because of this order, an unknown key in read-only mode
        // gets the read-only message rather than the exception below.
        if (!StaffPasswordQuarantine.Enforce(OwnerWin)) return; // new password first; other items can wait
        // Guarded actions prove the owner's password first.
        if (OwnerPasswordGate.GuardedToolKeys.Contains(key) && !OwnerPasswordGate.Confirm(OwnerWin))
            return;
        // Async handlers are awaited, so RunAsync completes only when the chosen action has
        // finished. Callers can check a key against SupportedActionKeys first, because any key not
        // handled here throws.
        switch (key)
        {
            case "backup": Backup(); break;
            case "openfolder": OpenBackupFolder(); break;
            case "drive": await GoogleDrive(); break;
            case "cloudrestore": await RestoreGoogleDrive(); break;
            case "restore": Restore(); break;
            case "recovery": DatabaseRecoveryDialog.ShowAndSave(OwnerWin); break;
            case "lock": LockBooks(); break;
            case "studio": OpenInvoiceStudio(); break;
            case "yearend": YearEndClose(); break;
            case "yearundo": YearEndUndo(); break;
            case "addfirm": AddFirm(); break;
            case "errorlogs": OpenErrorLogs(); break;
            case "demo": LoadDemo(); break;
            case "reset": FactoryReset(); break;
            case "license": RenewLicense(); break;
            case "localai": await ManageLocalAiPack(); break;
            case "cloudaccount": OpenCloudAccount(); break;
            default: throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown Tools action.");
        }
    }

    /// <summary>Installs or verifies the separate Local AI Pack; never required for billing.</summary>
    private async Task ManageLocalAiPack()
    {
        // When the pack is installed: Yes verifies the files, Cancel returns, and No falls through
        // to the installer below, which acts as repair or update. When it is not installed,
        // declining the confirmation returns and accepting falls through to the installer.
        if (_localAi.GetQuickStatus().Installed)
        {
            var answer = MessageBox.Show(OwnerWin,
                "The Local Bill Reader is installed.\n\nYes — verify all model/runtime files now\nNo — repair or update the pack\nCancel — back\n\nस्थानीय बिल रीडर इंस्टॉल है। Yes से जाँचें, No से सुधारें।",
                "Local Bill Reader · स्थानीय बिल रीडर", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.Yes)
            {
                if (await _localAi.VerifyInstalledPackAsync())
                    UiKit.Info("All AI-pack files passed integrity verification.\nसभी फाइलें सही और सुरक्षित हैं।", "Verified · जाँच पूरी");
                else UiKit.Error("The AI pack is incomplete or damaged. Choose repair to download only the missing/bad files.\nAI पैक अधूरा या खराब है। Repair चलाएँ।", "Problem");
                // Verification always returns here, so it never starts the installer.
                return;
            }
        }
        else if (!UiKit.Confirm("Download the optional Local Bill Reader now?\n\n• About 0.8–1.5 GB, depending on this computer\n• Internet is required; an interrupted download resumes later\n• Windows will ask for administrator permission because it is installed for this PC\n• It does not post purchases automatically\n\nवैकल्पिक स्थानीय बिल रीडर डाउनलोड करें? यह अपने-आप खरीद बिल सेव नहीं करेगा।",
                "Install Local Bill Reader · बिल रीडर इंस्टॉल करें"))
            return;
        try
        {
            // Relaunches this app's own executable with the install switch. The "runas" verb asks
            // Windows for elevation and works only with UseShellExecute set.
            // Environment.ProcessPath is preferred, and Application.ExecutablePath is the fallback
            // when it is null.
            var start = new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath, "--install-ai-pack")
            { UseShellExecute = true, Verb = "runas" };
            // Process.Start can return null. That case is turned into an exception so the general
            // catch below reports it.
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The installer process did not start.");
            // Waits for the installer to exit so the Tools action finishes only after it. The exit
            // code is not read.
            await process.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { /* UAC refused; no model files were changed */ }
        catch (Exception ex)
        { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not start the Local Bill Reader installer"), "Problem"); }
    }

    /// <summary>
    /// Renewal for a licence that has reached its end date; the app restarts after a successful renewal.
    /// </summary>
    private void RenewLicense()
    {
        // A cancelled or failed renewal leaves everything unchanged.
        if (!LicenseGate.TryRenew(OwnerWin)) return;
        UiKit.Info("Licence renewed successfully. Meltedex Billing will reopen with full access.\nलाइसेंस नवीनीकरण सफल रहा। ऐप पूरी सुविधा के साथ दोबारा खुलेगा।",
            "Licence renewed · लाइसेंस चालू");
        // The restart makes the app start again and load the renewed licence.
        Program.RestartDesktop();
    }

    private void FactoryReset()
    {
        // Only the administrator may erase all data.
        string? role = _session.CurrentUser?.Role?.Name;
        // The role name is compared ignoring case, and both "Administrator" and "Admin" are
        // accepted. With no signed-in user the role is null, matches neither name, and is refused.
        // This check differs from OwnerOnly, which needs the system role named exactly "Admin".
        if (!string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            UiKit.Error("Only the administrator can erase all data.\nसिर्फ एडमिन सारा डेटा मिटा सकता है।", "Problem");
            return;
        }

        // The first step is a yes/no warning. The typed confirmation below is a second, separate
        // step.
        if (!UiKit.Confirm("This permanently deletes ALL firms, items, parties, bills and accounts on this installation.\n\n" +
                          "सभी फर्म, माल, ग्राहक, बिल और हिसाब हमेशा के लिए मिटेंगे।\n\n" +
                          "Your activation licence and backup files will NOT be deleted.\n" +
                          "Continue only if you want a completely fresh start.",
                      "⚠ Factory Reset · सब डेटा मिटाएँ?"))
            return;

        // Type-to-confirm: the user never leaves this window.
        using var dialog = new Form
        {
            Text = "Final Confirmation · आखिरी पुष्टि",
            ClientSize = new Size(470, 190), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            BackColor = Color.White
        };
        dialog.Controls.Add(new Label
        {
            Text = "Type RESET below to erase all live data.\nनीचे RESET लिखें। बैकअप फाइलें सुरक्षित रहेंगी।",
            Left = 20, Top = 18, Width = 430, Height = 50, UseMnemonic = false
        });
        var confirmation = new TextBox { Left = 20, Top = 76, Width = 430 };
        var erase = UiKit.Button("Erase & Restart · मिटाएँ", 250, 126, 200, true, UiKit.Danger);
        // The erase button starts disabled. The handler on the next line enables it only when the
        // trimmed text equals RESET ignoring case, so " reset " also enables it.
        erase.Enabled = false;
        confirmation.TextChanged += (_, _) => erase.Enabled = confirmation.Text.Trim().Equals("RESET", StringComparison.OrdinalIgnoreCase);
        // Only this click sets OK. Closing the window any other way leaves a non-OK result, and
        // the check below then returns without scheduling anything.
        erase.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
        dialog.Controls.Add(new FieldFrame(confirmation));
        dialog.Controls.Add(erase);
        dialog.AcceptButton = erase;
        // Focus goes to the text box once the dialog is visible, so the user can type at once.
        dialog.Shown += (_, _) => confirmation.Focus();
        if (dialog.ShowDialog(OwnerWin) != DialogResult.OK) return;

        // The live database is erased on the next start, before it is opened.
        FactoryResetService.Schedule();
        // The restart is what carries out the scheduled erase.
        MessageBox.Show("The app will restart and erase the live database before opening.\nऐप दोबारा खुलेगा और नई शुरुआत होगी।",
            "Reset Scheduled", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Program.RestartDesktop();
    }

    private void OpenInvoiceStudio()
    {
        // Defer to the next message-loop turn so the form is not created inside an Invoke callback.
        var owner = Owner;
        // BeginInvoke is used only when the owner is alive and has a window handle. Otherwise the
        // studio opens directly, without a parent if the owner is null.
        if (owner is { IsDisposed: false, IsHandleCreated: true })
        {
            owner.BeginInvoke(new System.Action(() => OpenInvoiceStudioAfterInvoke(owner)));
            return;
        }
        OpenInvoiceStudioAfterInvoke(owner);
    }

    /// <summary>
    /// The form is disposed after its modal loop ends. Any failure while building or showing it is
    /// reported, so nothing propagates to the caller.
    /// </summary>
    private void OpenInvoiceStudioAfterInvoke(Form? owner)
    {
        try
        {
            using var studio = new InvoiceMakerForm(_companyForStudio, _session);
            // The owner is checked again because it may have been disposed between BeginInvoke and
            // this callback.
            if (owner is not null && !owner.IsDisposed) studio.ShowDialog(owner);
            else studio.ShowDialog();
        }
        catch (Exception ex)
        { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open Invoice Studio"), "Problem"); }
    }

    // ── Financial year ─────────────────────────────────────────────

    /// <summary>Closes the last financial year after a checklist and a confirmation; owner only.</summary>
    private void YearEndClose()
    {
        // OwnerOnly shows its own explanation before returning false.
        if (!OwnerOnly("close a year")) return;

        // A null preview means there is no year ready to close, so only the status line is shown.
        var preview = _yearEnd.PreviewLastYear();
        if (preview is null)
        {
            UiKit.Info(_yearEnd.YearStatusLine(), "Close last year");
            return;
        }

        var checks = _yearEnd.PreCloseChecklist();
        // The backup-today line and the checklist items are advisory. A ⚠ is shown, but closing is
        // still allowed once the user confirms.
        bool backedUpToday = _maintenance.LastBackup() is { } b && b.when.Date == DateTime.Today;
        string list = (backedUpToday ? "✔" : "⚠") + " Backup today — "
            + (backedUpToday ? "done" : "take a backup first (Tools → Backup)")
            + "\n" + string.Join("\n", checks.Select(c => $"{(c.Ok ? "✔" : "⚠")} {c.Name} — {c.Detail}"));

        // The amount is shown without its sign. A result of −12500.5 reads "Loss in <label>: ₹
        // 12,500.50", with the group separator following the current culture.
        string profit = (preview.Profit >= 0 ? "Profit" : "Loss") + $" in {preview.Label}: ₹ {Math.Abs(preview.Profit):N2}";

        if (!UiKit.Confirm($"{list}\n\n{profit}\n\n" +
                           $"After closing, nothing more can be dated in {preview.Label}.\n" +
                           $"Made a mistake? Tools → Reopen last year.\n\n" +
                           $"Close {preview.Label}?",
                           "Close year " + preview.Label)) return;

        // CloseLastYear does the actual closing. Its Value is the closed year, and the message
        // then names the session's current year, which stays the target for new bills.
        var closed = _yearEnd.CloseLastYear();
        if (!closed.Success) { UiKit.Error(closed.Error, "Problem"); return; }

        UiKit.Info($"{closed.Value.Label} is closed. Bills keep going into {_session.CurrentFinancialYear?.Label}.",
                   "Year closed ✔");
    }

    /// <summary>For a mistake: puts the last closed year back so late entries can be dated in it,
    /// and removes its closing entry; owner only.</summary>
    private void YearEndUndo()
    {
        if (!OwnerOnly("reopen a year")) return;
        // CanReopen is checked before the confirmation, so the user is never asked when reopening
        // is not possible. Its reason is shown as information rather than as an error.
        var allowed = _yearEnd.CanReopen();
        if (!allowed.Success) { UiKit.Info(allowed.Error, "Cannot reopen"); return; }

        if (!UiKit.Confirm("Reopen the last closed year?\n\n" +
                           "Its closing entry is removed, and late entries can be dated in it again until you close it.",
                           "↩ Reopen last year"))
            return;

        var undone = _yearEnd.ReopenLastYear();
        if (!undone.Success) { UiKit.Error(undone.Error, "Problem"); return; }

        // When the reopened year is the current one, the session is updated and the app restarts.
        // An older year only becomes available for late entries, with no restart.
        if (undone.Value.IsCurrent)
        {
            // The reopened year is the current one, so the session switches to it before the restart.
            _session.CurrentFinancialYear = undone.Value;
            UiKit.Info($"Done — {undone.Value.Label} is open again. The app will restart.",
                       "Reopened ✔");
            Program.RestartDesktop();
        }
        else
        {
            UiKit.Info($"Done — {undone.Value.Label} is open again for late entries.",
                       "Reopened ✔");
        }
    }

    private void Backup()
    {
        // Save where the user chooses – a USB drive, another folder or anywhere else.
        // The dialog starts at the default backup folder.
        string initial = MaintenanceService.GetDefaultBackupFolder();
        Directory.CreateDirectory(initial); // the manual backup can run before any firm has taken an automatic one
        // The suggested file name is the database name, "_Backup_", today's date as yyyy-MM-dd and
        // ".bak". The user may change both the folder and the name.
        using var saveDialog = new SaveFileDialog
        {
            Filter = "Backup file|*.bak",
            InitialDirectory = initial,
            FileName = $"{_maintenance.DatabaseName()}_Backup_{DateTime.Now:yyyy-MM-dd}.bak",
            Title = "Save backup — बैकअप कहाँ रखें?"
        };
        if (saveDialog.ShowDialog(OwnerWin) != DialogResult.OK) return;

        // BackupTo writes the chosen file. On failure its error is shown and nothing else happens.
        var result = _maintenance.BackupTo(saveDialog.FileName);
        if (!result.Success) { UiKit.Error(result.Error, "Problem"); return; }
        // The companion archive is looked for after the backup. It exists only when attached bill
        // files were written beside the backup, and only then is the keep-together note added.
        string attachments = File.Exists(DocumentStorage.CompanionArchive(saveDialog.FileName))
            ? "\n\nAttached bill files are in the .documents.zip beside this backup. Keep both files together.\nबिल की फाइलों का ZIP भी साथ रखें।"
            : "";
        UiKit.Info("Encrypted backup saved. Keep this file and your recovery code safe!\nबैकअप सुरक्षित रूप से सेव हो गया।\n\n" + saveDialog.FileName + attachments,
            "Backup Done ✔");
    }
    
    /// <summary>
    /// Opens the default backup folder directly — no save-dialog round-trip just to get there.
    /// </summary>
    private void OpenBackupFolder()
    {
        string folder = MaintenanceService.GetDefaultBackupFolder();
        Directory.CreateDirectory(folder); // in case no firm has taken an automatic one yet
        // Shell execute on a folder path opens it in Explorer.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>Opens the Cloud Account page.</summary>
    private void OpenCloudAccount()
    {
        // Defer to the next message-loop turn so the page is not created inside an Invoke callback.
        var owner = Owner;
        if (owner is { IsDisposed: false, IsHandleCreated: true })
        {
            // Like Invoice Studio, the page opens on the next message-loop turn when the owner has
            // a live handle, and directly otherwise.
            owner.BeginInvoke(new System.Action(() => OpenCloudAccountAfterInvoke(owner)));
            return;
        }
        OpenCloudAccountAfterInvoke(owner);
    }

    private static void OpenCloudAccountAfterInvoke(Form? owner)
    {
        // The page takes the app's service provider and resolves what it needs itself.
        using var page = new CloudAccountBlazorForm(Program.Services);
        if (owner is not null && !owner.IsDisposed)
            page.ShowDialog(owner);
        else
            page.ShowDialog();
        // After the page closes, the staff password check runs again with the proof the page
        // collected, so a password set on that page counts here.
        StaffPasswordQuarantine.Enforce(owner, page.StaffPasswordProof);
    }

    private static void OpenErrorLogs()
    {
        // The folder is prepared before Explorer opens,
        // and the newest log file is pre-selected when it already exists.
        UiErrorReporter.PrepareLogFolder();
        // With "/select," Explorer opens the folder and highlights the newest log file. Without a
        // log file it just opens the folder. Quotes keep paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true,
            Arguments = File.Exists(UiErrorReporter.LogPath)
                ? $"/select,\"{UiErrorReporter.LogPath}\""
                : $"\"{UiErrorReporter.LogFolder}\""
        });
    }

    private async Task GoogleDrive()
    {
        // Without configuration, only the setup instructions are shown and no sign-in is
        // attempted.
        if (!_cloud.IsConfigured) { UiKit.Info(CloudBackupService.SetupInstructions, "Google Drive — Setup Needed"); return; }

        if (!_cloud.IsSignedIn)
        {
            if (!UiKit.Confirm("Sign in with your Google account? A browser will open.\nअपने गूगल खाते से साइन इन करें? ब्राउज़र खुलेगा।", "Google Drive Backup")) return;
            // On success the result's Value is the account text shown to the user. Right after
            // signing in, the latest local backup is uploaded.
            var result = await _cloud.SignInAsync();
            if (!result.Success) { UiKit.Error(result.Error, "Problem"); return; }
            UiKit.Info("Signed in as " + result.Value + ".\nDaily backups will now also go to your Google Drive.\nसाइन इन हो गया! अब बैकअप गूगल ड्राइव पर भी जाएगा।", "Connected ✔");
            await UploadLatest();
            return;
        }

        // Yes uploads, No signs out, and Cancel or closing the box does nothing.
        var choice = MessageBox.Show("Google Drive backup is ON.\n\nYes — Upload today's backup now\nNo — Sign out (बंद करें)\nCancel — Back",
            "Google Drive Backup", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (choice == DialogResult.Yes) await UploadLatest();
        else if (choice == DialogResult.No) { _cloud.SignOut(); UiKit.Info("Signed out. Backups stay on this PC only.\nसाइन आउट हो गया।", "Done"); }
    }

    private async Task UploadLatest()
    {
        // Uploads the newest existing local backup file. No new backup is taken first, so with no
        // local backup nothing is uploaded.
        var last = _maintenance.LastBackup();
        if (last is null) { UiKit.Error("No backup file found yet.\nअभी कोई बैकअप नहीं है।", "Problem"); return; }
        var result = await _cloud.UploadBackupAsync(last.Value.path);
        if (!result.Success) { UiKit.Error(result.Error, "Problem"); return; }
        UiKit.Info("Uploaded to Google Drive ✔\nगूगल ड्राइव पर पहुँच गया।\n\n" + result.Value, "Done");
    }

    // ── Restore from Google Drive ──────────────────────────
    private async Task RestoreGoogleDrive()
    {
        // The workflow returns true only when a restore has been completed. The app then restarts
        // onto the restored database.
        if (!await CloudRecoveryWorkflow.RunAsync(OwnerWin, _cloud, _maintenance, false)) return;
        Program.RestartDesktop();
    }

    private void Restore()
    {
        // Restore replaces the whole database with the chosen file. The dialog starts at the
        // default backup folder, but any folder may be chosen.
        string backupsFolder = MaintenanceService.GetDefaultBackupFolder();
        Directory.CreateDirectory(backupsFolder); // in case no firm has taken an automatic one yet
        using var ofd = new OpenFileDialog
        {
            Filter = "Backup file|*.bak",
            Title = "Choose backup from this PC / OneDrive — बैकअप फाइल चुनें",
            InitialDirectory = backupsFolder,
            CheckFileExists = true
        };
        // CheckFileExists means only an existing .bak file can be chosen.
        if (ofd.ShowDialog() != DialogResult.OK) return;
        if (!UiKit.Confirm("Restore will REPLACE all current data with the backup.\nसारा मौजूदा डेटा बैकअप से बदल जाएगा।\n\nA safety copy of TODAY'S data is saved first (a …_PreRestore_… file), so this can be undone." + CloudRecoveryWorkflow.CloudRestoreCaution() + "\n\nContinue?",
            "⚠ Restore — Are you sure?")) return;

        // The first attempt passes no recovery key. RunLocal shows progress while RestoreFrom
        // runs.
        var result = RecoveryProgressDialog.RunLocal(OwnerWin,
            progress => _maintenance.RestoreFrom(ofd.FileName, null, null, progress));
        // An error starting with this exact prefix means the backup needs its recovery key. The
        // user is asked for it and the same file is restored again with the key; a null key means
        // the user cancelled. A second failure of any kind is shown as an error.
        if (!result.Success && result.Error.StartsWith("RECOVERY_KEY_REQUIRED:", StringComparison.Ordinal))
        {
            var key = DatabaseRecoveryDialog.Prompt(OwnerWin);
            if (key is null) return;
            result = RecoveryProgressDialog.RunLocal(OwnerWin,
                progress => _maintenance.RestoreFrom(ofd.FileName, key, null, progress));
        }
        if (!result.Success) { UiKit.Error(result.Error, "Problem"); return; }
        // The restart reopens the app on the restored data.
        Program.RestartDesktop();
    }

    private void LoadDemo()
    {
        if (!UiKit.Confirm("Load demo data to practice? (items, parties, sample bills)\nसीखने के लिए डेमो डेटा भरें?", "Are you sure?")) return;
        var result = _sampleData.Load();
        // A refusal from the demo loader is shown as information, not as an error.
        if (!result.Success) { UiKit.Info(result.Error, "Demo Data"); return; }
        UiKit.Info("Demo data loaded. Try the reports and dashboard!\nडेमो डेटा तैयार है।", "Done");
    }

    // ── Locking the past ─────────────────────────────────

    /// <summary>
    /// Sets the date on or before which no new entry, cancel or correction may be made.
    /// Set it after filing GST for a month.
    /// </summary>
    private void LockBooks()
    {
        // With no company in the session the dialog is not shown at all.
        var company = _session.CurrentCompany;
        if (company is null) return;

        using var dlg = new Form
        {
            Text = "Lock Books · बही लॉक", ClientSize = new Size(430, 200), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Color.White
        };
        dlg.Controls.Add(new Label
        {
            Text = "No new entry, cancel or correction on or before this date.\nSet it after filing GST for a month.  ·  इस तारीख तक बही लॉक रहेगी।",
            Left = 16, Top = 12, Width = 400, Height = 52, UseMnemonic = false
        });
        var pick = UiKit.Date(16, 72, 170);
        // The default is the existing lock date or, failing that, the last day of the previous
        // month. In March, the first of March minus one day gives the last day of February.
        pick.Value = company.BooksLockedUpto ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
        dlg.Controls.Add(new FieldFrame(pick));
        dlg.Controls.Add(new Label
        {
            Text = company.BooksLockedUpto is { } current ? $"Currently locked till {current:dd-MM-yyyy}" : "Currently: no lock · अभी कोई लॉक नहीं",
            Left = 200, Top = 82, Width = 220, ForeColor = UiKit.TextMuted, UseMnemonic = false
        });

        var apply = UiKit.Button("🔒  Lock · लॉक", 16, 140, 150, true, UiKit.Danger);
        apply.Click += (_, _) =>
        {
            // The lock is saved first. Only after success is the in-memory company updated and the
            // audit entry written, and .Date drops the time of day. On failure the dialog stays
            // open for another try.
            var locked = _company.SetBooksLock(company.Id, pick.Value.Date);
            if (!locked.Success) { UiKit.Error(locked.Error, "Problem"); return; }
            company.BooksLockedUpto = pick.Value.Date;
            _audit.Log("LockBooks", nameof(Company), pick.Value.ToString("dd-MM-yyyy"));
            UiKit.Info($"Books locked till {pick.Value:dd-MM-yyyy}.\nबही लॉक हो गई।", "Done");
            dlg.Close();
        };
        dlg.Controls.Add(apply);

        var remove = UiKit.Button("Remove Lock · हटाएँ", 176, 140, 170, false);
        remove.Click += (_, _) =>
        {
            // Passing null clears the lock. The same save-then-update order applies.
            var unlocked = _company.SetBooksLock(company.Id, null);
            if (!unlocked.Success) { UiKit.Error(unlocked.Error, "Problem"); return; }
            company.BooksLockedUpto = null;
            _audit.Log("UnlockBooks", nameof(Company));
            UiKit.Info("Lock removed.\nलॉक हट गया।", "Done");
            dlg.Close();
        };
        dlg.Controls.Add(remove);
        // Modal. The buttons close it themselves after success.
        dlg.ShowDialog(OwnerWin);
    }

    /// <summary>
    /// Adds a new firm – its own separate book of records (its own bills, customers, everything).
    /// On the next start the app asks which firm to open; no firm switching happens mid-session.
    /// </summary>
    private void AddFirm()
    {
        using var dlg = new Form
        {
            Text = "New Firm · नई फर्म", ClientSize = new Size(420, 150), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White
        };
        dlg.Controls.Add(new Label { Text = "New firm's name · नई फर्म का नाम", Left = 16, Top = 16, Width = 380, UseMnemonic = false });
        var name = new TextBox { Left = 16, Top = 44, Width = 388 };
        dlg.Controls.Add(new FieldFrame(name));
        var create = UiKit.Button("✔  Create · बनाएँ", 16, 92, 170, true, UiKit.Success);
        create.Click += (_, _) =>
        {
            string firm = name.Text.Trim();
            // The name is trimmed first, so a name of only spaces is refused as empty.
            if (firm.Length == 0) { UiKit.Error("Enter the firm name.\nनाम डालें।", "Problem"); return; }

            var existing = CompanyRegistry.Load();
            // An empty registry means only the current firm exists and it is not yet listed. It is
            // added under its name, or "Main Firm", with its database, so it appears at start and
            // counts toward the limit.
            if (existing.Count == 0) // first extra firm: keep the current one in the list too
                existing.Add(new CompanyEntry(_session.CurrentCompany?.Name ?? "Main Firm", _maintenance.DatabaseName()));
            // Firm names are compared ignoring case, so "Sharma Traders" and "SHARMA TRADERS"
            // count as the same firm.
            if (existing.Any(e => e.Name.Equals(firm, StringComparison.OrdinalIgnoreCase)))
            { UiKit.Error("A firm with this name already exists.\nयह नाम पहले से है।", "Problem"); return; }

            // The licence may limit how many firms can be added.
            string? firmRefusal = LicenseFirmPolicy.RefuseAddFirm(existing.Count, LicenseRuntime.Current);
            // The count passed to the licence policy includes the current firm added above.
            if (firmRefusal is not null) { UiKit.Error(firmRefusal, "Problem"); return; }

            // When the sanitized name is taken, the digits 2, 3 and so on are appended until the
            // name is free. If X and X2 already exist, the new database becomes X3.
            string db = CompanyRegistry.SanitizeDbName(firm);
            int suffix = 2;
            while (existing.Any(e => e.Database.Equals(db, StringComparison.OrdinalIgnoreCase)))
                db = CompanyRegistry.SanitizeDbName(firm) + (suffix++);

            existing.Add(new CompanyEntry(firm, db));
            // The whole list is saved, including any current firm added above, so the registry is
            // complete from now on.
            CompanyRegistry.Save(existing);
            _audit.Log("AddFirm", nameof(Company), firm, db);
            dlg.Close();
            UiKit.Info("Firm '" + firm + "' added!\nClose and reopen the app — you will choose the firm at start.\nफर्म बन गई — ऐप फिर खोलें, शुरू में फर्म चुनें।", "Done ✔");
        };
        dlg.Controls.Add(create);
        dlg.ShowDialog(OwnerWin);
    }

    // ── Who may do what ──────────────────────────────────────────────

    private bool OwnerOnly(string what)
    {
        // Only the built-in Admin role counts as the owner; anyone else is told why not.
        var role = _session.CurrentUser?.Role;
        // The role must be a system role named exactly "Admin"; the comparison is case-sensitive.
        // A missing user or role is refused.
        if (role is not null && role.IsSystem && role.Name == "Admin") return true;
        UiKit.Info("Only the owner can " + what + ". Ask the owner to sign in.", "Owner only");
        return false;
    }
}
