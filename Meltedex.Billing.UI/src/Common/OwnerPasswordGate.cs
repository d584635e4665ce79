/*
 * Decides whether an owner-only screen may open, and in a session started with a PIN it asks again
 * for the full password. Guards names the forms that need this check, and GuardedToolKeys names
 * the tool keys. Confirm takes the session and the auth service from the application's service
 * provider. A correct password clears the session's PIN flag, so later calls in the same session
 * pass without asking.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Tools;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Owner-only tools ask for the password even inside a PIN session. Only the password is
/// accepted, so signing out and back in via PIN would otherwise unlock them silently.
/// </summary>
public static class OwnerPasswordGate
{
    /// <summary>
    /// This is an exact type match, so a subclass of one of these forms would not be guarded.
    /// </summary>
    public static bool Guards(Type formType)
        => formType == typeof(UserManagementBlazorForm)
        || formType == typeof(PermissionsBlazorForm)
        || formType == typeof(MigrationChecklistBlazorForm);

    /// <summary>Returns true to proceed. In a PIN session it re-prompts for the real password.</summary>
    public static bool Confirm(IWin32Window? owner)
    {
        var session = Program.Services.GetRequiredService<AppSession>();
        // Password sign-ins and sessions with no current user pass straight through. The prompt
        // only appears for a signed-in PIN session.
        if (!session.SignedInWithPin || session.CurrentUser is null)
            return true;

        var auth = Program.Services.GetRequiredService<AuthService>();
        using var dialog = new Form();
        dialog.Text = "Password needed · पासवर्ड चाहिए";
        dialog.ClientSize = new Size(440, 178);
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.BackColor = Color.White;

        dialog.Controls.Add(new Label
        {
            Text = "You signed in with a quick PIN. Enter the full password for "
                + $"{session.CurrentUser.Username} to continue.\n"
                + "आपने PIN से लॉगिन किया है — आगे बढ़ने के लिए पूरा पासवर्ड डालें।",
            Left = 16, Top = 14, Width = 408, Height = 52, UseMnemonic = false,
        });
        var password = new TextBox { Left = 16, Top = 72, Width = 408, UseSystemPasswordChar = true };
        dialog.Controls.Add(new FieldFrame(password));
        var ok = UiKit.Button("✔  Continue · आगे", 16, 124, 170, true, UiKit.Success);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiKit.Button("Cancel · रद्द", 196, 124, 120);
        cancel.DialogResult = DialogResult.Cancel;
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;

        // Each OK checks the password. A wrong one clears the box, shows an error and reopens the
        // same dialog. The loop ends only on a match, or when the user cancels or closes the
        // dialog, which returns false.
        while (dialog.ShowDialog(owner) == DialogResult.OK)
        {
            if (auth.VerifyPassword(session.CurrentUser.Id, password.Text))
            {
                session.SignedInWithPin = false;
                return true;
            }
            password.Clear();
            UiKit.Error("That is not the password.\nपासवर्ड सही नहीं है।", "Password needed · पासवर्ड चाहिए");
        }
        return false;
    }

    // Tool keys that count as owner-only.
    public static IReadOnlySet<string> GuardedToolKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "restore", "cloudrestore", "yearend", "yearundo", "addfirm", "cloudaccount", "reset",
        "demo", "lock",
    };
}
