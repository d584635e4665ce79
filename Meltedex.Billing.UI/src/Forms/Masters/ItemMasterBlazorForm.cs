/*
 * Shows the ItemMaster web page in a maximized form and links it to desktop dialogs through one
 * shared BlazorHostBridge. Imports first pass an owner password check. They then run either as a
 * cloud or offline import screen embedded in place of the web view, or as Excel dialogs in
 * MasterImportDialogs. Dialogs the page asks for open through BeginInvoke and call RaiseReload
 * when they close, so the page can refresh. Closing on the page's exit message works only after
 * EnableModalEscapeClose has been called.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class ItemMasterBlazorForm : Form, IDirtyAware
{
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public void StartNewItem()
    {
        // CoreWebView2 is null until WebView2 has finished initializing, so a call made before
        // then does nothing.
        var core = _view.WebView.CoreWebView2;
        // Clicks the page's #itemNew element, and the ?. in the script turns a missing element
        // into a no-op.
        core?.ExecuteScriptAsync("document.querySelector('#itemNew')?.click()");
    }

    public void StartNewItem(string suggestedName)
    {
        _bridge.StartNewItem(suggestedName);
    }

    private readonly Microsoft.AspNetCore.Components.WebView.WindowsForms.BlazorWebView _view;
    private readonly BlazorHostBridge _bridge = new();
    /// <summary>
    /// Holds the embedded import screen while it is shown; a non-null value blocks a second one.
    /// </summary>
    private CloudMasterImportBlazorForm? _importView;

    public ItemMasterBlazorForm(IServiceProvider services, MasterDataService data, AppSession session)
    {
        Text = "Item Master";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        _bridge.ImportItems = () =>
        {
            // If the password check fails, the import stops and false is returned.
            if (!OwnerPasswordGate.Confirm(this)) return false;

            var cloud = services.GetRequiredService<CloudMasterImportClient>();
            var offlinePlan = services.GetRequiredService<OfflineMigrationPlanClient>();
            // Either service being available leads to the embedded import. The cloud client is
            // preferred, and the offline client is used only when the cloud is unavailable.
            if (cloud.Available() || offlinePlan.Available())
            {
                if (_importView is not null) return false;
                IMasterImportClient cloudImport = cloud.Available() ? cloud : services.GetRequiredService<OfflineMasterImportClient>();
                // With TopLevel false and Dock Fill, the import form becomes a child control that
                // covers this form.
                var cloudForm = new CloudMasterImportBlazorForm(services, cloudImport, "items")
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill
                };
                _importView = cloudForm;
                // On close, the page reloads only if the import added records and this form still
                // exists. The handler then clears _importView, shows the web view again and
                // disposes the child, since no using block owns it.
                cloudForm.FormClosed += (_, _) =>
                {
                    if (cloudForm.Added && !IsDisposed) _bridge.RaiseReload();
                    _importView = null;
                    if (!IsDisposed && _view is not null) _view.Visible = true;
                    cloudForm.Dispose();
                };
                Controls.Add(cloudForm);
                if (_view is not null)
                    _view.Visible = false;
                cloudForm.BringToFront();
                cloudForm.Show();
                // The import runs non-modally, so false is returned at once; the refresh comes
                // from the close handler instead.
                return false;
            }

            // When no company is selected, the business type falls back to TradingGeneral.
            return MasterImportDialogs.ImportItems(
                this, data, session.CurrentCompany?.BusinessType ?? Core.BusinessType.Retail);
        };
        _bridge.OpenItemGstReview = () =>
        {
            using var dialog = new GstModeReviewDialog(data, session);
            dialog.ShowDialog(this);
        };
        _bridge.OpenItemEntryLists = (Action afterClose) =>
        {
            // BeginInvoke defers the dialog until the bridge call has returned. afterClose runs
            // only once the dialog closes.
            BeginInvoke(new Action(() =>
            {
                using var dialog = services.GetRequiredService<ItemEntryListsBlazorForm>();
                dialog.ShowDialog(this);
                afterClose();
            }));
        };

        _bridge.StockAdjustmentRequested += requestedItem =>
        {
            BeginInvoke(new Action(() =>
            {
                using var dialog = services.GetRequiredService<StockAdjustBlazorForm>();
                // StartFor must run before ShowDialog so the dialog opens on the requested item.
                // The page reloads after any close.
                dialog.StartFor(requestedItem);
                dialog.ShowDialog(this);
                _bridge.RaiseReload();
            }));
        };

        _bridge.NavigateRequested += (string key) =>
        {
            BeginInvoke(new Action(() =>
            {
                // Only "stockadjust" and "stockcount" open a dialog; any other key gives null and
                // returns without a reload.
                Form? dialog = key switch
                {
                    "stockadjust" => services.GetRequiredService<StockAdjustBlazorForm>(),
                    "stockcount"  => services.GetRequiredService<StockCountBlazorForm>(),
                    _ => null
                };
                if (dialog is null) return;
                // The finally block disposes the dialog even if ShowDialog throws, but the reload
                // runs only after a normal return.
                try
                {
                    dialog.ShowDialog(this);
                }
                finally
                {
                    dialog.Dispose();
                }
                _bridge.RaiseReload();
            }));
        };

        _view = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = services
        };
        // The page component gets the bridge as its Host parameter and renders into the #app
        // element of index.html.
        _view.RootComponents.Add<ItemMaster>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge
        });

        _view.WebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // If initialization fails, no message handler is attached and the exit message is
            // never handled.
            if (!e.IsSuccess) return;
            _view.WebView.CoreWebView2.WebMessageReceived += (_, message) =>
            {
                // Only this exact string triggers closing, and it does nothing while
                // CloseModalScreen is still null.
                if (message.TryGetWebMessageAsString() == "dalrovio:exit-fullwindow")
                    _bridge.CloseModalScreen?.Invoke();
            };
        };

        Controls.Add(_view);
    }

    public void EnableModalEscapeClose()
    {
        _bridge.CloseModalScreen = () =>
        {
            // Moves the close onto the UI thread when the callback arrives from another thread.
            if (InvokeRequired) BeginInvoke(new Action(() => { CloseAsModalScreen(); }));
            else CloseAsModalScreen();
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clears these bridge callbacks so they no longer point at a disposed form.
            _bridge.CloseModalScreen = null;
            _bridge.OpenItemGstReview = null;
            _bridge.OpenItemEntryLists = null;
        }

        base.Dispose(disposing);
    }

    public void StartAt(int itemId) => _bridge.StartAtRecord(itemId);

    private void CloseAsModalScreen()
    {
        // A BeginInvoke call can run after the form is gone, so a disposed form is left alone.
        if (IsDisposed) return;

        // Cancel tells a ShowDialog caller that the screen closed without a result.
        DialogResult = DialogResult.Cancel;
        Close();
    }
}

/// <summary>
/// The Excel import flow used by both master forms. Each method returns true only when at least one
/// record was imported.
/// </summary>
static class MasterImportDialogs
{
    public static bool ImportItems(IWin32Window owner, MasterDataService data, Core.BusinessType businessType)
    {
        var choice = MessageBox.Show(owner,
            "Import items from Excel?\n\nYes — choose the FILLED Excel file\nNo — save a blank TEMPLATE first (fill it, then import again)\n\nExcel से माल लाएँ? पहले खाली template चाहिए तो No दबाएँ।",
            "Import · Excel से लाएँ", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

        // Choosing No saves a blank template and always returns false because nothing was
        // imported. Cancel, or closing the box, also returns false.
        if (choice == DialogResult.No)
        {
            using var save = new SaveFileDialog { Filter = "Excel Workbook|*.xlsx", FileName = "Items_Template.xlsx" };
            if (save.ShowDialog(owner) != DialogResult.OK) return false;
            ExcelImport.SaveItemsTemplate(save.FileName);
            UiKit.Info("Template saved — fill it and press Import again.\nभरकर फिर Import दबाएँ।\n\n" + save.FileName, "Done");
            return false;
        }

        if (choice != DialogResult.Yes) return false;

        using var open = new OpenFileDialog { Filter = "Excel Workbook|*.xlsx", Title = "Choose the filled items file" };
        if (open.ShowDialog(owner) != DialogResult.OK) return false;

        try
        {
            var (imported, skipped) = ExcelImport.ImportItems(open.FileName, data, businessType);
            ShowResult("item", "माल", imported, skipped);
            // For example, 0 imported with 3 skipped returns false, so the caller does not reload.
            return imported > 0;
        }
        catch (Exception ex)
        {
            // Any exception from reading or importing is reported in a read-only message and gives
            // false.
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Import failed")
                        + "\nCheck that the file matches the template. · फाइल टेम्पलेट के अनुसार होनी चाहिए।", "Problem");
            return false;
        }
    }

    /// <summary>
    /// Follows the same choice flow as ImportItems, using the parties template and a default state
    /// code.
    /// </summary>
    public static bool ImportParties(IWin32Window owner, MasterDataService data, string defaultStateCode)
    {
        var choice = MessageBox.Show(owner,
            "Import parties from Excel?\n\nYes — choose the FILLED Excel file\nNo — save a blank TEMPLATE first (fill it, then import again)\n\nExcel से ग्राहक/सप्लायर लाएँ? पहले खाली template चाहिए तो No दबाएँ।",
            "Import · Excel से लाएँ", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

        if (choice == DialogResult.No)
        {
            using var save = new SaveFileDialog { Filter = "Excel Workbook|*.xlsx", FileName = "Parties_Template.xlsx" };
            if (save.ShowDialog(owner) != DialogResult.OK) return false;
            ExcelImport.SavePartiesTemplate(save.FileName);
            UiKit.Info("Template saved — fill it and press Import again.\nभरकर फिर Import दबाएँ।\n\n" + save.FileName, "Done");
            return false;
        }

        if (choice != DialogResult.Yes) return false;

        using var open = new OpenFileDialog { Filter = "Excel Workbook|*.xlsx", Title = "Choose the filled parties file" };
        if (open.ShowDialog(owner) != DialogResult.OK) return false;

        try
        {
            var (imported, skipped) = ExcelImport.ImportParties(open.FileName, data, defaultStateCode);
            ShowResult("party", "पार्टी", imported, skipped);
            return imported > 0;
        }
        catch (Exception ex)
        {
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Import failed")
                        + "\nCheck that the file matches the template. · फाइल टेम्पलेट के अनुसार होनी चाहिए।", "Problem");
            return false;
        }
    }

    private static void ShowResult(string noun, string localNoun, int imported, IReadOnlyList<string> skipped)
    {
        var message = $"Imported {imported} {noun}(s). · {imported} {localNoun} आ गए।";
        // At most 8 skipped entries are listed. For example, 12 skipped shows "Skipped 12", the
        // first 8 entries and then "…".
        if (skipped.Count > 0)
            message += $"\n\nSkipped {skipped.Count}:\n{string.Join("\n", skipped.Take(8))}"
                       + (skipped.Count > 8 ? "\n…" : "");
        UiKit.Info(message, "Import done ✔");
    }
}
