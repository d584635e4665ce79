/*
 * Hosts the Blazor company setup component in a maximized window and turns the navigation keys it
 * sends into window actions. The component reaches this form only through the bridge passed as its
 * "Host" parameter. Keys can close the window with OK or Cancel, start a local or cloud restore,
 * or fire the Saved callback, and printer test requests come back through the same bridge with
 * their outcome. StartFirstRun and StartFirstRunPreview add entries to the dictionary handed to
 * the root component and switch on first-run filtering of keys. A successful restore closes with
 * DialogResult.Abort and sets RestoredBackup, so the caller can tell it apart from a finished or
 * cancelled setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

/// <summary>
/// Full-window Blazor host for company setup, including first-run restore and printer tests.
/// </summary>
public sealed class CompanySetupBlazorForm : Form, IDirtyAware
{
    /// <summary>
    /// Handlers for this bridge's events check InvokeRequired or use BeginInvoke, so they can run
    /// when an event is raised off the UI thread.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();
    private readonly Meltedex.Billing.Services.MaintenanceService _maintenance;
    private readonly Meltedex.Billing.Services.CloudBackupService _cloud;
    /// <summary>
    /// This is the same dictionary instance given to the root component, so entries added later by
    /// the first-run methods go into the component's parameters.
    /// </summary>
    private readonly Dictionary<string, object?> _parameters;
    /// <summary>
    /// When true, OnNavigate acts only on the restore, saved, complete, import and cancel keys and
    /// ignores every other key.
    /// </summary>
    private bool _firstRunDialog;

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;
    public bool OpenBulkItemsAfterLogin { get; private set; }
    public bool RestoredBackup { get; private set; }
    public Action? Saved { get; set; }

    public CompanySetupBlazorForm(IServiceProvider services)
    {
        _maintenance = services.GetRequiredService<Meltedex.Billing.Services.MaintenanceService>();
        _cloud = services.GetRequiredService<Meltedex.Billing.Services.CloudBackupService>();
        Text = "Company Setup";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = services
        };
        _parameters = new Dictionary<string, object?> { ["Host"] = _bridge };
        web.RootComponents.Add<Blazor.CompanySetup>("#app", _parameters);
        Controls.Add(web);
        _bridge.NavigateRequested += OnNavigate;
        _bridge.TestPrintRequested += OnTestPrintRequested;
        _bridge.LanguageChanged += RetitleForLanguage;
    }

    /// <summary>
    /// Returns quietly once the form is disposed or has no handle, re-queues itself on the UI
    /// thread when needed, and ignores any exception so a language switch cannot break the window.
    /// </summary>
    private void RetitleForLanguage()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RetitleForLanguage));
                return;
            }
            Text = "Company Setup";
            Meltedex.Billing.UI.Common.UiLocalizer.Apply(this);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each optional value is stored only when present, and a blank or whitespace account
    /// identifier is skipped.
    /// </summary>
    public void StartFirstRun(
        Meltedex.Billing.Contracts.MobileFirmResponse? cloudFirm = null,
        string? accountIdentifier = null)
    {
        _firstRunDialog = true;
        if (cloudFirm is not null)
        {
            _parameters["CloudFirm"] = cloudFirm;
        }

        if (!string.IsNullOrWhiteSpace(accountIdentifier))
        {
            _parameters["CloudAccountIdentifier"] = accountIdentifier;
        }
    }

    public void StartFirstRunPreview()
    {
        _firstRunDialog = true;
        _parameters["ForceFirstRunPreview"] = true;
    }

    /// <summary>
    /// The checks run in order. The two restore keys act only in first-run mode and leave the
    /// window open until the restore succeeds, and "company-setup-saved" works in any mode without
    /// closing. For example, in first-run mode an unknown key is dropped, but outside it any
    /// unmatched key closes the window with Cancel.
    /// </summary>
    private void OnNavigate(string key)
    {
        if (_firstRunDialog && key == "company-setup-restore")
        {
            if (InvokeRequired) BeginInvoke(new Action(RestoreBackup));
            else RestoreBackup();
            return;
        }
        if (_firstRunDialog && key == "company-setup-cloud-restore")
        {
            // The task is discarded, so the restore runs without blocking this handler, and its
            // result only shows through RestoredBackup and the close.
            if (InvokeRequired) BeginInvoke(new Action(() => _ = RestoreGoogleDriveAsync()));
            else _ = RestoreGoogleDriveAsync();
            return;
        }
        if (key == "company-setup-saved")
        {
            if (InvokeRequired) BeginInvoke(new Action(() => Saved?.Invoke()));
            else Saved?.Invoke();
            return;
        }
        if (_firstRunDialog && key is not "company-setup-complete" and not "company-setup-import" and not "company-setup-cancel")
        {
            return;
        }

        // Both branches set the same result. "company-setup-import" gives OK and
        // OpenBulkItemsAfterLogin true, "company-setup-complete" gives OK and false, and any other
        // key gives Cancel.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                OpenBulkItemsAfterLogin = key == "company-setup-import";
                DialogResult = key is "company-setup-complete" or "company-setup-import"
                    ? DialogResult.OK
                    : DialogResult.Cancel;
                Close();
            }));
            return;
        }

        OpenBulkItemsAfterLogin = key == "company-setup-import";
        DialogResult = key is "company-setup-complete" or "company-setup-import"
            ? DialogResult.OK
            : DialogResult.Cancel;
        Close();
    }

    private void RestoreBackup()
    {
        string defaultFolder = Meltedex.Billing.Services.MaintenanceService.GetDefaultBackupFolder();
        // The folder is created first so the picker can open in it even on a fresh install.
        Directory.CreateDirectory(defaultFolder);
        using var picker = new OpenFileDialog
        {
            Title = "Restore Meltedex Billing Backup · बैकअप वापस खोलें",
            Filter = "Meltedex Billing backup (*.bak)|*.bak|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = defaultFolder
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (!Meltedex.Billing.UI.Common.UiKit.Confirm(
                "This will replace the empty first-run database with the selected backup.\nचुना हुआ बैकअप खुलेगा और खाली नया डेटा बदल जाएगा।\n\nContinue?",
                "Restore Existing Shop · पुरानी दुकान खोलें"))
        {
            return;
        }
        Meltedex.Billing.Core.Result outcome = Meltedex.Billing.UI.Common.RecoveryProgressDialog.RunLocal(this,
            progress => _maintenance.RestoreFrom(picker.FileName, progress: progress));
        // A failure whose error starts with this prefix means the backup needs a recovery code.
        // The user is asked once and the restore is retried with that code, and closing the prompt
        // leaves the window open.
        if (!outcome.Success && outcome.Error.StartsWith("RECOVERY_KEY_REQUIRED:", StringComparison.Ordinal))
        {
            string? recoveryCode = Meltedex.Billing.UI.Common.DatabaseRecoveryDialog.Prompt(this);
            if (recoveryCode is null)
            {
                return;
            }
            outcome = Meltedex.Billing.UI.Common.RecoveryProgressDialog.RunLocal(this,
                progress => _maintenance.RestoreFrom(picker.FileName, recoveryCode, progress: progress));
        }
        if (!outcome.Success)
        {
            Meltedex.Billing.UI.Common.UiKit.Error(outcome.Error,
                "Restore Failed · बैकअप नहीं खुला");
            return;
        }

        RestoredBackup = true;
        // Abort is used only for a successful restore, which keeps it distinct from the OK and
        // Cancel results that OnNavigate sets.
        DialogResult = DialogResult.Abort;
        Close();
    }

    private async Task RestoreGoogleDriveAsync()
    {
        // When the workflow returns false, the window stays open and RestoredBackup stays false.
        if (!await Meltedex.Billing.UI.Common.CloudRecoveryWorkflow.RunAsync(
                this,
                _cloud,
                _maintenance,
                false))
        {
            return;
        }

        RestoredBackup = true;
        DialogResult = DialogResult.Abort;
        Close();
    }

    private void OnTestPrintRequested(TestPrintRequest request)
    {
        // This always goes through BeginInvoke, even on the UI thread, so the test runs after the
        // current event finishes. The IsDisposed check covers a form that closed before the queued
        // call ran.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            TestPrintExecution execution = request.Setup
                ? TestPrintWorkflow.Setup(request.Kind, request.Company, this)
                : TestPrintWorkflow.Run(request.Kind, request.Company, this);
            // Setup requests report back and show a toast only on success. A setup failure is
            // reported only through the bridge, and setup never marks the first-day print as done.
            if (request.Setup)
            {
                _bridge.RaiseTestPrintCompleted(request.Kind, execution.Success, execution.Message);
                if (execution.Success)
                {
                    Meltedex.Billing.UI.Common.UiKit.Toast(this, execution.Message);
                }
                return;
            }
            if (execution.Success)
            {
                // Completion is stored per database name and print kind, so each kind is marked
                // separately.
                FirstDayPrintPreferenceStore.MarkCompleted(_maintenance.DatabaseName(), request.Kind);
            }
            _bridge.RaiseTestPrintCompleted(request.Kind, execution.Success, execution.Message);
            if (execution.Success) Meltedex.Billing.UI.Common.UiKit.Toast(this, execution.Message);
            else Meltedex.Billing.UI.Common.UiKit.Error(execution.Message, "Printer test");
        }));
    }

    protected override void Dispose(bool disposing)
    {
        // Unhooking the handlers keeps the bridge from calling into a disposed form.
        if (disposing) _bridge.NavigateRequested -= OnNavigate;
        if (disposing) _bridge.TestPrintRequested -= OnTestPrintRequested;
        base.Dispose(disposing);
    }
}
