/*
 * Shows a fixed-size dialog that hosts a Blazor plan picker in a WebView and reports the user's
 * start choice through Choice and DialogResult. The form and the page share one StartPlansModel.
 * The form fills in its Finish and OpenUrl callbacks, the page calls them, and the form calls
 * Notify to push catalog or price-state changes back to the page. On Load the window is fitted to
 * the screen and live prices are awaited; they replace the built-in catalog only when every base
 * plan code is present. StartPlansModel derives prices, fees and ordered feature names from
 * whichever catalog it holds.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

/// <summary>
/// Pre-shell welcome surface. Renders the shared Blazor <c>StartPlans</c> component in a WebView2
/// (host page wwwroot/index.html), so the plan picker uses the same desktop design system as the
/// in-app billing surface. The page reports the user's pick through <see cref="StartPlansModel.Finish"/>;
/// <see cref="Choice"/> stays <see cref="StartChoice.Exit"/> on close/decline.
/// </summary>
public sealed class StartChoiceForm : Form
{
    private readonly ServiceProvider _services;
    private readonly Func<Task<SubscriptionPlanCatalogResponse?>> _livePrices;
    private WebView2? _browser;
    private readonly StartPlansModel _model = new();

    /// <summary>
    /// Stays Exit unless Finish is called, so closing the window any other way reports Exit.
    /// </summary>
    public StartChoice Choice { get; private set; } = StartChoice.Exit;

    public StartChoiceForm() : this(LoadLivePrices)
    {
    }

    /// <summary>
    /// The price source is injectable; the public constructor passes LoadLivePrices, so a caller
    /// can supply a different delegate.
    /// </summary>
    internal StartChoiceForm(Func<Task<SubscriptionPlanCatalogResponse?>> livePrices)
    {
        _livePrices = livePrices;
        Text = "Welcome to Meltedex Billing";
        // EnglishOnly Tag excludes this window from the UI localizer's content rewrite.
        Tag = "EnglishOnly";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.FromArgb(246, 248, 252); // --tb-bg
        ClientSize = new Size(920, 660);
        // The deferred call still goes through Finish, which ignores calls once the form is
        // disposed.
        _model.Finish = choice =>
        {
            // Buttons run this INSIDE Blazor's dispatcher — tearing the form (and ServiceProvider)
            // down from there throws TaskCanceledException from the WebView render loop
            // (observed at exit). Defer to the next message-pump turn, AFTER the event returns.
            BeginInvoke(() => Finish(choice));
        };
        // Links from the page open through Open, which shows a message instead when no browser can
        // be started.
        _model.OpenUrl = Open;

        // The welcome screen runs before the program's own container exists, so the page gets a
        // small container of its own with only the web view's services; it is disposed on close.
        var services = new ServiceCollection();
        services.AddWindowsFormsBlazorWebView();
        _services = services.BuildServiceProvider();

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = _services
        };
        // The model is passed as the component's Model parameter, so the page and the form work on
        // the same object.
        blazor.RootComponents.Add<Meltedex.Billing.UI.Blazor.StartPlans>("#app",
            new Dictionary<string, object?> { ["Model"] = _model });
        blazor.BlazorWebViewInitialized += (_, e) =>
        {
            // _browser is set only once the WebView exists; until then FocusPage does nothing.
            _browser = e.WebView;
            e.WebView.CoreWebView2InitializationCompleted += (_, _) => FocusPage();
        };
        Controls.Add(blazor);

        // The fetch runs after the window starts loading, so the page first renders from the
        // built-in catalog with the default Loading price state.
        Load += async (_, _) =>
        {
            FitScreen();
            await LoadPricesAsync();
        };

        // Foreground the window + give the WebView keyboard focus on EVERY activation, not only
        // when the WebView finishes initializing, so arrow keys and hover don't depend on a
        // first-focus race.
        Shown += (_, _) =>
        {
            UiKit.ClaimForeground(this);
            FocusPage();
        };
        Activated += (_, _) => FocusPage();
    }

    /// <summary>
    /// Keeps the full-height plan cards inside a 768-class work area instead of pushing the CTA
    /// and feature comparison off-screen.
    /// </summary>
    private void FitScreen()
    {
        var area = Screen.FromControl(this).WorkingArea;
        // Example: a 768-pixel-high work area allows at most 760, so the 660 client area plus its
        // frame normally fits and Height stays the same; on a shorter work area the height shrinks
        // and the window is re-centred.
        var height = Math.Min(Height, area.Height - 8);
        if (height != Height)
        {
            Height = height;
        }
        CenterToScreen();
    }

    /// <summary>
    /// Keeps keyboard/arrow-key navigation on the web page after ordinary form activation.
    /// Guarded: the WebView can already be torn down (observed at exit — uses after dispose
    /// throw "Cannot access a disposed object"), and focus is cosmetic, not worth crashing over.
    /// </summary>
    private void FocusPage()
    {
        try
        {
            if (_browser is not null)
            {
                ActiveControl = _browser;
                _browser.Focus();
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static async Task<SubscriptionPlanCatalogResponse?> LoadLivePrices()
    {
        try
        {
            // The whole fetch is bounded to six seconds; cancellation or any other failure ends in
            // null.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var snapshot = await new SubscriptionPlanService(null!, null!, null!, null!, null!).GetCatalogSnapshotAsync(true, timeout.Token);
            // Only a catalog actually loaded from the cloud counts as live; any other source
            // returns null, so the page keeps the built-in catalog marked Unavailable.
            return snapshot.Source == CatalogSource.Server ? snapshot.Catalog : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task LoadPricesAsync()
    {
        SubscriptionPlanCatalogResponse? live;
        // An injected delegate may throw, so any exception here is treated as having no live
        // prices.
        try
        {
            live = await _livePrices();
        }
        catch
        {
            live = null;
        }

        // The await can finish after the window has closed, so the model is left alone once the
        // form is disposed.
        if (IsDisposed)
        {
            return;
        }

        // A live catalog is accepted only when it contains all three base plan codes. For example,
        // a response missing desktop-cloud keeps the built-in catalog and flags prices as
        // Unavailable. The -ai variants are not checked.
        if (live is not null && StartPlansModel.PlanCodes.All(code => live.Plans.Any(p => p.Code == code)))
        {
            _model.Catalog = live;
            _model.Prices = StartPlansModel.PriceState.Live;
        }
        else
        {
            _model.Prices = StartPlansModel.PriceState.Unavailable;
        }

        // Setting properties raises nothing on its own, so Changed must be fired for the page to
        // re-render.
        _model.Notify();
    }

    /// <summary>Evaluation builds: selects the AI variant of the recommended plan and expands every
    /// feature list.</summary>
    internal void ShowAllForEvaluation()
    {
        // WithAi holds the plan codes whose AI add-on is selected; because it is a set, repeated
        // calls add nothing.
        _model.WithAi.Add(StartPlansModel.Recommended);
        _model.AllFeatures = true;
        _model.Notify();
    }

    internal void Finish(StartChoice choice)
    {
        if (IsDisposed)
        {
            return;
        }
        Choice = choice;
        // Trial and subscribe choices both return OK; only Exit maps to Cancel.
        DialogResult = choice == StartChoice.Exit ? DialogResult.Cancel : DialogResult.OK;
        Close();
    }

    private void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, so the default browser opens it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No default browser (S-mode / locked-down machine) — surface the URL rather than swallow it.
            UiKit.Info("Open " + url + " in a web browser.", "Compare all plans");
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _services.Dispose();
    }
}

/// <summary>View-model for the pre-auth plan picker; plain CLR (no Forms types) so it's unit-testable.</summary>
public sealed class StartPlansModel
{
    /// <summary>
    /// Base plans in display order; AI variants are looked up as the code plus -ai.
    /// </summary>
    public static readonly string[] PlanCodes = ["desktop-offline", "desktop-cloud", "desktop-cloud-mobile"];
    public const string Recommended = "desktop-cloud-mobile";
    public const int VisibleFeatures = 2;
    private static readonly System.Globalization.CultureInfo Inr = new("en-IN");

    /// <summary>
    /// Starts on the pinned shipping catalog so an offline or slow backend still renders a
    /// complete picker with the same order, codes, and prices we ship. A live response can
    /// replace this copy on the UI thread without changing any interaction state.
    /// </summary>
    public SubscriptionPlanCatalogResponse Catalog { get; set; } = SubscriptionPlanService.ShippingFallback;
    /// <summary>
    /// Defaults to Loading, the first enum value, until LoadPricesAsync sets Live or Unavailable.
    /// </summary>
    public PriceState Prices { get; set; }
    public HashSet<string> WithAi { get; } = [];
    public bool AllFeatures { get; set; }

    public event Action? Changed;
    /// <summary>
    /// No-op defaults let the model be used without a form attached.
    /// </summary>
    public Action<StartChoice> Finish { get; set; } = _ => { };
    public Action<string> OpenUrl { get; set; } = _ => { };

    public enum PriceState { Loading, Live, Unavailable }

    public void Notify() => Changed?.Invoke();

    public SubscriptionPlanResponse? Plan(string code) => Catalog.Plans.FirstOrDefault(p => p.Code == code);

    /// <summary>
    /// A non-positive trial length in the catalog falls back to 30 days.
    /// </summary>
    public int TrialDays => Catalog.TrialDays > 0 ? Catalog.TrialDays : 30;

    public string PricingUrl => Catalog.Support?.PricingUrl ?? "https://tradobilling.example/pricing";

    /// <summary>
    /// Paise are divided by 100 and formatted with Indian digit grouping and no decimals, so
    /// 1234500 paise becomes ₹12,345 and 12345678900 becomes ₹12,34,56,789.
    /// </summary>
    public static string Rupees(long paise) => ((decimal)paise / 100).ToString("₹#,##0", Inr);

    /// <summary>Annual price (paise); with AI the chosen `-ai` variant wins, falling back to the
    /// base plan when the requested variant isn't in the catalog.</summary>
    public long? AnnualPaise(string code, bool withAi) =>
        ((withAi ? Plan($"{code}-ai") : null) ?? Plan(code))?.Prices
        .FirstOrDefault(p => p.BillingPeriod == "annual" && !p.ContactForPrice)?.AmountPaise;

    /// <summary>Monthly desktop price (paise), only for the pay-monthly plan.</summary>
    public long? MonthlyPaise(string code) => code != "desktop-cloud"
        ? null
        : Plan(code)?.DevicePrices?.FirstOrDefault(d => d.DeviceKind == "desktop" && d.BillingPeriod == "monthly")
            ?.FirstDevicePaise;

    /// <summary>Flat annual AI fee (paise) on the chosen `-ai` variant, if known.</summary>
    public long? AiFeePaise(string code) => Plan(code + "-ai")?.AnnualAiFeePaise;

    /// <summary>
    /// Feature names for a plan, the "desktop-billing" row skipped; with AI, the `-ai` variant's codes.
    /// Features beyond the offline base plan come first, then the base ones. The offline plan keeps
    /// its own catalog order.
    /// </summary>
    public IReadOnlyList<string> FeatureNames(string code, bool withAi)
    {
        var plan = Plan(code);
        if (plan is null)
        {
            return Array.Empty<string>();
        }

        // Base codes come from the offline plan in the current catalog; if that plan is missing,
        // the list is empty and nothing is reordered.
        var baseCodes = Plan("desktop-offline")?.FeatureCodes ?? Array.Empty<string>();
        // With AI, the -ai variant's codes replace the plan's own; if that variant is absent, the
        // base plan's codes are used.
        var codes = (withAi ? Plan(code + "-ai") : null)?.FeatureCodes ?? plan.FeatureCodes;
        var ordered = codes.Where(c => c != "desktop-billing").ToList();
        if (code != "desktop-offline")
        {
            // A stable partition: codes [a, x, b, y] with base [a, b] become [x, y, a, b], and
            // each group keeps its catalog order.
            ordered = ordered.Where(c => !baseCodes.Contains(c)).Concat(ordered.Where(baseCodes.Contains)).ToList();
        }

        // Codes with no matching feature entry are shown as the raw code.
        return ordered.Select(c => Catalog.Features.FirstOrDefault(f => f.Code == c)?.DisplayName ?? c).ToList();
    }
}
