/*
 * Checks for the WebView2 runtime before the Blazor screens need it. When it is missing, the user
 * can open the download page, and the caller gets false so the app can exit.
 */
using Microsoft.Web.WebView2.Core;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// The Blazor screens render in WebView2 (Microsoft Edge engine). Some Windows
/// machines do not have the free runtime, which would otherwise terminate the
/// app with an unexplained error. We check first and guide the user.
/// </summary>
internal static class WebView2Requirement
{
    public const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>True when the WebView2 runtime is installed and usable.</summary>
    public static bool IsInstalled()
    {
        try
        {
            // A missing runtime either throws the caught exception or yields a blank version, and
            // both count as not installed.
            return !string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when installed. Otherwise explains plainly, offers the
    /// official download, and returns false so the app can stop cleanly.
    /// </summary>
    public static bool EnsureInstalled()
    {
        if (IsInstalled()) return true;

        // Only OK opens the download, and Cancel just falls through to false.
        var choice = MessageBox.Show(
            "Meltedex needs Microsoft Edge WebView2 Runtime, a free part of Windows from Microsoft.\n\n" +
            "Choose OK to download it. Install it, then open Meltedex again.",
            "Meltedex Billing",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);

        if (choice == DialogResult.OK)
        {
            // Shell execute opens the link in the default browser. A failed launch is ignored, so
            // the method still returns false.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
            catch (Exception) { }
        }
        // This returns false even after the download opens, because the runtime must be installed
        // and the app restarted.
        return false;
    }
}
