/*
 * Puts the main window together and keeps its status pills current. The constructor takes the
 * session, tour, messaging, bill-reader, cloud-sync and update services from the container, loads
 * the user's sidebar preference, builds the sidebar, the top bar and the content panel, and hooks
 * the service events the other pieces handle. Shown starts the timers: the first screen opens on
 * the next message-pump turn, the licence and WhatsApp pills refresh on a schedule, and the update
 * check runs in the background. The sidebar builders record each entry with its permission, and
 * every Open* method names the form its entry shows and hands it to Open.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Tools;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.UI.Forms;

public partial class MainForm : Form
{
    private const string SidebarViewName = "ShellSidebar";
    /// <summary>The firm name keeps at least this width before a pill gives up its words.</summary>
    private const int FirmNameMinimumWidth = 180;

    private IServiceProvider Sp { get; }
    /// <summary>Whether the sidebar offers every screen or only the everyday ones, as the user chose.</summary>
    private NavigationFeatureMode EffectiveFeatureMode => _sidebarPreference.FeatureMode;
    private readonly AppSession _session;
    private readonly CoachRunner _coach;
    private readonly WhatsAppMessagingService _messaging;
    private readonly PurchaseBillBackgroundReader _billReader;
    private readonly CloudSyncStatusService? _cloudSyncStatus;
    private DesktopUpdateService? _updates;
    private WhatsAppBridgeStatus _messageStatus;
    private SidebarPreference _sidebarPreference;

    // The content panel and the screen it hosts.
    private readonly Panel _content;
    private Form? _current;
    private bool _lastOpenSucceeded;

    // The sidebar: the native rows keep the menu's state, the web view draws it.
    private readonly List<SidebarNavItem> _sidebarItems = [];
    private readonly List<SidebarGroup> _sidebarGroups = [];
    private readonly List<Label> _sidebarSectionLabels = [];
    private readonly SidebarBridge _sidebarBridge = new();
    private readonly ToolTip _sidebarTips = new();
    private Panel _sidebar = null!;
    private FlowLayoutPanel? _sidebarFlow;
    private SidebarMenuButton? _sidebarBrand;
    private SidebarMenuButton? _sidebarSearch;
    private Panel? _sidebarResizeGrip;
    private BlazorWebView? _sidebarView;
    private Button? _sidebarToggle;
    private Button? _selectedNav;
    private Button? _itemsNavBtn;
    private int uiResizeStartWidth;
    private bool _fullWindow;
    private SidebarDisplayMode _fullWindowPrevMode;
    private bool _immersive;
    private SidebarDisplayMode _immersivePrevMode;
    private bool _activeScreenReflowQueued;
    private int _activeScreenReflowCount;
    private readonly Dictionary<Control, float> _shellBaseFontSizes = [];

    // The guided tour's pointer on a sidebar row.
    private SidebarMenuButton? _coachHighlighted;
    private System.Windows.Forms.Timer? _coachPulse;
    private bool _coachPulseOn;

    // The top bar and its pills.
    private Panel? _topbar;
    private TableLayoutPanel? _topbarLeft;
    private readonly ToolTip _topbarTips = new();
    private Label? _companyLabel;
    private Label? _firmChip;
    private UserChip? _userLabel;
    private Label? _globalSearchHint;
    private Panel? _askHost;
    private TopBarPill? _askButton;
    private AskDalrovioPaletteBlazorForm? _askPanel;
    private Panel? _updateHost;
    private TopBarPill? _updateButton;
    private Panel? _messageStatusHost;
    private TopBarPill? _messageStatusButton;
    private Panel? _licenseStatusHost;
    private TopBarPill? _licenseStatusButton;
    private Panel? _cloudSyncHost;
    private TopBarPill? _cloudSyncButton;
    private Panel? _attentionHost;
    private TopBarPill? _attentionButton;

    // Timers and the flags of the close and lock paths.
    private System.Windows.Forms.Timer? _startupScreenTimer;
    private System.Windows.Forms.Timer? _startupForegroundTimer;
    private System.Windows.Forms.Timer? _messageStatusTimer;
    private System.Windows.Forms.Timer? _licenseStatusTimer;
    private System.Windows.Forms.Timer? _attentionPulse;
    private bool _licenseStatusRefreshBusy;
    private bool _skipCloseDirtyPrompt;
    private bool _locked;
    private bool _openBulkItemsOnFirstShow;

    /// <summary>True when the user chose to close and install a downloaded update.</summary>
    public bool RestartForUpdate { get; private set; }

    /// <summary>True when Windows itself closed the window (shutdown or Task Manager).</summary>
    public bool ClosedByWindows { get; private set; }

    public MainForm(IServiceProvider services)
    {
        Sp = services;
        _session = services.GetRequiredService<AppSession>();
        _coach = services.GetRequiredService<CoachRunner>();
        _messaging = services.GetRequiredService<WhatsAppMessagingService>();
        _billReader = services.GetRequiredService<PurchaseBillBackgroundReader>();
        _cloudSyncStatus = services.GetService<CloudSyncStatusService>();
        _messageStatus = _messaging.LastKnownConnectionStatus
            ?? new WhatsAppBridgeStatus(WhatsAppConnectionState.Disconnected);
        _sidebarPreference = SidebarPreferenceStore.Load(_session.CurrentUser?.Username);

        Text = "Meltedex Billing";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1024, 640);
        BackColor = Color.White;

        _content = new Panel { Dock = DockStyle.Fill, BackColor = DesktopThemeBridge.PageGround };
        _sidebarToggle = BuildSidebarToggle();
        var sidebar = BuildAdaptiveSidebar();
        var topbar = BuildTopBar();
        // Docking runs from the last control added: the sidebar takes the full height on the left,
        // the top bar the top of what is left, and the content the rest.
        Controls.Add(_content);
        Controls.Add(topbar);
        Controls.Add(sidebar);
        _content.SizeChanged += OnShellLayoutChanged;

        _coach.Changed += OnCoachChanged;
        _messaging.ConnectionStatusChanged += OnMessageConnectionStatusChanged;
        if (_cloudSyncStatus is not null) _cloudSyncStatus.Changed += OnCloudSyncChanged;
        if (_updates is not null) _updates.Changed += OnUpdateChanged;
        _billReader.BillRead += OnBackgroundBillRead;
        FormClosing += OnMainFormClosing;
        FormClosed += OnMainFormClosed;
        FormClosed += OnClosedUnhookBillReader;
        Shown += (_, _) => OnShellShown();

        ApplyShellTextSize();
        ApplyShellAccent();
        ApplySidebarMode();
    }

    /// <summary>
    /// Starts what needs a window on screen: the first screen, the foreground claim, the licence
    /// and message refreshes and the background update check.
    /// </summary>
    private void OnShellShown()
    {
        // The first screen opens after this event returns, so the shell paints first.
        _startupScreenTimer = new System.Windows.Forms.Timer { Interval = 1 };
        _startupScreenTimer.Tick += (_, _) =>
        {
            _startupScreenTimer?.Stop();
            if (_openBulkItemsOnFirstShow)
            {
                OpenBulkItemEntry();
                if (_lastOpenSucceeded) { SelectSidebarKey("bulkitems"); return; }
            }
            Open<DashboardBlazorForm>();
            if (_lastOpenSucceeded) SelectSidebarKey("home");
        };
        _startupScreenTimer.Start();

        // The login dialog has just closed, so the shell asks for the foreground once it is up.
        _startupForegroundTimer = new System.Windows.Forms.Timer { Interval = 300 };
        _startupForegroundTimer.Tick += (_, _) =>
        {
            _startupForegroundTimer?.Stop();
            if (!IsDisposed) UiKit.ClaimForeground(this);
        };
        _startupForegroundTimer.Start();

        StartLicenseStatusMonitoring();

        // The connector reports only when asked, so the pill asks once a minute.
        _messageStatusTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        _messageStatusTimer.Tick += async (_, _) => await RefreshMessageStatusAsync();
        _messageStatusTimer.Start();
        _ = RefreshMessageStatusAsync();

        if (_cloudSyncStatus is not null) OnCloudSyncChanged(_cloudSyncStatus.Current);
        if (_updates is not null)
        {
            OnUpdateChanged(_updates.State);
            _updates.StartBackground(TimeSpan.FromMinutes(2), DesktopUpdateService.CheckInterval);
        }
    }

    private async Task RefreshMessageStatusAsync()
    {
        // The status comes back through ConnectionStatusChanged, which repaints the pill.
        try { await _messaging.ConnectionStatusAsync(); }
        catch (Exception ex) { UiErrorReporter.Log(ex, "Check the WhatsApp connection"); }
    }

    // ── Sidebar builders ─────────────────────────────────────────────

    /// <summary>A heading over the rows that follow it; shown only while the rail is expanded.</summary>
    private void AddSidebarSection(string caption)
    {
        var label = new Label
        {
            Text = SidebarCaption(caption),
            AutoSize = false,
            Height = 28,
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI Semibold", 8.5F),
            TextAlign = System.Drawing.ContentAlignment.BottomLeft,
            Margin = new Padding(4, 10, 0, 2),
            UseMnemonic = false,
        };
        _sidebarSectionLabels.Add(label);
        _sidebarFlow!.Controls.Add(label);
    }

    /// <summary>
    /// A module heading with its rows in Body. The group opens when the saved preference names it,
    /// and a click on its heading opens it and closes the others.
    /// </summary>
    private SidebarGroup AddSidebarGroup(string key, string icon, string label)
    {
        var container = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = UiKit.Sidebar,
        };
        var header = MakeSidebarButton(icon, label, 44);
        header.ShowChevron = true;
        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(12, 0, 12, 0),
            BackColor = UiKit.Sidebar,
        };
        container.Controls.Add(header);
        container.Controls.Add(body);
        var group = new SidebarGroup
        {
            Key = key,
            Icon = icon,
            Label = label,
            Container = container,
            Header = header,
            Body = body,
            Expanded = string.Equals(_sidebarPreference.ExpandedGroup, key, StringComparison.OrdinalIgnoreCase),
        };
        header.Click += (_, _) => ExpandSidebarGroup(group, collapseIfAlreadyOpen: true);
        _sidebarTips.SetToolTip(header, SidebarCaption(label));
        _sidebarGroups.Add(group);
        _sidebarFlow!.Controls.Add(container);
        return group;
    }

    /// <summary>
    /// One menu row. A row the signed-in user may not use is not added and null comes back; an
    /// empty permission key means everyone may use it.
    /// </summary>
    private SidebarNavItem? AddSidebarItem(Control parent, string key, string icon, string label,
        string permissionKey, Action open, PermissionAction action = PermissionAction.View,
        SidebarGroup? group = null)
    {
        if (permissionKey.Length > 0 && !_session.Can(permissionKey, action)) return null;
        var button = MakeSidebarButton(icon, label, 40);
        var item = new SidebarNavItem
        {
            Key = key,
            Open = open,
            Icon = icon,
            Label = label,
            Button = button,
            Group = group,
        };
        button.Click += (_, _) => ActivateSidebarItem(item);
        _sidebarTips.SetToolTip(button, SidebarCaption(label));
        _sidebarItems.Add(item);
        group?.Items.Add(item);
        parent.Controls.Add(button);
        return item;
    }

    // ── The screens the sidebar opens ─────────────────────────────────

    /// <summary>A report entry: no kind opens the reports hub.</summary>
    private void OpenReports(ReportKind? kind = null) => Open(kind switch
    {
        ReportKind.StockValuation => typeof(StockSummaryBlazorForm),
        ReportKind.StockLedger => typeof(StockLedgerBlazorForm),
        ReportKind.ReorderList => typeof(PurchasePlanBlazorForm),
        ReportKind.OutstandingReceivables => typeof(OutstandingBlazorForm),
        ReportKind.ExpiryList => typeof(ExpiryReportBlazorForm),
        _ => typeof(ReportsBlazorForm),
    });

    private void OpenCounterBill() => Open<CounterBillBlazorForm>();
    private void OpenNewSale() => Open<DetailedSaleBlazorForm>();
    private void OpenNewPurchase() => Open<PurchaseInvoiceBlazorForm>();
    private void OpenExpenseVoucher() => Open<ExpenseBlazorForm>();

    /// <summary>A bill list, titled with the caption of the entry that asked for it.</summary>
    private void OpenInvoices(InvoiceMode mode, string caption) => Open(mode switch
    {
        InvoiceMode.SalesReturn => typeof(CreditNoteListBlazorForm),
        InvoiceMode.Purchase => typeof(PurchaseListBlazorForm),
        InvoiceMode.PurchaseReturn => typeof(DebitNoteListBlazorForm),
        _ => typeof(SalesListBlazorForm),
    }, form => form.Text = caption);

    private void OpenSalesReturn() => Open<SalesReturnBlazorForm>();

    private void OpenVoucher(VoucherPreset preset) => Open(preset switch
    {
        VoucherPreset.Receipt => typeof(MoneyInBlazorForm),
        VoucherPreset.Payment => typeof(PaymentVoucherBlazorForm),
        VoucherPreset.Journal => typeof(JournalVoucherBlazorForm),
        _ => typeof(VoucherListBlazorForm),
    });

    /// <summary>The voucher register lists every kind; it opens titled with the entry's caption.</summary>
    private void OpenVoucherRegister(VoucherPreset preset, string caption)
    {
        if (preset != VoucherPreset.Any) { OpenVoucher(preset); return; }
        Open(typeof(VoucherListBlazorForm), form => form.Text = caption);
    }

    private void OpenSalesOrderQuotation() => Open<SalesOrderBlazorForm>();
    private void OpenOpenOrQuotationLists() => Open<PendingOrdersBlazorForm>();
    private void OpenPurchaseOrders() => Open<PurchaseOrderListBlazorForm>();
    private void OpenBulkPurchaseEntry() => Open<BulkPurchaseEntryBlazorForm>();
    private void OpenPurchaseReturn() => Open<PurchaseReturnBlazorForm>();
    private void OpenParties() => Open<PartyMasterBlazorForm>();
    private void OpenBulkPartyEntry() => Open<BulkPartyEntryBlazorForm>();
    private void OpenItemMaster() => Open<ItemMasterBlazorForm>();
    private void OpenBulkItemEntry() => Open<BulkItemEntryBlazorForm>();
    private void OpenStockAdjustment() => Open<StockAdjustBlazorForm>();
    private void OpenStockCount() => Open<StockCountBlazorForm>();
    private void OpenProduction() => Open<ProductionBlazorForm>();
    private void OpenLedgers() => Open<AccountStatementBlazorForm>();
    private void OpenDayBook() => Open<DayBookBlazorForm>();
    private void OpenTrialBalance() => Open<TrialBalanceBlazorForm>();
    private void OpenProfitLoss() => Open<ProfitLossBlazorForm>();
    private void OpenBalanceSheet() => Open<BalanceSheetBlazorForm>();
    private void OpenGstSummary() => Open<GstSummaryBlazorForm>();
    private void OpenFileGst() => Open<FileGstBlazorForm>();
    private void OpenGstReconciliation() => Open<Gstr2bReconciliationBlazorForm>();
    private void OpenItcReversal() => Open<ItcReversalRegisterBlazorForm>();
    private void OpenCompanySetup() => Open<CompanySetupBlazorForm>();
    private void OpenPreferences() => Open<ApplicationPreferencesBlazorForm>();
    private void OpenUsers() => Open<UserManagementBlazorForm>();
    private void OpenPermissions() => Open<PermissionsBlazorForm>();
    private void OpenItemEntryLists() => Open<ItemEntryListsBlazorForm>();
    private void OpenTransactionMessages() => Open<WhatsAppSettingsBlazorForm>();
    private void OpenToolsHub() => Open<ToolsBlazorForm>();
    private void OpenTallyMigration() => Open<MigrationChecklistBlazorForm>();
    private void OpenPlans() => Open<PlansPricingBlazorForm>();
    private void OpenAuditLog() => Open<AuditLogBlazorForm>();
    private void OpenSupport() => Open<HelpSupportBlazorForm>();

    // ── Top-bar pills ─────────────────────────────────────────────────

    /// <summary>
    /// Runs a sidebar page's request after the page's own event has returned, so a screen it opens
    /// never starts inside the page's dispatch.
    /// </summary>
    private void InUiThread(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(action);
    }

    /// <summary>Opens the "Ask Meltedex" panel, or closes it when it is open.</summary>
    internal void ToggleAskPanel()
    {
        if (_askPanel is { IsDisposed: false } open) { open.Close(); return; }
        OpenAskPanel();
    }

    /// <summary>Keeps the ask panel on the right, under the top bar, at most a third of the window wide.</summary>
    private void PositionAskPanel(object? sender, EventArgs e)
    {
        if (_askPanel is not { IsDisposed: false } panel) return;
        int top = (_topbar?.Visible == true ? _topbar.Height : 0) + 8;
        int width = Math.Clamp(ClientSize.Width / 3, 380, 520);
        panel.Bounds = new Rectangle(ClientSize.Width - width - 16, top, width, Math.Max(200, ClientSize.Height - top - 16));
        panel.BringToFront();
    }

    /// <summary>
    /// Paints the WhatsApp pill from the connector's state. The pill takes the width its words
    /// need, or only its dot when the other pills leave the firm name too little room.
    /// </summary>
    private void ApplyMessageStatusChrome(WhatsAppBridgeStatus status)
    {
        _messageStatus = status;
        if (_messageStatusButton is null || _messageStatusHost is null || IsDisposed) return;
        var (back, fore, border) = status.State switch
        {
            WhatsAppConnectionState.Connected => (Color.FromArgb(236, 253, 245), Color.FromArgb(4, 120, 87), Color.FromArgb(167, 243, 208)),
            WhatsAppConnectionState.Connecting or WhatsAppConnectionState.NeedsQrScan
                => (Color.FromArgb(255, 251, 235), Color.FromArgb(180, 83, 9), Color.FromArgb(253, 230, 138)),
            _ => (Color.FromArgb(254, 242, 242), Color.FromArgb(185, 28, 28), Color.FromArgb(254, 202, 202)),
        };
        _messageStatusButton.BackColor = back;
        _messageStatusButton.ForeColor = fore;
        _messageStatusButton.FlatAppearance.BorderColor = border;
        _messageStatusButton.Text = "WhatsApp";
        _topbarTips.SetToolTip(_messageStatusButton, status.Detail);
        int words = _messageStatusButton.PreferredPillWidth() + _messageStatusHost.Padding.Horizontal;
        if (_topbar is not null)
        {
            int others = _topbar.Controls.Cast<Control>().Where(IsRightDockedBesideMessagesAndUpdate).Sum(c => c.Width)
                + (_updateHost?.Visible == true ? _updateHost.Width : 0);
            if (_topbar.ClientSize.Width - others - words < FirmNameMinimumWidth)
            {
                _messageStatusButton.Text = "";
                words = _messageStatusButton.PreferredPillWidth() + _messageStatusHost.Padding.Horizontal;
            }
        }
        _messageStatusHost.Width = words;
    }

    /// <summary>Sends again, once connected, the messages of the last day that did not go out.</summary>
    private async Task RetryRecentMessagesAsync()
    {
        try { await _messaging.DispatchRecentDueAsync(TimeSpan.FromDays(1)); }
        catch (Exception ex) { UiErrorReporter.Log(ex, "Send the waiting WhatsApp messages"); }
    }

    /// <summary>
    /// The licence pill shows only when there is something to act on: a read-only or blocked
    /// licence, a provisional start, or a licence inside its reminder window.
    /// </summary>
    private void ApplyLicenseStatusChrome(LicenseAccessStatus status)
    {
        if (_licenseStatusButton is null || _licenseStatusHost is null || IsDisposed) return;
        string? words = status.Mode switch
        {
            LicenseAccessMode.Blocked => "Licence ended · Renew",
            LicenseAccessMode.ReadOnlyGrace => "Read-only · Renew",
            LicenseAccessMode.New => "Licence pending",
            _ when status.ShouldRemind => status.DaysRemaining <= 0
                ? "Licence ends today"
                : $"Licence: {status.DaysRemaining} day{(status.DaysRemaining == 1 ? "" : "s")} left",
            _ => null,
        };
        _licenseStatusHost.Visible = words is not null;
        if (words is null) return;
        _licenseStatusButton.Text = words;
        _licenseStatusHost.Width = _licenseStatusButton.PreferredPillWidth() + _licenseStatusHost.Padding.Horizontal;
        _topbarTips.SetToolTip(_licenseStatusButton, status.Error ?? (status.ExpiresOn is { } ends
            ? "Licence valid till " + ends.ToString("dd MMM yyyy") + ". Click to renew."
            : "Click to renew the licence."));
    }

    /// <summary>
    /// Shows the pill for urgent dashboard actions the top bar does not already signal, and pulses
    /// it while any are open.
    /// </summary>
    private void RefreshAttentionPill()
    {
        if (_attentionHost is null || _attentionButton is null || IsDisposed) return;
        IReadOnlyList<ActionItem> urgent;
        try
        {
            var actions = Sp.GetRequiredService<NotificationService>().Actions();
            urgent = ActionAttention.NeedsPill(actions)
                ? ActionAttention.Urgent(actions).Where(x => !x.HasTopBarSignal).ToList()
                : [];
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex, "Check what needs attention");
            return;
        }
        _attentionHost.Visible = urgent.Count > 0;
        if (urgent.Count == 0)
        {
            _attentionPulse?.Stop();
            _attentionButton.BackColor = AttentionBack;
            return;
        }
        _attentionButton.Text = urgent.Count == 1 ? "⚠ 1 needs you" : $"⚠ {urgent.Count} need you";
        _topbarTips.SetToolTip(_attentionButton, string.Join("\n", urgent.Select(x => x.Text)));
        _attentionHost.Width = _attentionButton.PreferredPillWidth() + _attentionHost.Padding.Horizontal;
        if (_attentionPulse is null)
        {
            _attentionPulse = new System.Windows.Forms.Timer { Interval = 900 };
            _attentionPulse.Tick += (_, _) =>
            {
                if (_attentionButton is null || _attentionButton.IsDisposed) return;
                _attentionButton.BackColor = _attentionButton.BackColor == AttentionBack ? AttentionPulseBack : AttentionBack;
            };
        }
        _attentionPulse.Start();
    }

    /// <summary>One urgent action opens where it is fixed; several open the dashboard that lists them.</summary>
    private void OpenAttentionWorkspace()
    {
        try
        {
            var urgent = ActionAttention.Urgent(Sp.GetRequiredService<NotificationService>().Actions())
                .Where(x => !x.HasTopBarSignal).ToList();
            if (urgent.Count == 1 && urgent[0].NavKey is { Length: > 0 } key && key != "none")
            {
                DrillDown(key);
                return;
            }
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex, "Open what needs attention");
        }
        Open<DashboardBlazorForm>();
        if (_lastOpenSucceeded) SelectSidebarKey("home");
    }

    /// <summary>A short window with the state of the cloud copy of this firm.</summary>
    private void ShowCloudSyncStatus()
    {
        var sync = _cloudSyncStatus?.Current ?? CloudSyncStatus.Empty;
        string detail =
            sync.PausedForSignIn ? "Sending to Meltedex Cloud is paused until someone signs in again. Open Tools > Cloud Account to sign in."
            : sync.InboundFailureCode is not null ? "Receiving from Meltedex Cloud stopped: " + (sync.InboundFailureDetail ?? sync.InboundFailureCode)
            : sync.Conflicted + sync.Failed > 0 ? $"{sync.Conflicted + sync.Failed} entries were not accepted by the cloud. Open Tools > Cloud Account to see them."
            : sync.Unreachable ? "The cloud cannot be reached just now. Everything is saved on this PC and is sent when the internet returns."
            : sync.Outstanding > 0 ? $"{sync.Outstanding} entries are waiting to be sent."
            : "Everything on this PC has been sent to Meltedex Cloud.";
        if (sync.LastSuccessfulContactUtc is { } last)
            detail += "\n\nLast contact: " + last.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt");
        ShowCloudSyncStatus("Cloud Sync · क्लाउड सिंक", detail);
    }

    private void ShowCloudSyncStatus(string title, string? detail) =>
        MessageBox.Show(this, detail ?? "", title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Cloud reports come from the sync threads; the pill is repainted on the UI thread.</summary>
    private void OnCloudSyncChanged(CloudSyncStatus sync) => RunOnUiThread(() =>
    {
        if (IsDisposed || _cloudSyncHost is null || _cloudSyncButton is null) return;
        // A PC with no cloud credentials has no cloud copy to report on.
        _cloudSyncHost.Visible = !sync.NoCredentials && (sync.LastSuccessfulContactUtc is not null
            || sync.Outstanding > 0 || sync.NeedsAttention || sync.RunActive);
        if (!_cloudSyncHost.Visible) return;
        bool bad = sync.NeedsAttention;
        _cloudSyncButton.Text = sync.PausedForSignIn ? "☁ Sign in"
            : bad ? "☁ Sync problem"
            : sync.Outstanding > 0 ? $"☁ {sync.Outstanding} to send"
            : sync.Unreachable ? "☁ Offline"
            : "☁ Synced";
        _cloudSyncButton.BackColor = bad ? Color.FromArgb(254, 242, 242) : Color.FromArgb(240, 249, 255);
        _cloudSyncButton.ForeColor = bad ? Color.FromArgb(185, 28, 28) : Color.FromArgb(3, 105, 161);
        _cloudSyncButton.FlatAppearance.BorderColor = bad ? Color.FromArgb(254, 202, 202) : Color.FromArgb(186, 230, 253);
        _cloudSyncHost.Width = _cloudSyncButton.PreferredPillWidth() + _cloudSyncHost.Padding.Horizontal;
    });

    /// <summary>
    /// The update pill shows while an update downloads, once it is ready, and after a failure. It
    /// takes the width of its words, capped by the room the other pills leave.
    /// </summary>
    private void OnUpdateChanged(DesktopUpdateState state) => RunOnUiThread(() =>
    {
        if (IsDisposed || _updateHost is null || _updateButton is null) return;
        string? words = state.Stage switch
        {
            DesktopUpdateStage.Downloading => $"Downloading update {state.Percent}%",
            DesktopUpdateStage.Ready => "⟳ Update ready · Restart",
            DesktopUpdateStage.Failed => "Update failed · Retry",
            _ => null,
        };
        _updateHost.Visible = words is not null;
        if (words is null) return;
        _updateButton.Text = words;
        _updateButton.Enabled = state.Stage != DesktopUpdateStage.Downloading;
        _updateButton.BackColor = state.Stage == DesktopUpdateStage.Failed ? Color.FromArgb(254, 242, 242) : Color.FromArgb(238, 242, 255);
        _updateButton.ForeColor = state.Stage == DesktopUpdateStage.Failed ? Color.FromArgb(185, 28, 28) : Color.FromArgb(67, 56, 202);
        int room = _topbar is null ? int.MaxValue
            : _topbar.ClientSize.Width - FirmNameMinimumWidth
              - _topbar.Controls.Cast<Control>().Where(IsRightDockedBesideUpdateAndCloud).Sum(c => c.Width)
              - (_cloudSyncHost?.Visible == true ? _cloudSyncHost.Width : 0);
        _updateHost.Width = Math.Max(60, Math.Min(UpdateChipWidth(words), room)) + _updateHost.Padding.Horizontal;
        _topbarTips.SetToolTip(_updateButton, state.Version is { } version ? "Meltedex Billing " + version : "Meltedex Billing update");
    });

    /// <summary>
    /// A ready update closes the window and installs when Program ends; any other state checks
    /// for an update again.
    /// </summary>
    private async Task RunUpdateAction()
    {
        if (_updates is null) return;
        if (_updates.State.Stage == DesktopUpdateStage.Ready)
        {
            if (!UiKit.Confirm("Meltedex Billing " + _updates.State.Version + " is ready.\n\nClose the app now and install it? It opens again when the update finishes.",
                    "Update ready · अपडेट तैयार"))
                return;
            RestartForUpdate = true;
            Close();
            // A close the user cancelled (unsaved work) keeps the update for the next exit.
            if (!IsDisposed && Visible) RestartForUpdate = false;
            return;
        }
        if (_updateButton is not null) _updateButton.Enabled = false;
        try { await RunUpdateAsync(); }
        catch (Exception ex) { UiErrorReporter.Log(ex, "Check for updates"); }
        finally { if (_updateButton is { IsDisposed: false }) _updateButton.Enabled = true; }
    }

    /// <summary>A supplier bill read in the background is announced with a note in the corner.</summary>
    private void OnBackgroundBillRead(PurchaseBillReadEvent read) => RunOnUiThread(() =>
    {
        if (IsDisposed) return;
        if (read.Success)
            UiKit.Toast(this, read.FileName + " is read and waiting in Purchase.", UiKit.Success, "Supplier bill read");
        else
            UiKit.Toast(this, read.FileName + " could not be read" + (read.Error is { Length: > 0 } error ? ": " + error : "."),
                UiKit.Danger, "Supplier bill");
    });

    /// <summary>Lays the top bar out again so the firm name gets the width the pills leave it.</summary>
    private void EnsureFirmNameFits()
    {
        if (_topbarLeft is null || IsDisposed) return;
        _topbarLeft.PerformLayout();
        _firmChip?.Invalidate();
    }
}
