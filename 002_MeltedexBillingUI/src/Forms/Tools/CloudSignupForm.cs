/*
 * Hosts the native cloud sign-up page in a dialog over the cloud account form. The page runs the
 * phone, code and shop steps against the cloud address it was opened for. When the account is
 * ready the dialog keeps the verified phone and the password, and closes with OK; Cancel or
 * Escape on the page closes it with Cancel. TakePassword hands the password out once and blanks it.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class CloudSignupForm : Form
{
    private readonly NativeSignupClient _client;
    private string? _password;

    /// <summary>The verified mobile number of the account made, or null until it is ready.</summary>
    public string? ReadyPhone { get; private set; }

    public CloudSignupForm(string origin)
    {
        Text = "Create cloud account";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 720);
        _client = new NativeSignupClient(origin);
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = Program.Services };
        var host = new CloudSignup.SignupHost
        {
            Client = _client,
            OpenUrl = OpenUrl,
            Completed = (phone, password, _) => Ui(() =>
            {
                ReadyPhone = phone;
                _password = password;
                DialogResult = DialogResult.OK;
            }),
            Cancel = () => Ui(() =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            })
        };
        web.RootComponents.Add<CloudSignup>("#app", new Dictionary<string, object?> { ["Host"] = host });
        Controls.Add(web);
    }

    /// <summary>The password typed on the page, once; later calls return null.</summary>
    public string? TakePassword()
    {
        var password = _password;
        _password = null;
        return password;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _password = null;
            _client.Dispose();
        }
        base.Dispose(disposing);
    }

    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open the page"), "Problem"); }
    }

    /// <summary>Page callbacks run off the UI thread; the dialog is changed on its own thread.</summary>
    private void Ui(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
