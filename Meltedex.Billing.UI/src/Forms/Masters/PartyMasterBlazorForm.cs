/*
 * Shows the PartyMaster web page in a maximized form and connects its bridge to desktop actions.
 * An import passes the owner password check and then runs as a modal cloud or offline import
 * dialog, or as Excel dialogs. Unlike the item screen, it returns the dialog's Added flag
 * directly. Navigation keys of the form "account-statement:<id>" open an account statement for
 * that ledger.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class PartyMasterBlazorForm : Form, IDirtyAware
{
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public void OpenParty(int partyId) => _bridge.StartPartyEdit(partyId);

    private readonly BlazorHostBridge _bridge = new();

    public PartyMasterBlazorForm(IServiceProvider services, MasterDataService data, AppSession session)
    {
        Text = "Party Master";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        _bridge.ImportParties = () =>
        {
            if (!OwnerPasswordGate.Confirm(this)) return false;

            var cloud = services.GetRequiredService<CloudMasterImportClient>();
            var offlinePlan = services.GetRequiredService<OfflineMigrationPlanClient>();
            if (cloud.Available() || offlinePlan.Available())
            {
                // The cloud client is preferred; the offline import client is used only when the
                // cloud is unavailable.
                var cloudImport = cloud.Available() ? cloud : (IMasterImportClient)services.GetRequiredService<OfflineMasterImportClient>();
                using var cloudForm = new CloudMasterImportBlazorForm(services, cloudImport, "parties");
                cloudForm.ShowDialog(this);
                // The page reloads only when the dialog reports added records, and that same flag
                // is returned.
                if (cloudForm.Added) _bridge.RaiseReload();
                return cloudForm.Added;
            }

            // When no company is selected, the fixed state code shown here is used.
            return MasterImportDialogs.ImportParties(this, data, session.CurrentCompany?.StateCode ?? "27");
        };

        var view = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        view.RootComponents.Add<PartyMaster>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge
        });
        Controls.Add(view);

        // The handler is removed again in Dispose.
        _bridge.NavigateRequested += OnNavigate;
    }

    /// <summary>
    /// Opens the account statement for an "account-statement:&lt;ledgerId&gt;" key;
    /// other keys are ignored.
    /// </summary>
    private void OnNavigate(string key)
    {
        const string statementPrefix = "account-statement:";
        // The prefix is compared ordinally. For example, "account-statement:42" opens ledger 42,
        // while "account-statement:abc" is ignored.
        if (!key.StartsWith(statementPrefix, StringComparison.Ordinal)
            || !int.TryParse(key[statementPrefix.Length..], out var ledgerId))
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            // The form is resolved from Program.Services, not from the constructor's provider.
            using var accountStatement = Program.Services.GetRequiredService<AccountStatementBlazorForm>();
            accountStatement.SelectLedger(ledgerId);
            accountStatement.ShowDialog(this);
        }));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _bridge.NavigateRequested -= OnNavigate;
        base.Dispose(disposing);
    }
}
