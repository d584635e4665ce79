/*
 * Gives every invoice preview one shared WebView2 environment, with its profile folder under the
 * user's roaming application data so it lasts between launches. Also supplies the path of the
 * shipped invoice page.
 */
using Microsoft.Web.WebView2.Core;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// The single WebView2 environment for the whole process.
///
/// WebView2 needs a "user data folder" — a real directory it keeps its profile,
/// cache and crash state in. With no explicit environment its default is next to
/// the executable, which inside a single-file build is a temp directory extracted
/// once at launch: it survives the run, then the next launch extracts a *new* one
/// and WebView2 starts again from empty. That is the "first time works, second
/// time it doesn't" bug — not slowness, a path that no longer exists.
///
/// One environment, shared by every preview, created once. Creating one per
/// control would only repeat the same start-up cost and fight over the folder.
/// </summary>
public static class InvoiceWebViewRuntime
{
    /// <summary>
    /// Lazy's default thread-safe mode runs CreateAsync once, and every caller then awaits the same
    /// task. A failed creation is cached the same way, so every later caller sees that same
    /// failure.
    /// </summary>
    static readonly Lazy<Task<CoreWebView2Environment>> EnvironmentTask = new(CreateAsync);

    public static Task<CoreWebView2Environment> GetEnvironmentAsync() => EnvironmentTask.Value;

    /// <summary>The invoice maker page shipped in the program's Templates folder.</summary>
    public static string TemplatePath() =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "invoice_maker.html");

    /// <summary>The user data folder lives in the roaming profile, somewhere that
    /// is not the temp folder.</summary>
    static Task<CoreWebView2Environment> CreateAsync()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "InvoiceStudio");
        Directory.CreateDirectory(dir);
        // A null browser folder means the installed WebView2 runtime is used. CreateDirectory
        // above does nothing when the folder already exists.
        return CoreWebView2Environment.CreateAsync(null, dir);
    }
}
