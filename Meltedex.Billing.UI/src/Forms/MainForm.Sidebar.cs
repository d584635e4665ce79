/*
 * Builds and drives the shell's sidebar. BuildAdaptiveSidebar creates a left-docked panel that
 * holds a resize grip and a Blazor-hosted menu, registers every menu entry with its permission key
 * and action, and hides GST, production and expiry entries that don't fit the open company. The
 * display mode (Expanded, Compact or Hidden) lives in _sidebarPreference. SetSidebarMode writes
 * it, ApplySidebarMode repaints widths and buttons from it, and ScheduleActiveScreenReflow queues
 * one relayout of the open screen. Zen mode and full-window screens hide the rail for a while,
 * each keeping its own mode to return to, and pass persist false so the saved preference is not
 * overwritten.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.UI.Forms;

/// <summary>Single-window MDI-style shell: a sidebar menu + content panel that
/// hosts embedded screens (click a menu → it appears right here).</summary>
public partial class MainForm : Form
{
    /// <summary>Bridge report: fires on a background thread — repaint the
    /// message chrome on the UI thread. On Connected, retry the recent
    /// messages so chats that arrived while the app was closed show up.</summary>
    private void OnMessageConnectionStatusChanged(WhatsAppBridgeStatus status)
    {
        // Status reports can arrive while the form is closing or after it is gone, and touching a
        // disposed form would throw, so the report is dropped.
        if (IsDisposed || Disposing) return;
        // Off the UI thread, the update is posted with BeginInvoke, so the background caller never
        // waits for the UI thread.
        if (InvokeRequired)
        {
            // BeginInvoke needs a window handle, and without one there is nothing to repaint, so
            // the report is dropped.
            if (!IsHandleCreated) return;
            try
            {
                // The handle can be destroyed between the check above and this call; BeginInvoke
                // then throws InvalidOperationException, which the catch below absorbs by dropping
                // the report.
                BeginInvoke(new Action(() =>
                {
                    // The chrome is repainted for every state, but the recent-message retry runs
                    // only on Connected, and it is started here without being awaited.
                    ApplyMessageStatusChrome(status);
                    if (status.State == WhatsAppConnectionState.Connected)
                        RetryRecentMessagesAsync();
                }));
            }
            catch (InvalidOperationException)
            {
                return;
            }
            // The posted delegate does the work, so returning here keeps the same update from also
            // running on the background thread below.
            return;
        }
        // Already on the UI thread: the same two steps run directly, in the same order as the
        // posted path.
        ApplyMessageStatusChrome(status);
        if (status.State == WhatsAppConnectionState.Connected)
            RetryRecentMessagesAsync();
    }

    /// <summary>
    /// Rebuilds the sidebar from scratch. The item, group and section-label lists are emptied
    /// first, so a second build does not leave old entries for the loops below and ApplySidebarMode
    /// to walk.
    /// </summary>
    private Panel BuildAdaptiveSidebar()
    {
        _sidebarItems.Clear();
        _sidebarGroups.Clear();
        _sidebarSectionLabels.Clear();

        // The panel starts at the saved expanded width; ApplySidebarMode later sets it to 70 or 0
        // for Compact or Hidden.
        var sidebar = new Panel
        {
            Dock = DockStyle.Left,
            Width = _sidebarPreference.ExpandedWidth,
            BackColor = SidebarGround
        };
        // Stored at once, because the resize-grip handlers below and ApplySidebarMode read
        // _sidebar rather than this local.
        _sidebar = sidebar;

        // TopDown with WrapContents false keeps the native buttons in a single column, and
        // AutoScroll adds a scrollbar when they outgrow the height; the panel is kept in
        // _sidebarFlow so ApplySidebarMode can change its padding.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = UiKit.Sidebar,
            Padding = new Padding(8, 10, 8, 10)
        };
        _sidebarFlow = flow;

        // Top button; ApplySidebarMode later swaps its glyph, label and tooltip to match the
        // current mode.
        _sidebarBrand = MakeSidebarButton("‹", "Collapse · छोटा करें", 48);
        _sidebarBrand.Margin = new Padding(0);
        _sidebarBrand.ForeColor = Color.White;
        _sidebarBrand.Font = new Font("Segoe UI Semibold", 12F);
        // This click only flips between Expanded and Compact and never produces Hidden; Hidden
        // comes from zen mode, full-window screens or the floating toggle.
        _sidebarBrand.Click += (_, _) => SetSidebarMode(_sidebarPreference.Mode == SidebarDisplayMode.Expanded
            ? SidebarDisplayMode.Compact
            : SidebarDisplayMode.Expanded);
        _sidebarTips.SetToolTip(_sidebarBrand, "Collapse to icons · केवल चिन्ह दिखाएँ");
        flow.Controls.Add(_sidebarBrand);

        // The caption passed here is replaced on the next line by the localized search caption
        // with its Ctrl+K hint.
        _sidebarSearch = MakeSidebarButton("⌕", "Search · खोजें (Ctrl+K)", 46);
        _sidebarSearch.MenuLabel = UiLocalizer.Bilingual("Common_Search", "Navigation") + " (Ctrl+K)";
        _sidebarSearch.Font = new Font("Segoe UI Semibold", 11.5F);
        _sidebarSearch.Click += (_, _) => OpenCommandPalette();
        _sidebarTips.SetToolTip(_sidebarSearch, UiLocalizer.Bilingual("Common_Search", "Navigation") + " (Ctrl+K)");
        flow.Controls.Add(_sidebarSearch);

        // ── Quick access ── standalone screens (no group).
        AddSidebarSection("Quick Work · रोज़ का काम");
        // Each entry gets a key, a glyph, a bilingual caption, a permission key, the action to run
        // and the permission action it needs. Home opens the dashboard, Reports the reports hub
        // (no kind), and Stock Summary the stock report (StockValuation).
        AddSidebarItem(flow, "home", "⌂", "Home · होम", "Reports", () => Open<DashboardBlazorForm>(), PermissionAction.View);
        AddSidebarItem(flow, "counter", "▣", "POS · काउंटर", "SalesInvoice", () => OpenCounterBill(), PermissionAction.Create);
        AddSidebarItem(flow, "newsale", "▤", "Sale · बिक्री", "SalesInvoice", () => OpenNewSale(), PermissionAction.Create);
        AddSidebarItem(flow, "purchase", "🛒", "Purchase · खरीद", "PurchaseInvoice", () => OpenNewPurchase(), PermissionAction.Create);
        AddSidebarItem(flow, "expenses", "₹", "Expense · खर्च", "Vouchers", () => OpenExpenseVoucher(), PermissionAction.Create);
        AddSidebarItem(flow, "stocksummary", "▣", "Stock Summary · स्टॉक सारांश", "Reports", () => OpenReports(ReportKind.StockValuation), PermissionAction.View);
        AddSidebarItem(flow, "reports", "▤", "Reports · रिपोर्ट", "Reports", () => OpenReports(), PermissionAction.View);

        // ── Groups ──
        AddSidebarSection("Modules · विभाग");

        // A group returns an object whose Body receives its entries. Passing the group as the last
        // argument ties an entry to it, which lets the visibility pass below hide a group when
        // none of its items qualify.
        var sales = AddSidebarGroup("sales", "₹", "Sales & Money · बिक्री/पैसा");
        AddSidebarItem(sales.Body, "saleslist", "▤", "Sales List · बिक्री सूची", "SalesInvoice", () => OpenInvoices(InvoiceMode.Sales, "Sales List · बिक्री सूची"), PermissionAction.View, sales);
        AddSidebarItem(sales.Body, "salesreturn", "↩", "Sales Return · बिक्री वापसी", "SalesInvoice", () => OpenSalesReturn(), PermissionAction.Create, sales);
        AddSidebarItem(sales.Body, "returnlist", "↩", "Return List · वापसी सूची", "SalesInvoice", () => OpenInvoices(InvoiceMode.SalesReturn, "Return List · वापसी सूची"), PermissionAction.View, sales);
        AddSidebarItem(sales.Body, "moneyin", "₹", "Money In · पैसा आया", "Vouchers", () => OpenVoucher(VoucherPreset.Receipt), PermissionAction.Create, sales);
        AddSidebarItem(sales.Body, "moneyout", "₹", "Money Out · पैसा गया", "Vouchers", () => OpenVoucher(VoucherPreset.Payment), PermissionAction.Create, sales);
        AddSidebarItem(sales.Body, "vouchers", "▤", "Vouchers · वाउचर", "Vouchers", () => OpenVoucherRegister(VoucherPreset.Any, "Vouchers · वाउचर"), PermissionAction.View, sales);
        AddSidebarItem(sales.Body, "salesorder", "▤", "Sales Order / Quotation · ऑर्डर/कोटेशन", "SalesInvoice", () => OpenSalesOrderQuotation(), PermissionAction.Create, sales);
        AddSidebarItem(sales.Body, "pendingorders", "▤", "Orders & Quotations · ऑर्डर/कोटेशन", "SalesInvoice", () => OpenOpenOrQuotationLists(), PermissionAction.View, sales);

        var purchases = AddSidebarGroup("purchases", "🛒", "Purchases · खरीद");
        AddSidebarItem(purchases.Body, "purchaseorderlist", "📋", "Purchase Orders · खरीद ऑर्डर", "PurchaseInvoice", () => OpenPurchaseOrders(), PermissionAction.View, purchases);
        AddSidebarItem(purchases.Body, "bulkpurchase", "▦", "Bulk Purchase Entry · तेज़ खरीद", "PurchaseInvoice", () => OpenBulkPurchaseEntry(), PermissionAction.Create, purchases);
        AddSidebarItem(purchases.Body, "purchasereturn", "↩", "Purchase Return · खरीद वापसी", "PurchaseInvoice", () => OpenPurchaseReturn(), PermissionAction.Create, purchases);
        AddSidebarItem(purchases.Body, "purchaselist", "▤", "Purchase List · खरीद सूची", "PurchaseInvoice", () => OpenInvoices(InvoiceMode.Purchase, "Purchase List · खरीद सूची"), PermissionAction.View, purchases);
        AddSidebarItem(purchases.Body, "purchasereturnlist", "↩", "Purchase Return List · वापसी सूची", "PurchaseInvoice", () => OpenInvoices(InvoiceMode.PurchaseReturn, "Purchase Return List · वापसी सूची"), PermissionAction.View, purchases);
        AddSidebarItem(purchases.Body, "orderlist", "🛒", "What to Order · क्या मँगाएँ", "Reports", () => OpenReports(ReportKind.ReorderList), PermissionAction.View, purchases);

        var masters = AddSidebarGroup("masters", "●", "Parties · पार्टी / ग्राहक");
        AddSidebarItem(masters.Body, "parties", "●", "Parties Master · पार्टी मास्टर", "Parties", () => OpenParties(), PermissionAction.View, masters);
        AddSidebarItem(masters.Body, "bulkparties", "▦", "Bulk Party Entry · एक साथ पार्टियाँ", "Parties", () => OpenBulkPartyEntry(), PermissionAction.Create, masters);
        AddSidebarItem(masters.Body, "outstanding", "₹", "Outstanding · बकाया", "Reports", () => OpenReports(ReportKind.OutstandingReceivables), PermissionAction.View, masters);

        var stock = AddSidebarGroup("stock", "▣", "Stock");
        // The items caption follows the company's business type and falls back to Retail when no
        // company is open; the returned entry is treated as possibly null.
        var itemsButton = AddSidebarItem(stock.Body, "items", "▣", Labels.ItemsShort(_session.CurrentCompany?.BusinessType ?? BusinessType.Retail), "Items", () => OpenItemMaster(), PermissionAction.View, stock);
        _itemsNavBtn = itemsButton?.Button;   // kept for the shortcut hint + feature visibility
        AddSidebarItem(stock.Body, "bulkitems", "▦", "Bulk Item Entry · एक साथ माल जोड़ें", "Items", () => OpenBulkItemEntry(), PermissionAction.Create, stock);
        AddSidebarItem(stock.Body, "stockledger", "▣", "Stock Ledger · स्टॉक खाता", "Reports", () => OpenReports(ReportKind.StockLedger), PermissionAction.View, stock);
        AddSidebarItem(stock.Body, "stockadjust", "⚖", "Stock Adjustment · स्टॉक सुधार", "Items", () => OpenStockAdjustment(), PermissionAction.Edit, stock);
        AddSidebarItem(stock.Body, "stockcount", "▦", "Stock Entry & Count · स्टॉक एंट्री/गिनती", "Items", () => OpenStockCount(), PermissionAction.Edit, stock);
        // Production is offered only when MasterDataService reports that the firm is not a live
        // cloud firm.
        if (!Program.Services.GetRequiredService<MasterDataService>().IsLiveCloudFirm())
            AddSidebarItem(stock.Body, "production", "⚙", "Production · उत्पादन", "Items", () => OpenProduction(), PermissionAction.Edit, stock);
        // Expiry shows for pharmacies, and for any other business once AnyBatchTrackedItems
        // reports at least one batch-tracked item.
        if (_session.CurrentCompany?.BusinessType == BusinessType.Pharmacy || Program.Services.GetRequiredService<MasterDataService>().AnyBatchTrackedItems())
            AddSidebarItem(stock.Body, "expiry", "⌛", "Expiry", "Reports", () => OpenReports(ReportKind.ExpiryList), PermissionAction.View, stock);

        var accounts = AddSidebarGroup("accounts", "▤", "Accounts & GST · खाते/GST");
        // The Ledgers entry checks the AccountsReports key when the session holds it and otherwise
        // checks the Ledgers key, so a user without accounts-report rights can still reach it
        // through ledger rights.
        AddSidebarItem(accounts.Body, "accounts", "▤", "Ledgers · खाते", _session.Can("AccountsReports", PermissionAction.View) ? "AccountsReports" : "Ledgers", () => OpenLedgers(), PermissionAction.View, accounts);
        AddSidebarItem(accounts.Body, "daybook", "▦", "Day Book", "AccountsReports", () => OpenDayBook(), PermissionAction.View, accounts);
        AddSidebarItem(accounts.Body, "cashbook", "₹", "Cash Book · कैश बुक", "AccountsReports", () => OpenCashBook(), PermissionAction.View, accounts);
        AddSidebarItem(accounts.Body, "trialbalance", "⚖", "Trial Balance · तलपट", "AccountsReports", () => OpenTrialBalance(), PermissionAction.View, accounts);
        AddSidebarItem(accounts.Body, "pnl", "↗", "Profit & Loss · लाभ-हानि", "AccountsReports", () => OpenProfitLoss(), PermissionAction.View, accounts);
        AddSidebarItem(accounts.Body, "balancesheet", "▤", "Balance Sheet · बैलेंस शीट", "AccountsReports", () => OpenBalanceSheet(), PermissionAction.View, accounts);
        // These are two different flags: registered means the Regular scheme only, while enabled
        // also counts Composition. For example, a Composition firm gets gstEnabled true and
        // gstRegistered false, so it keeps GST Summary but loses ITC Reversal.
        bool gstRegistered = _session.CurrentCompany?.GstScheme == GstScheme.Regular;
        bool gstEnabled = _session.CurrentCompany?.GstScheme is GstScheme.Regular or GstScheme.Composition;
        var gstSummaryNav = AddSidebarItem(accounts.Body, "gstsummary", "▤", "GST Summary · GST सारांश", "AccountsReports", () => OpenGstSummary(), PermissionAction.View, accounts);
        var fileGstNav = AddSidebarItem(accounts.Body, "filegst", "↥", "File GST · GST भरें", "AccountsReports", () => OpenFileGst(), PermissionAction.View, accounts);
        var gstReconNav = AddSidebarItem(accounts.Body, "gstr2b", "⇄", "GSTR-2B Reconciliation", "AccountsReports", () => OpenGstReconciliation(), PermissionAction.View, accounts);
        var itcReversalNav = AddSidebarItem(accounts.Body, "itcreversal", "↩", "ITC Reversal · ITC वापसी", "AccountsReports", () => OpenItcReversal(), PermissionAction.View, accounts);
        // Composition taxpayers aren't ITC claimants — hide the empty menus
        // rather than leave screens that can't show anything.
        if (gstSummaryNav != null) gstSummaryNav.Button.Visible = gstEnabled;
        // File GST follows the filing identities that GstFilingIdentity returns, not the company's
        // own scheme; with no company, or with zero choices, the entry stays hidden.
        if (fileGstNav != null) fileGstNav.Button.Visible = _session.CurrentCompany != null && GstFilingIdentity.Choices(_session.CurrentCompany).Count > 0;
        // GSTR-2B is ITC-bearing — not for a Composition taxpayer.
        if (gstReconNav != null) gstReconNav.Button.Visible = _session.CurrentCompany != null && GstFilingIdentity.Choices(_session.CurrentCompany).Any(x => x.Scheme == GstScheme.Regular);
        // ITC Reversal follows the company's own scheme and shows for Regular only.
        if (itcReversalNav != null) itcReversalNav.Button.Visible = gstRegistered;
        AddSidebarItem(accounts.Body, "journal", "▤", "Journal Voucher · जर्नल", "Vouchers", () => OpenVoucher(VoucherPreset.Journal), PermissionAction.Create, accounts);

        var tools = AddSidebarGroup("tools", "⚙", "Settings");
        AddSidebarItem(tools.Body, "company", "▦", "Company Setup · कंपनी", "CompanySetup", () => OpenCompanySetup(), PermissionAction.View, tools);
        AddSidebarItem(tools.Body, "preferences", "P", "Application Preferences", "CompanySetup", () => OpenPreferences(), PermissionAction.View, tools);
        AddSidebarItem(tools.Body, "users", "●", "Users · यूज़र", "Users", () => OpenUsers(), PermissionAction.View, tools);
        AddSidebarItem(tools.Body, "permissions", "◇", "Permissions · अधिकार", "Users", () => OpenPermissions(), PermissionAction.View, tools);
        AddSidebarItem(tools.Body, "entrylists", "≡", "Item Entry Lists · माल की सूचियाँ", "Items", () => OpenItemEntryLists(), PermissionAction.View, tools);
        AddSidebarItem(tools.Body, "transactionmessages", "✉", "Transaction Messages · लेन-देन संदेश", "CompanySetup", () => OpenTransactionMessages(), PermissionAction.View, tools);

        var toolbox = AddSidebarGroup("toolbox", "🛠", "Tools · टूल्स");
        AddSidebarItem(toolbox.Body, "toolshub", "⚙", "Backup & Tools", "CompanySetup", () => OpenToolsHub(), PermissionAction.View, toolbox);
        AddSidebarItem(toolbox.Body, "migration", "⇪", "Move from old software", "CompanySetup", () => OpenTallyMigration(), PermissionAction.Edit, toolbox);
        AddSidebarItem(toolbox.Body, "plans", "₹", "Plans & Pricing", "CompanySetup", () => OpenPlans(), PermissionAction.View, toolbox);
        AddSidebarItem(toolbox.Body, "audit", "▤", "Audit Log · रिकॉर्ड", "Users", () => OpenAuditLog(), PermissionAction.View, toolbox);

        // Standalone utility — always last, no section group; tucked right after Tools.
        AddSidebarItem(flow, "support", "?", "Help & Support", "", () => OpenSupport());

        // The visibility decided so far, from the company and GST rules above, is recorded in
        // ContextVisible before ApplyFeatureVisibility runs, so these context rules are kept apart
        // from the feature pass.
        foreach (var item in _sidebarItems)
            item.ContextVisible = item.Button.Visible;
        ApplyFeatureVisibility();
        // A group stays visible only if at least one of its items passes ShouldShowFeatureItem, so
        // a group whose entries are all hidden disappears along with its header.
        foreach (var group in _sidebarGroups)
            group.Container.Visible = group.Items.Any(ShouldShowFeatureItem);

        // A 10-pixel strip on the right edge with a horizontal-resize cursor; dragging it changes
        // the expanded width.
        var resizeGrip = new Panel
        {
            Dock = DockStyle.Right,
            Width = 10,
            BackColor = SidebarGround,
            Cursor = Cursors.SizeWE
        };
        _sidebarResizeGrip = resizeGrip;
        _sidebarTips.SetToolTip(resizeGrip, "Drag to change menu width · चौड़ाई बदलने के लिए खींचें");
        // Draws short dashes down the middle of the grip every 14 pixels, starting at y=36.
        // Math.Max keeps the bound at least 36, so a short grip still gets one dash. For example,
        // a height of 200 gives dashes at 36, 50 and so on up to 162, and a height of 50 gives
        // only the dash at 36.
        resizeGrip.Paint += (_, ev) =>
        {
            int x = resizeGrip.Width / 2;
            using var pen = new Pen(Color.FromArgb(51, 65, 85));
            for (int y = 36; y <= Math.Max(36, resizeGrip.Height - 36); y += 14)
                ev.Graphics.DrawLine(pen, x - 1, y, x - 1, y + 5);
        };
        resizeGrip.MouseDown += (_, ev) => uiResizeStartWidth = _sidebarPreference.ExpandedWidth;
        // Only a left-button drag resizes. The mouse X inside the grip is added to the current
        // width, and SetExpandedSidebarWidth clamps the result to 240–360. When the clamp takes
        // effect, the preference holds the width the panel actually took. For example, width 350
        // with X 30 asks for 380 and lands at 360.
        resizeGrip.MouseMove += (s, ev) =>
        {
            if (ev.Button != MouseButtons.Left) return;
            int desired = _sidebar.Width + ev.X;
            SetExpandedSidebarWidth(desired);
            if (_sidebar.Width != desired)
                _sidebarPreference.ExpandedWidth = _sidebar.Width;
        };
        // The preference is saved only once, when the drag ends, rather than on every move, and
        // one more reflow picks up the final width.
        resizeGrip.MouseUp += (_, _) =>
        {
            SaveSidebarPreference();
            ScheduleActiveScreenReflow();
        };

        // The sidebar's content is a Blazor component hosted in WebView2 that shares the app's
        // service provider; it reaches this form through _sidebarBridge, which WireSidebarBridge
        // connects.
        _sidebarView = new BlazorWebView
        {
            Name = SidebarViewName,
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = Program.Services
        };
        _sidebarView.RootComponents.Add<Meltedex.Billing.UI.Blazor.SidebarMenu>(
            "#app",
            new Dictionary<string, object?> { ["Bridge"] = _sidebarBridge });
        WireSidebarBridge();
        // WebView2 finishes initializing asynchronously after construction, so ApplySidebarMode is
        // run again once the core is ready.
        _sidebarView.WebView.CoreWebView2InitializationCompleted += (_, _) => ApplySidebarMode();

        // The fill view is added before the right-docked grip. WinForms docks the last-added
        // control first, so the grip takes its 10 pixels on the right and the web view fills what
        // is left.
        sidebar.Controls.Add(_sidebarView);
        sidebar.Controls.Add(resizeGrip);
        // Any size change, including the width changes made by ApplySidebarMode, lays out the
        // children again and moves the floating toggle.
        sidebar.Resize += (_, _) => { LayoutSidebarChildren(); UpdateSidebarTogglePosition(); };
        return sidebar;
    }

    /// <summary>
    /// Only sets a flag; this call opens nothing by itself.
    /// </summary>
    public void OpenFirstRunBulkItemEntry() => _openBulkItemsOnFirstShow = true;

    /// <summary>
    /// Shared factory for the sidebar buttons: Text stays empty, the glyph and caption are set
    /// through MenuIcon and MenuLabel, and the caption is passed through SidebarCaption first.
    /// </summary>
    private SidebarMenuButton MakeSidebarButton(string icon, string label, int height)
    {
        var button = new SidebarMenuButton
        {
            Text = "",
            MenuIcon = icon,
            MenuLabel = SidebarCaption(label),
            Height = height,
            Margin = new Padding(0, 1, 0, 1),
            FlatStyle = FlatStyle.Flat,
            // Explicit muted-slate text: each Win32 ToolStrip renderer paints the
            // parent (sidebar) background and draws the text itself, and the
            // ctor only sets Text — so idle items showed the default black.
            ForeColor = Color.FromArgb(203, 213, 225),
            BackColor = UiKit.Sidebar,
            Font = new Font("Segoe UI", 10.5F),
            Cursor = Cursors.Hand,
            // The menu label is bilingual (English + Hindi) and contains an "&"
            // in many places ("PDF & Excel", "1 & 2"). WinForms treats "&" as a
            // keyboard mnemonic, which strips the prefix and underlines the next
            // letter — the source of the "&hePDF" / "1&2" glitches on the
            // QuickWork and Settings group headers. Disable mnemonics entirely;
            // the sidebar is navigated by mouse, not by Alt+letter shortcuts.
            UseMnemonic = false,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = UiKit.SidebarHover }
        };
        return button;
    }

    /// <summary>Floating toggle shown when the sidebar is hidden.</summary>
    private Button BuildSidebarToggle()
    {
        // Starts hidden with mnemonics off, like the sidebar buttons, so an ampersand in its text
        // is not turned into an underline.
        var button = new Button
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(10, 11, 0, 11),
            FlatStyle = FlatStyle.Flat,
            BackColor = SidebarGround,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10.5F),
            Text = "☰  Show menu",
            Tag = "EnglishOnly",
            Cursor = Cursors.Hand,
            TabStop = true,
            Visible = false,
            UseMnemonic = false,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(30, 46, 84) }
        };
        // From Hidden it opens Expanded, and from any other mode it collapses. It saves only when
        // neither a full-window screen nor zen mode is active, so a temporary hide never becomes
        // the stored preference.
        button.Click += (_, _) =>
        {
            var mode = _sidebarPreference.Mode == SidebarDisplayMode.Hidden
                ? SidebarDisplayMode.Expanded
                : SidebarDisplayMode.Compact;
            SetSidebarMode(mode, !_fullWindow && !_immersive);
        };
        return button;
    }

    /// <summary>
    /// Sets the mode, repaints, and optionally saves. When saving during full-window or zen mode,
    /// the chosen mode also becomes the one restored on exit, so leaving that mode keeps the user's
    /// pick.
    /// </summary>
    private void SetSidebarMode(SidebarDisplayMode mode, bool persist = true)
    {
        _sidebarPreference.Mode = mode;
        ApplySidebarMode();
        if (persist)
        {
            if (_fullWindow) _fullWindowPrevMode = mode;
            if (_immersive) _immersivePrevMode = mode;     // don't write the cleared chrome state back
            SaveSidebarPreference();
        }
    }

    /// <summary>Zen mode (Ctrl+M / F11): one keystroke hides the chrome (top bar +
    /// sidebar) so the counter/form gets the whole window; the same key brings it
    /// back. Displaying-only and reversible — nothing saves, and the user's own
    /// sidebar preference is restored on exit.</summary>
    private void SetImmersive(bool on)
    {
        // A repeated call with the same state returns here; otherwise a second call to turn it on
        // would record Hidden as the mode to return to, and the menu would not come back.
        if (on == _immersive) return;
        _immersive = on;
        if (on)
        {
            // The current mode, including Compact, is captured before hiding so that leaving zen
            // mode restores exactly that mode.
            _immersivePrevMode = _sidebarPreference.Mode;
            if (_topbar != null) _topbar.Visible = false;
            // persist false leaves the stored preference alone and also skips SetSidebarMode's
            // update of _immersivePrevMode.
            SetSidebarMode(SidebarDisplayMode.Hidden, persist: false);
        }
        else
        {
            if (_topbar != null) _topbar.Visible = true;
            SetSidebarMode(_immersivePrevMode, persist: false);
        }
    }

    // Screens that want the whole window: they type numbers and live beside the
    // customer/visitor, so the menu rail is clutter.
    private static bool WantsFullWindow(Type t) =>
        t == typeof(CounterBillBlazorForm) ||
        t == typeof(DetailedSaleBlazorForm) ||
        t == typeof(PurchaseInvoiceBlazorForm) ||
        t == typeof(ItemMasterBlazorForm);

    /// <summary>Give full-window screens all the room. The rail steps aside
    /// automatically and the preference that returns on exit is remembered.</summary>
    private void ApplyFullWindow(Type formType)
    {
        if (_immersive) return;     // zen mode owns the chrome while active
        // Full-window screen types hide the rail. Only the first such screen records the mode to
        // return to, so moving between two full-window screens keeps the user's mode from before
        // either of them.
        if (WantsFullWindow(formType))
        {
            if (!_fullWindow)
            {
                _fullWindowPrevMode = _sidebarPreference.Mode;
                _fullWindow = true;
            }
            // A rail that is already Hidden needs no repaint.
            if (_sidebarPreference.Mode != SidebarDisplayMode.Hidden)
                SetSidebarMode(SidebarDisplayMode.Hidden, persist: false);
        }
        else if (_fullWindow)
        {
            // Leaving for a normal screen restores the recorded mode without saving.
            _fullWindow = false;
            SetSidebarMode(_fullWindowPrevMode, persist: false);
        }
    }

    /// <summary>"Show menu" pressed from a full-window screen: reveal the rail
    /// while staying where you are. Navigating away goes back to the window.</summary>
    private void ExitFullWindow()
    {
        // Acts only while a full-window screen has the rail hidden.
        if (!_fullWindow || _sidebarPreference.Mode != SidebarDisplayMode.Hidden) return;
        // If the recorded mode was Hidden as well, Expanded is used, because restoring Hidden
        // would show nothing. _fullWindow stays true, so the next full-window screen hides the
        // rail again, and a normal screen restores the recorded mode.
        var mode = _fullWindowPrevMode == SidebarDisplayMode.Hidden
            ? SidebarDisplayMode.Expanded
            : _fullWindowPrevMode;
        SetSidebarMode(mode, persist: false);
    }

    private void ApplySidebarMode()
    {
        // Returns early until BuildAdaptiveSidebar has set _sidebar.
        if (_sidebar == null)
            return;

        var mode = _sidebarPreference.Mode;
        if (mode == SidebarDisplayMode.Hidden)
        {
            // Hidden sets the width to 0 as well as hiding the panel, so the sidebar takes up no
            // space.
            _sidebar.Width = 0;
            _sidebar.Visible = false;
        }
        else
        {
            _sidebar.Visible = true;
            // Compact uses a fixed 70-pixel rail; only Expanded uses the width the user dragged.
            _sidebar.Width = mode == SidebarDisplayMode.Expanded
                ? _sidebarPreference.ExpandedWidth
                : 70;
        }

        bool expanded = mode == SidebarDisplayMode.Expanded;
        if (_sidebarFlow != null)
            _sidebarFlow.Padding = expanded ? new Padding(8, 10, 8, 10) : new Padding(5, 10, 5, 10);
        if (_sidebarBrand != null)
        {
            // When collapsed, the top button shows its short glyph with no label, and its tooltip
            // changes to describe what the next click will do.
            _sidebarBrand.MenuIcon = expanded ? "‹" : "TB";
            _sidebarBrand.MenuLabel = expanded ? UiLocalizer.Bilingual("Nav_Collapse", "Navigation") : "";
            _sidebarBrand.Compact = !expanded;
            _sidebarBrand.Invalidate();
            _sidebarTips.SetToolTip(_sidebarBrand, expanded ? "Collapse to icons · केवल चिन्ह दिखाएँ" : "Open full menu · पूरा मेनू खोलें");
        }
        if (_sidebarSearch != null)
        {
            // The search caption is fetched again on every apply and keeps its Ctrl+K hint in both
            // modes.
            _sidebarSearch.MenuLabel = UiLocalizer.Bilingual("Common_Search", "Navigation") + " (Ctrl+K)";
            _sidebarSearch.Compact = !expanded;
            _sidebarSearch.Invalidate();
        }
        // Section headings and the resize grip show only when expanded, so the collapsed rail has
        // no grip to drag.
        foreach (var label in _sidebarSectionLabels)
            label.Visible = expanded;
        if (_sidebarResizeGrip != null)
            _sidebarResizeGrip.Visible = expanded;
        // Every item's caption is passed through SidebarCaption again and its Compact flag set;
        // Invalidate makes the custom-drawn button repaint in the new state.
        foreach (var item in _sidebarItems)
        {
            item.Button.MenuIcon = item.Icon;
            item.Button.MenuLabel = SidebarCaption(item.Label);
            item.Button.Compact = !expanded;
            item.Button.Invalidate();
        }
        foreach (var group in _sidebarGroups)
        {
            group.Header.MenuIcon = group.Icon;
            group.Header.MenuLabel = SidebarCaption(group.Label);
            group.Header.Compact = !expanded;
            group.Header.ChevronExpanded = group.Expanded;
            group.Header.Invalidate();
            // Group visibility is worked out again here. A body shows only when the rail is
            // expanded, the group is open and the group has a visible item, so in Compact mode
            // every body is hidden.
            group.Container.Visible = group.Items.Any(ShouldShowFeatureItem);
            group.Body.Visible = expanded && group.Expanded && group.Container.Visible;
        }

        // Children are laid out before the selection colours and the toggle position are updated,
        // then the form itself is laid out, and finally one reflow of the active screen is queued.
        LayoutSidebarChildren();
        RefreshSidebarSelectionColors();         // contrasted colours for the new background mode
        UpdateSidebarTogglePosition();
        PerformLayout();
        ScheduleActiveScreenReflow();
    }

    /// <summary>
    /// A lighter version of ApplySidebarMode that only changes the width. In Compact or Hidden
    /// mode the stored width changes but the panel keeps its current size.
    /// </summary>
    private void ApplyExpandedSidebarWidth()
    {
        if (_sidebarPreference.Mode == SidebarDisplayMode.Expanded && _sidebar != null)
            _sidebar.Width = _sidebarPreference.ExpandedWidth;
        LayoutSidebarChildren();
        UpdateSidebarTogglePosition();
        PerformLayout();
        ScheduleActiveScreenReflow();
    }

    private void SetExpandedSidebarWidth(int width)
    {
        // The width is clamped to 240–360, and an unchanged value returns early, which skips the
        // layout work when the drag asks for the same width again.
        width = Math.Clamp(width, 240, 360);
        if (_sidebarPreference.ExpandedWidth == width) return;
        _sidebarPreference.ExpandedWidth = width;
        ApplyExpandedSidebarWidth();
    }

    private void ScheduleActiveScreenReflow()
    {
        // Merges bursts of calls into one posted layout pass: the flag stays set until the posted
        // delegate runs, so calls in between return here. Without a handle BeginInvoke cannot
        // post, so the call is dropped.
        if (_activeScreenReflowQueued || IsDisposed || !IsHandleCreated)
            return;

        _activeScreenReflowQueued = true;
        BeginInvoke(new Action(() =>
        {
            _activeScreenReflowQueued = false;
            if (IsDisposed) return;
            // Lays out the content panel, then the current screen, then each BlazorWebView below
            // the current screen, or below the content panel when no screen is open.
            _content.PerformLayout();
            _current?.PerformLayout();

            foreach (var host in Descendants(_current ?? (Control)_content).OfType<BlazorWebView>())
            {
                host.PerformLayout();
                // Only web views whose WebView2 core exists get the resize script; the returned
                // task is discarded, and the method swallows its own errors.
                if (host.WebView.CoreWebView2 != null)
                    _ = NotifyResponsiveResizeAsync(host);
            }
            _activeScreenReflowCount++;
        }));
    }

    /// <summary>
    /// Runs script in the page that fires a window resize event, so responsive layouts recalculate,
    /// and calls dalrovioView.apply when that object exists. The core is checked again because it can
    /// be gone by the time this runs, and any exception from the script call is swallowed.
    /// </summary>
    private static async Task NotifyResponsiveResizeAsync(BlazorWebView host)
    {
        try
        {
            var core = host.WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'));" +
                "if(window.dalrovioView)window.dalrovioView.apply();");
        }
        catch { }
    }
}
