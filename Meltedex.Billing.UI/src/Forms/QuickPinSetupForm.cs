/*
 * Offered once after a password sign-in: the user may choose a 4-digit quick PIN for this PC, typed
 * twice, or skip. The PIN is checked and stored by AuthService.SetQuickPin; a refusal is shown
 * under the boxes and the dialog stays open.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public sealed class QuickPinSetupForm : Form
{
    private readonly AuthService _auth;
    private readonly int _userId;
    /// <summary>
    /// First entry row; Save compares its Pin string with the confirmation row below before
    /// anything is stored.
    /// </summary>
    private readonly PinBoxes _pin = new();
    private readonly PinBoxes _again = new();
    private readonly Label _error;

    public QuickPinSetupForm(AuthService auth, int userId)
    {
        _auth = auth;
        _userId = userId;
        Text = "Quick PIN · क्विक PIN";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(420, 360);
        BackColor = Color.White;

        var intro = new Label
        {
            Text = "Set a 4-digit PIN to sign in quickly on this PC next time.\nअगली बार जल्दी लॉगिन के लिए 4 अंकों का PIN बनाएँ।",
            Left = 24, Top = 20, Width = 372, Height = 52,
            Font = new Font("Segoe UI", 10.5F), ForeColor = UiKit.TextDark,
        };
        var first = new Label { Text = "PIN", Left = 24, Top = 84, AutoSize = true, ForeColor = UiKit.TextMuted };
        _pin.Location = new Point(24, 106);
        var second = new Label { Text = "Type it again · फिर से लिखें", Left = 24, Top = 172, AutoSize = true, ForeColor = UiKit.TextMuted };
        _again.Location = new Point(24, 194);
        _error = new Label { Left = 24, Top = 254, Width = 372, Height = 40, ForeColor = UiKit.Danger };

        var save = UiKit.Button("Save PIN", 196, 304, 110, primary: true);
        var skip = UiKit.Button("Skip", 314, 304, 82);
        save.Click += (_, _) => Save();
        skip.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Enter runs the same Save path as the button, and Esc or closing acts as Skip, so the
        // caller sees Cancel whenever no PIN was saved.
        AcceptButton = save;
        CancelButton = skip;
        // Editing the first row clears its red mark and the error line. Reaching four digits moves
        // focus to the confirmation row, so the user can type straight on.
        _pin.PinChanged += (_, _) => { _pin.Invalid = false; _error.Text = ""; if (_pin.Pin.Length == 4) _again.FocusFirst(); };
        _again.PinChanged += (_, _) => { _again.Invalid = false; _error.Text = ""; };
        Controls.AddRange([intro, first, _pin, second, _again, _error, save, skip]);
        Shown += (_, _) => _pin.FocusFirst();
    }

    private void Save()
    {
        // The mismatch check runs before the service is called. Only the confirmation row is
        // cleared, and the first PIN is kept for another try. Two equal but short or empty entries
        // pass this check, and SetQuickPin judges them.
        if (_pin.Pin != _again.Pin)
        {
            _again.Invalid = true;
            _error.Text = "The two PINs are not the same.\nदोनों PIN एक जैसे नहीं हैं।";
            _again.Clear();
            _again.FocusFirst();
            return;
        }
        // SetQuickPin alone decides whether the PIN is acceptable. On refusal, its Error is shown,
        // or an empty line if it is null. Both rows are cleared so the user starts over.
        var saved = _auth.SetQuickPin(_userId, _pin.Pin);
        if (!saved.Success)
        {
            _pin.Invalid = true;
            _error.Text = saved.Error ?? "";
            _pin.Clear();
            _again.Clear();
            _pin.FocusFirst();
            return;
        }
        // OK is set only after a successful save, which tells the caller a PIN now exists.
        DialogResult = DialogResult.OK;
        Close();
    }
}
