/*
 * Replaces BlazorWebView from the package Microsoft.AspNetCore.Components.WebView.WindowsForms,
 * which is not served. A WinForms control that holds a WebView2 control and runs Blazor root
 * components in it through the served WebViewManager. It starts once it has a handle, a HostPage
 * and Services: the folder of the host page is served as the app's content, the root components
 * are added and the host page is opened.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.WinForms;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

/// <summary>A WinForms control that shows Blazor components in a WebView2 control.</summary>
public class BlazorWebView : ContainerControl
{
    private readonly WebView2 _webview;
    private readonly JSComponentConfigurationStore _jsComponents = new();
    private WebView2WebViewManager? _manager;
    private string? _hostPage;
    private IServiceProvider? _services;

    public BlazorWebView()
    {
        _webview = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_webview);
        RootComponents.Added = component => { if (_manager is not null) AddRootComponent(_manager, component); };
    }

    /// <summary>The WebView2 control the page runs in; its CoreWebView2 exists once it has started.</summary>
    public WebView2 WebView => _webview;

    /// <summary>Path of the host page, relative to the program's folder (for example wwwroot\index.html).</summary>
    [DefaultValue(null)]
    public string? HostPage
    {
        get => _hostPage;
        set { _hostPage = value; StartIfPossible(); }
    }

    /// <summary>The services the components are built from.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IServiceProvider? Services
    {
        get => _services;
        set { _services = value; StartIfPossible(); }
    }

    /// <summary>The components rendered into the host page, each at its CSS selector.</summary>
    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Raised once the WebView2 control is handed to the page, before its CoreWebView2 starts.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        StartIfPossible();
    }

    private void StartIfPossible()
    {
        if (!Created || _manager is not null || _hostPage is null || _services is null) return;

        var hostPageFullPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, _hostPage));
        var contentRoot = Path.GetDirectoryName(hostPageFullPath)!;
        var hostPageRelativePath = Path.GetRelativePath(contentRoot, hostPageFullPath);

        _manager = new WebView2WebViewManager(
            _webview, _services, new WindowsFormsDispatcher(this), new PhysicalFileProvider(contentRoot),
            _jsComponents, hostPageRelativePath,
            () => BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = _webview }));
        foreach (var component in RootComponents)
            AddRootComponent(_manager, component);
        _manager.Navigate("/");
    }

    private static void AddRootComponent(WebViewManager manager, RootComponent component)
    {
        var parameters = component.Parameters is null
            ? ParameterView.Empty
            : ParameterView.FromDictionary(component.Parameters);
        _ = manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(component.ComponentType, component.Selector, parameters));
    }

    protected override void Dispose(bool disposing)
    {
        // The WebView2 control goes first, so script calls made while the components are disposed
        // fail at once instead of waiting for a page that is gone.
        base.Dispose(disposing);
        if (disposing && _manager is { } manager)
        {
            _manager = null;
            _ = manager.DisposeAsync().AsTask();
        }
    }
}
