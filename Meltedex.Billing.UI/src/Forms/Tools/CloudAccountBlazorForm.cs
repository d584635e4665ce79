/*
 * Hosts the cloud account page and gives it three callbacks. One closes the form, and one stores a
 * staff-password proof in StaffPasswordProof and then closes. The third opens the native sign-up
 * dialog and returns its phone to the page, and callers read StaffPasswordProof after the form
 * closes.
 */
using Meltedex.Billing.UI.Blazor;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class CloudAccountBlazorForm : Form
{
    public string? StaffPasswordProof { get; private set; }

    public CloudAccountBlazorForm(IServiceProvider services)
    {
        Text = "Cloud account"; StartPosition = FormStartPosition.CenterParent; WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // Close is queued with BeginInvoke rather than called inside the page callback, and it is
        // skipped once the form is disposed.
        Action close = () => { if (!IsDisposed) BeginInvoke(Close); };
        Action<string?> stepUp = proof => { StaffPasswordProof = proof; close(); };
        web.RootComponents.Add<CloudAccount>("#app", new Dictionary<string, object?>
        {
            ["RequestClose"] = close,
            ["RequestStaffPasswordStep"] = stepUp,
            ["RequestSignup"] = (Func<string, Task<string?>>)OpenSignupAsync
        });
        Controls.Add(web);
    }

    /// <summary>
    /// Opens the sign-up dialog for the given origin on the UI thread.
    /// Completes with the dialog's ready phone when it closed with OK, otherwise with null.
    /// </summary>
    private Task<string?> OpenSignupAsync(string origin)
    {
        // Continuations run asynchronously, so page code awaiting this task does not resume inside
        // the dialog callback.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A disposed form cannot queue work, so the result is null at once.
        if (IsDisposed) return Task.FromResult<string?>(null);
        BeginInvoke(() =>
        {
            try
            {
                if (IsDisposed) { completion.TrySetResult(null); return; }
                using var dialog = new CloudSignupForm(origin);
                var result = dialog.ShowDialog(this);
                dialog.TakePassword();
                // Any other dialog result gives null, and an exception while showing the dialog
                // faults the returned task instead of being lost.
                completion.TrySetResult(result == DialogResult.OK ? dialog.ReadyPhone : null);
            }
            catch (Exception exception) { completion.TrySetException(exception); }
        });
        return completion.Task;
    }
}
