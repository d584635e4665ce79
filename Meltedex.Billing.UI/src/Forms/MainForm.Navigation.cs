/*
 * Hosts one business screen at a time inside the main window and decides whether a requested
 * screen may open. Every route funnels into Open: sidebar clicks, dashboard tiles, report rows,
 * the command palette and keyboard shortcuts. Open runs the password, unsaved-entry and permission
 * gates, builds the form from the service container and wires its navigation callbacks back into
 * DrillDown. It then embeds the form in place of the previous one. Open records success in
 * _lastOpenSucceeded, and callers read that flag to move the sidebar highlight only when the
 * screen really changed. DrillDown turns string keys, some with a "coach:", "ledger:" or "party:"
 * prefix, into a form type plus optional setup.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Tools;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.UI.Forms;

public partial class MainForm : Form
{
    /// <summary>
    /// Exposes the reflow counter so evaluation code can see how many times the active screen was
    /// laid out again.
    /// </summary>
    public int ActiveScreenReflowCountForEvaluation => _activeScreenReflowCount;
    public void ReopenHomeForEvaluation()
    {
        // Goes through the full Open path, gates included, so the sidebar moves to "home" only if
        // the dashboard actually opened.
        Open<DashboardBlazorForm>();
        if (_lastOpenSucceeded) SelectSidebarKey("home");
    }
    public void SetSidebarForEvaluation(SidebarDisplayMode mode, int width = 330)
    {
        // Keeps the stored width between 240 and 360 before the mode is applied, so 400 becomes
        // 360 and 100 becomes 240.
        _sidebarPreference.ExpandedWidth = Math.Clamp(width, 240, 360);
        SetSidebarMode(mode, false);
    }
    public void ResizeSidebarForEvaluation(int width)
    {
        SetExpandedSidebarWidth(width);
    }

    public void ExpandSidebarGroupForEvaluation(string key)
    {
        // Matches the key without regard to case, so "Reports" finds a group keyed "reports"; an
        // unknown key leaves the sidebar untouched.
        var group = _sidebarGroups.FirstOrDefault(x =>
            string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (group is null) return;
        // Expands only the matched group and collapses every other one, then saves the group's own
        // key spelling as the preference.
        foreach (var item in _sidebarGroups) item.Expanded = ReferenceEquals(item, group);
        _sidebarPreference.ExpandedGroup = group.Key;
        ApplySidebarMode();
    }

    public void ScrollSidebarGroupIntoViewForEvaluation(string key)
    {
        var group = _sidebarGroups.FirstOrDefault(x =>
            string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        // Asks the sidebar page script to scroll to the group; the null-conditional and the
        // in-script check make this do nothing before WebView2 or the sidebar script is ready, and
        // the call is not awaited.
        if (group is not null)
            _sidebarView?.WebView.CoreWebView2?.ExecuteScriptAsync(
                "window.meltedexSidebar && meltedexSidebar.reveal('group:" + group.Key + "')");
    }

    private void Select(Button b)
    {
        // Restores the previously selected button to the sidebar colours before highlighting the
        // new one, so at most one nav button shows the primary colour.
        if (_selectedNav != null) { _selectedNav.BackColor = UiKit.Sidebar; _selectedNav.ForeColor = Color.FromArgb(203, 213, 225); }
        _selectedNav = b;
        b.BackColor = UiKit.Primary; b.ForeColor = Color.White;
    }

    private void Open<T>() where T : Form => Open(typeof(T));

    private void Open(Type formType, Action<Form>? configure = null)
    {
        // Cleared first so that every early return below and any exception leave the flag false;
        // callers read it right after Open returns.
        _lastOpenSucceeded = false;
        if (!StaffPasswordQuarantine.Enforce(this)) return;
        // Asks before replacing a screen that reports unsaved changes; choosing to stay keeps the
        // current form and the flag false.
        if (_current is IDirtyAware dirty && dirty.HasUnsavedChanges
            && !UiKit.Confirm("This entry is NOT saved — leave and lose it?\nयह बिल सेव नहीं हुआ — छोड़ने पर मिट जाएगा। फिर भी जाएँ?", "Not Saved · सेव नहीं"))
            return;  // stay — the bill being typed is not in the DB yet
        // Some screen types need the owner's password on each open; a failed or cancelled prompt
        // stops here.
        if (OwnerPasswordGate.Guards(formType) && !OwnerPasswordGate.Confirm(this))
            return;  // ask the owner's password
        // A drill-down button (dashboard tile, other form's Open) can still
        // name one of these screens.
        if (AccountsReportForms.Contains(formType) && !_session.Can("AccountsReports", PermissionAction.View))
        {
            // This permission check sits inside Open rather than only on the sidebar, so tiles and
            // other screens' callbacks cannot get around it.
            UiKit.Info("Your login cannot open the accounts reports. Ask the owner to allow " +
                       "\"Accounts reports\" in Permissions.", "Not allowed");
            return;
        }

        try
        {
            // Resolves the form from the service container, so constructor dependencies come from
            // there; a missing registration throws into the catch below.
            var f = (Form)Program.Services.GetRequiredService(formType);
            // Runs caller setup, such as OpenLedger or StartAt, before Show, so the screen appears
            // already pointed at the requested record.
            configure?.Invoke(f);
            // Wire cross-screen drill-down where supported
            if (f is DashboardBlazorForm tile) tile.Navigate = DrillDown;
            if (f is UserManagementBlazorForm contactAdmin) contactAdmin.Navigate = DrillDown;
            if (f is PaymentVoucherBlazorForm payment) payment.Navigate = DrillDown;
            if (f is CounterBillBlazorForm counter) counter.Navigate = DrillDown;
            if (f is DetailedSaleBlazorForm detailedSale) detailedSale.Navigate = DrillDown;
            if (f is DayBookBlazorForm dayBook) dayBook.OpenRecord = DrillDown;
            if (f is OutstandingBlazorForm outstanding) outstanding.OpenRecord = DrillDown;
            if (f is AccountStatementBlazorForm statement) statement.OpenRecord = DrillDown;
            if (f is ReportsBlazorForm reports) // menu mirrors sidebar
            {
                // The reports menu is built from the same sidebar items and visibility filter, so
                // a feature hidden in the sidebar is also missing from the menu.
                reports.Menu = _sidebarItems.Where(ShouldShowFeatureItem)
                    .Select(i => new ReportsMenuRow(i.Key, i.Label)).ToList();
                reports.OpenMenuItem = key =>
                {
                    // Looks the key up again at click time; an unknown key does nothing.
                    var row = _sidebarItems.FirstOrDefault(i => i.Key == key);
                    // Posted rather than run inline because activating an item opens another
                    // screen, and that disposes this reports form while its click handler is still
                    // on the stack.
                    if (row is not null && IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() => ActivateSidebarItem(row)));
                };
            }
            // Returning home goes through the normal Open gates, and the sidebar follows only on
            // success.
            if (f is FileGstBlazorForm fileGst) fileGst.NavigateHome = () =>
            { Open<DashboardBlazorForm>(); if (_lastOpenSucceeded) SelectSidebarKey("home"); };
            if (f is ToolsBlazorForm tools)
                tools.NavigationPreferenceChanged = RefreshNavigationPreference;
            if (f is ApplicationPreferencesBlazorForm preferences)
                preferences.NavigationPreferenceChanged = RefreshNavigationPreference;
            if (f is MigrationChecklistBlazorForm checklist) checklist.CloseRequested =
                () =>
                {
                    Open<DashboardBlazorForm>();
                    if (_lastOpenSucceeded) SelectSidebarKey("home");
                };
            if (f is CompanySetupBlazorForm company)
                company.Saved = RefreshCompanyChrome;
            if (f is PurchaseInvoiceBlazorForm purchaseEntry)
                purchaseEntry.ImmersiveRequested = SetImmersive;
            HookGlobalSearch(f);
            // Immersive mode is turned off before swapping, so the new screen does not inherit the
            // previous screen's full-window layout.
            if (_immersive) SetImmersive(false);
            // Only one hosted form lives at a time: the old one is disposed and the content panel
            // emptied before the new one is added.
            _current?.Dispose();
            _content.Controls.Clear();
            // Turns the form into a borderless child control that fills the content panel instead
            // of a separate window.
            f.TopLevel = false;
            f.WindowState = FormWindowState.Normal;
            f.FormBorderStyle = FormBorderStyle.None;
            f.Dock = DockStyle.Fill;
            _content.Controls.Add(f);
            f.Show();
            // _current is set only after Show, so the dirty check and Ctrl+N always refer to a
            // form that is on screen.
            _current = f;
            // A form with a blank caption falls back to the product title.
            SetScreenTitle(string.IsNullOrWhiteSpace(f.Text) ? "Meltedex Billing" : f.Text);
            // Paint the whole content ground in the page tone.
            _content.BackColor = DesktopThemeBridge.PageGround;
            ScreenLoadingCover.Show(f, DesktopThemeBridge.PageGround);
            LocalizationLifecycle.Attach(f);
            QueueEmbeddedWebViewFocus(f);
            // Applies the screen's full-window rule after the form is in place; the success flag
            // is set only once every step above has finished without throwing.
            ApplyFullWindow(formType);
            _lastOpenSucceeded = true;
        }
        catch (Exception ex)
        {
            // Shows the error and leaves _lastOpenSucceeded false, so no caller moves the sidebar
            // selection.
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open this screen"),
                "Could not open screen · स्क्रीन नहीं खुली");
        }
    }

    private void QueueEmbeddedWebViewFocus(Form form)
    {
        // Posted so focus is set after the new form has finished showing and laying out.
        BeginInvoke(new Action(() =>
        {
            // Skips the call if the window or form is gone, or if a later Open has already
            // replaced this form.
            if (IsDisposed || form.IsDisposed || !ReferenceEquals(_current, form)) return;
            var view = Descendants(form).OfType<BlazorWebView>().FirstOrDefault();
            if (view is null) return;
            // Focuses the host control and then the inner WebView2, so typing goes straight into
            // the embedded page.
            view.Focus();
            view.WebView.Focus();
        }));
    }

    private void DrillDown(string key)
    {
        DrillDown(key, null);
    }

    private void DrillDown(string key, DocumentTarget? document)
    {
        if (key.StartsWith("coach:", StringComparison.Ordinal))
        {
            // Strips the six-character "coach:" prefix, so "coach:gst" starts the tour "gst".
            var tour = key[6..];
            // A dashboard tile runs inside its own event; opening another form here
            // disposes that tile before it can finish.  Let the click unwind, then run.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() => StartCoach(tour)));
            return;
        }
        // The session check for the key comes before any prefix handling except tours.
        if (!DashboardNavigation.CanOpen(key, _session))
            return;
        // The cash book shares AccountStatementBlazorForm with the "cashbook" entry in
        // DrillDownTargetType, but only this path switches it into cash-book mode.
        if (key == "cashbook") { OpenCashBook(); if (_lastOpenSucceeded) SelectSidebarKey("cashbook"); return; }
        // These keys are Tools actions rather than screens: they run as the Tools card of the same
        // key does, after the tile's own event has unwound.
        if (key is "license" or "cloudaccount" or "studio" or "yearclose")
        {
            if (key == "yearclose") key = "yearend";
            var actions = Program.Services.GetRequiredService<ToolsActions>();
            actions.Bind(() => IsDisposed ? null : this);
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(async () => await actions.RunAsync(key)));
            return;
        }
        if (key.StartsWith("ledger:", StringComparison.Ordinal))
        {
            // A key whose part after the prefix is not a valid GUID is ignored without a message.
            if (!Guid.TryParse(key["ledger:".Length..], out var ledgerSyncId)) return;
            Open(typeof(AccountStatementBlazorForm),
                form => (form as AccountStatementBlazorForm)?.OpenLedger(ledgerSyncId));
            if (_lastOpenSucceeded) SelectSidebarKey("accounts");
            return;
        }
        if (key.StartsWith("party:", StringComparison.Ordinal))
        {
            // For example "party:42" parses to 42, opens the party master on that party and
            // highlights "parties"; a non-numeric id does nothing.
            if (!int.TryParse(key["party:".Length..], out var partyId)) return;
            Open(typeof(PartyMasterBlazorForm),
                form => (form as PartyMasterBlazorForm)?.OpenParty(partyId));
            if (_lastOpenSucceeded) SelectSidebarKey("parties");
            return;
        }

        // An unknown key maps to null and is ignored, so a stale tile or palette entry cannot
        // throw here.
        var t = DrillDownTargetType(key);
        if (t is null) return;
        // FocusDocument is passed as the setup step, so a document target is applied only to a
        // matching list form.
        Open(t, form => FocusDocument(form, document));
        if (_lastOpenSucceeded) SelectSidebarKey(DrillDownSidebarKey(key));
    }

    private static void FocusDocument(Form form, DocumentTarget? document)
    {
        // With no target the screen opens at its default position.
        if (document is null) return;
        switch (form)
        {
            // Each case acts only when both the form type and the document kind match; any other
            // pairing leaves the screen at its default.
            case SalesListBlazorForm sales when document.Kind == DocumentKind.SalesInvoice:
                sales.StartAt(document.Id);
                break;
            case PurchaseListBlazorForm purchases when document.Kind == DocumentKind.PurchaseInvoice:
                purchases.StartAt(document.Id);
                break;
            case PurchaseOrderListBlazorForm orders when document.Kind == DocumentKind.PurchaseOrder:
                orders.StartAt(document.Id);
                break;
            case VoucherListBlazorForm vouchers
                when document.Kind is DocumentKind.Receipt or DocumentKind.Payment or DocumentKind.Journal:
                vouchers.StartAt(document.Id, document.Kind.ToString(), document.Date);
                break;
            case CreditNoteListBlazorForm sales when document.Kind == DocumentKind.SalesReturn:
                sales.StartAt(document.Id, document.Date);
                break;
            case DebitNoteListBlazorForm purchase when document.Kind == DocumentKind.PurchaseReturn:
                purchase.StartAt(document.Id, document.Date);
                break;
            case ExpenseBlazorForm expenses when document.Kind == DocumentKind.Expense:
                expenses.StartAt(document.Id);
                break;
            // A sales document opened in the sales-return screen starts a return against that
            // bill, and Piece is passed through along with the id.
            case SalesReturnBlazorForm returns when document.Kind == DocumentKind.SalesInvoice:
                returns.StartFor(document.Id, document.Piece);
                break;
        }
    }

    /// <summary>
    /// Maps drill-down keys to sidebar keys where the two differ, for example "ledgers" to
    /// "accounts"; any other key is returned unchanged as its own sidebar key.
    /// </summary>
    private static string DrillDownSidebarKey(string key) => key switch
    {
        "sales" => "saleslist",
        "purchases" => "purchaselist",
        "stock" => "stocksummary",
        "stockcount" => "stockcount",
        "purchase" => "purchase",
        "itemsmaster" => "items",
        "parties" => "parties",
        "tools" => "toolshub",
        "ledgers" => "accounts",
        "partyaccount" => "accounts",
        _ => key
    };

    private void OpenCashBook()
    {
        // The cast is direct because the type passed just above always produces this form.
        Open(typeof(AccountStatementBlazorForm),
            form => ((AccountStatementBlazorForm)form).UseCashBookMode());
    }

    /// <summary>
    /// Public and static so other code can resolve a key to a screen type without opening it;
    /// several keys share one form, and null means no screen.
    /// </summary>
    public static Type? DrillDownTargetType(string key) => key switch
    {
        "sales" => typeof(SalesListBlazorForm), "purchases" => typeof(PurchaseListBlazorForm),
        "outstanding" => typeof(OutstandingBlazorForm), "pnl" => typeof(ProfitLossBlazorForm),
        "stock" => typeof(StockSummaryBlazorForm),
        "stockcount" => typeof(StockCountBlazorForm),
        "orderlist" => typeof(PurchasePlanBlazorForm),
        "gstsummary" => typeof(GstSummaryBlazorForm), "filegst" => typeof(FileGstBlazorForm),
        "gstr2b" => typeof(Gstr2bReconciliationBlazorForm), "tools" => typeof(ToolsBlazorForm),
        "preferences" => typeof(ApplicationPreferencesBlazorForm),
        "migration" => typeof(MigrationChecklistBlazorForm),
        "plans" => typeof(PlansPricingBlazorForm),
        // WhatsApp settings live under Tools; the outbox is the message history on its own.
        "transactionmessages" or "whatsapp" =>
            typeof(WhatsAppSettingsBlazorForm),
        "whatsappoutbox" => typeof(WhatsAppOutboxBlazorForm),
        "counter" => typeof(CounterBillBlazorForm), "purchase" => typeof(PurchaseInvoiceBlazorForm),
        "newsale" => typeof(DetailedSaleBlazorForm), "itemsmaster" => typeof(ItemMasterBlazorForm),
        "bulkitems" => typeof(BulkItemEntryBlazorForm),
        "entrylists" => typeof(ItemEntryListsBlazorForm),
        "bulkpurchase" => typeof(BulkPurchaseEntryBlazorForm),
        "parties" => typeof(PartyMasterBlazorForm),
        "bulkparties" => typeof(BulkPartyEntryBlazorForm),
        "cashbook" => typeof(AccountStatementBlazorForm),
        "daybook" => typeof(DayBookBlazorForm), "reports" => typeof(ReportsBlazorForm),
        "expiry" => typeof(ExpiryReportBlazorForm),
        "expenses" => typeof(ExpenseBlazorForm), "salesreturn" => typeof(SalesReturnBlazorForm),
        "returnlist" => typeof(CreditNoteListBlazorForm),
        "moneyin" => typeof(MoneyInBlazorForm), "moneyout" => typeof(PaymentVoucherBlazorForm),
        "vouchers" => typeof(VoucherListBlazorForm),
        "salesorder" => typeof(SalesOrderBlazorForm), "pendingorders" => typeof(PendingOrdersBlazorForm),
        "purchaseorder" => typeof(PurchaseOrderEntryBlazorForm), "pendingpos" => typeof(PurchaseOrderListBlazorForm),
        "purchaseorderlist" => typeof(PurchaseOrderListBlazorForm),
        "purchasereturn" => typeof(PurchaseReturnBlazorForm),
        "purchasereturnlist" => typeof(DebitNoteListBlazorForm),
        "stockledger" => typeof(StockLedgerBlazorForm),
        "stockadjust" => typeof(StockAdjustBlazorForm), "production" => typeof(ProductionBlazorForm),
        "accounts" or "partyaccount" => typeof(AccountStatementBlazorForm),
        "trialbalance" => typeof(TrialBalanceBlazorForm), "balancesheet" => typeof(BalanceSheetBlazorForm),
        "itcreversal" => typeof(ItcReversalRegisterBlazorForm),
        "journal" => typeof(JournalVoucherBlazorForm), "ledgers" => typeof(AccountStatementBlazorForm),
        "company" => typeof(CompanySetupBlazorForm), "users" => typeof(UserManagementBlazorForm),
        "permissions" => typeof(PermissionsBlazorForm),
        "audit" => typeof(AuditLogBlazorForm), "support" => typeof(HelpSupportBlazorForm),
        "home" => typeof(DashboardBlazorForm),
        _ => null
    };

    internal void OpenCommandPalette()
    {
        // The assistant panel is closed first so it does not stay over the modal palette.
        _askPanel?.Close();
        // The palette's selection is handled inside the using scope, so its selected properties
        // are read before it is disposed.
        using var f = Program.Services.GetRequiredService<CommandPaletteBlazorForm>();
        if (f.ShowDialog(this) == DialogResult.OK && f.SelectedKey is { } key)
            HandleAskSelection(f, key);
    }

    private void OpenAskPanel()
    {
        // Logins without view rights on reports get no panel and no message.
        if (!_session.Can("Reports", PermissionAction.View)) return;
        var existing = _askPanel;
        // Only one panel exists at a time; pressing the key again brings the open one forward
        // instead of making another.
        if (existing is not null && !existing.IsDisposed)
        {
            existing.BringToFront();
            existing.FocusPage();
            return;
        }

        var panel = new AskDalrovioPaletteBlazorForm(Program.Services)
        {
            TopLevel = false,
            FormBorderStyle = FormBorderStyle.None,
            MinimumSize = Size.Empty
        };
        _askPanel = panel;
        // The resize handler keeps the panel placed as the window changes size, and it is removed
        // when the panel closes so a closed panel is not repositioned.
        Resize += PositionAskPanel;
        if (_askButton is not null) _askButton.Active = true;
        panel.FormClosed += (_, _) =>
        {
            Resize -= PositionAskPanel;
            if (_askButton is not null && !_askButton.IsDisposed) _askButton.Active = false;
            // A pick in the panel closes it and goes where the pick points, as a palette pick does.
            if (panel.DialogResult == DialogResult.OK && panel.SelectedKey is { } key) HandleAskSelection(panel, key);
        };
        // Added as a child of the main window rather than the content panel, so it survives screen
        // swaps, which clear only the content panel.
        Controls.Add(panel);
        PositionAskPanel(null, EventArgs.Empty);
        panel.Show();
        panel.BringToFront();
        panel.FocusPage();
    }

    private void HandleAskSelection(CommandPaletteBlazorForm palette, string key)
    {
        // Tour and stock-guide picks need their extra value; without it the key goes on to
        // DrillDown like any other.
        if (key == "coach" && palette.SelectedTourId is { } tourId)
        {
            StartCoach(tourId);
            return;
        }
        if (key == "stock-guide" && palette.SelectedStockGuide is { } guide)
        {
            StartStockGuide(guide);
            return;
        }
        DrillDown(key, palette.SelectedDocument);
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks the key as handled, so the hosted screen never sees it.
        if (keyData == (Keys.Control | Keys.K))
        {
            OpenCommandPalette();
            return true;
        }
        // Escape is taken only while the assistant panel is open; otherwise it passes on to the
        // current screen.
        if (keyData == Keys.Escape && _askPanel is { IsDisposed: false })
        {
            _askPanel.Close();
            return true;
        }
        if (keyData == (Keys.Control | Keys.L)) // one-tap session lock
        {
            // Posted so key processing finishes before the lock screen takes over.
            BeginInvoke(new Action(LockScreen));
            return true;
        }
        if (keyData == (Keys.Control | Keys.M) || keyData == Keys.F11) // zen mode: the same key brings the chrome back
        {
            SetImmersive(!_immersive);
            return true;
        }
        if (keyData == (Keys.Control | Keys.N))
        {
            // Ctrl+N starts a fresh product only when the
            // Product Master is the active page.
            if (_current is ItemMasterBlazorForm pm)
            {
                pm.StartNewItem();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
