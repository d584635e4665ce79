/*
 * The shared look of the native windows and their plain dialogs: the colours and fonts every form
 * reads, builders for buttons, headers, grids and number and date boxes, the message boxes, the
 * cancel-reason question, the corner toasts that report a save or a WhatsApp send, and the calls
 * that bring a start-up window to the front and give every open window the program's icon.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Common;

public static class UiKit
{
    public static readonly Color Primary = Color.FromArgb(11, 87, 208);
    public static readonly Color Accent = Color.FromArgb(11, 87, 208);
    public static readonly Color Success = Color.FromArgb(11, 107, 69);
    public static readonly Color Danger = Color.FromArgb(185, 28, 28);
    public static readonly Color TextDark = Color.FromArgb(15, 23, 42);
    public static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
    public static readonly Color Divider = Color.FromArgb(226, 232, 240);
    public static readonly Color CardBorder = Color.FromArgb(226, 232, 240);
    public static readonly Color Sidebar = Color.FromArgb(15, 26, 51);
    public static readonly Color SidebarHover = Color.FromArgb(30, 41, 59);

    /// <summary>Small Devanagari-capable font for the Hindi hint lines.</summary>
    public static readonly Font HindiHintFont = new("Nirmala UI", 9f);

    private static readonly Color Quiet = Color.FromArgb(241, 245, 249);

    /// <summary>A rounded button at the given place; a primary one is filled with the colour given, or Primary.</summary>
    public static ModernButton Button(string text, int left, int top, int width, bool primary = false, Color? color = null)
    {
        var button = new ModernButton { Text = text, Left = left, Top = top, Width = width };
        button.BackColor = primary ? color ?? Primary : Quiet;
        button.ForeColor = primary ? Color.White : TextDark;
        return button;
    }

    /// <summary>The title band across the top of a dialog.</summary>
    public static Label Header(string title) => new()
    {
        Text = title,
        Dock = DockStyle.Top,
        Height = 60,
        Padding = new Padding(24, 0, 0, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI Semibold", 16f),
        ForeColor = TextDark,
        BackColor = Color.White,
        UseMnemonic = false,
    };

    /// <summary>A read-only, whole-row-select grid without the row header column.</summary>
    public static DataGridView Grid()
    {
        var grid = new DataGridView
        {
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            GridColor = Divider,
            Font = new Font("Segoe UI", 10.5f),
        };
        grid.RowTemplate.Height = 32;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        grid.DefaultCellStyle.SelectionForeColor = TextDark;
        return grid;
    }

    /// <summary>Flat header row in the card border tint; the system header style would otherwise win.</summary>
    public static void StyleGridHeader(DataGridView grid)
    {
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 36;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = TextMuted;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(248, 250, 252);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f);
    }

    /// <summary>A number box from 0 to max with the given decimal places.</summary>
    public static NumericUpDown Num(int left, int top, int width, int decimals, decimal max) => new()
    {
        Left = left,
        Top = top,
        Width = width,
        Minimum = 0,
        Maximum = max,
        DecimalPlaces = decimals,
        ThousandsSeparator = true,
        TextAlign = HorizontalAlignment.Right,
        Font = new Font("Segoe UI", 11f),
    };

    /// <summary>A short day-month-year date picker.</summary>
    public static DateTimePicker Date(int left, int top, int width) => new()
    {
        Left = left,
        Top = top,
        Width = width,
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd-MM-yyyy",
        Font = new Font("Segoe UI", 11f),
    };

    public static void Error(string message, string title = "Problem · समस्या") =>
        MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static void Info(string message, string title = "Meltedex Billing") =>
        MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>True only when the user answers Yes; No is the default button.</summary>
    public static bool Confirm(string message, string title = "Please confirm · पुष्टि करें") =>
        MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>
    /// Asks why an entry is cancelled, from the same reasons the pages offer, with an optional
    /// note after it. Null when the user keeps the entry.
    /// </summary>
    public static string? AskCancelReason(IWin32Window owner, string message)
    {
        using var dialog = new Form
        {
            Text = "Cancel entry · रद्द करें",
            ClientSize = new Size(520, 250),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
        };
        dialog.Controls.Add(new Label { Text = message, Left = 16, Top = 14, Width = 488, Height = 62, ForeColor = TextDark, UseMnemonic = false });
        dialog.Controls.Add(new Label { Text = "Reason · कारण", Left = 16, Top = 82, Width = 488, ForeColor = TextMuted });
        var reason = new ComboBox { Left = 16, Top = 104, Width = 488, DropDownStyle = ComboBoxStyle.DropDownList };
        reason.Items.AddRange(CancellationReasonPicker.Reasons);
        reason.SelectedIndex = 0;
        var note = new TextBox { Left = 16, Top = 140, Width = 488, PlaceholderText = "Note (optional) · टिप्पणी" };
        var confirm = Button("Cancel entry · रद्द करें", 16, 190, 230, true, Danger);
        confirm.DialogResult = DialogResult.OK;
        var keep = Button("Keep · रहने दें", 274, 190, 230);
        keep.DialogResult = DialogResult.Cancel;
        dialog.Controls.AddRange([reason, note, confirm, keep]);
        dialog.AcceptButton = confirm;
        dialog.CancelButton = keep;
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        var text = (string)reason.SelectedItem!;
        return string.IsNullOrWhiteSpace(note.Text) ? text : text + " — " + note.Text.Trim();
    }

    /// <summary>
    /// A small note in the owner window's lower-right corner that closes itself after durationMs,
    /// or when clicked; a click also runs onClick. It never takes the focus.
    /// </summary>
    public static void Toast(Control owner, string message, Color? accent = null, string? title = null,
        int durationMs = 4000, Action? onClick = null)
    {
        if (owner.IsDisposed || string.IsNullOrWhiteSpace(message)) return;
        var host = owner.FindForm() ?? owner as Form;
        var toast = new ToastWindow(message, accent ?? Primary, title, onClick);
        var area = host is { IsDisposed: false, Visible: true }
            ? host.RectangleToScreen(host.ClientRectangle)
            : Screen.FromControl(owner).WorkingArea;
        toast.Location = new Point(area.Right - toast.Width - 16, area.Bottom - toast.Height - 16);
        toast.Show(host);
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(500, durationMs) };
        timer.Tick += (_, _) => { timer.Dispose(); if (!toast.IsDisposed) toast.Close(); };
        toast.FormClosed += (_, _) => timer.Dispose();
        timer.Start();
    }

    /// <summary>Reports a WhatsApp send after a save; a skipped send shows nothing.</summary>
    public static void TransactionToast(Control owner, TransactionMessageSendResult result)
    {
        if (result.State == TransactionMessageDeliveryState.Skipped || string.IsNullOrWhiteSpace(result.Message)) return;
        var sent = result.State == TransactionMessageDeliveryState.Sent;
        Toast(owner, result.Message, sent ? Success : Danger, "WhatsApp", sent ? 4000 : 7000);
    }

    /// <summary>Shown while a saved document's WhatsApp message is being prepared.</summary>
    public static void TransactionSendingToast(Control owner) =>
        Toast(owner, "Sending on WhatsApp… · WhatsApp पर भेज रहे हैं…", Accent, "WhatsApp", 2500);

    /// <summary>
    /// Makes a start-up window come up in front of other programs when it is shown; the caller
    /// still shows it.
    /// </summary>
    public static void ShowInForeground(Form form)
    {
        form.StartPosition = form.StartPosition == FormStartPosition.WindowsDefaultLocation
            ? FormStartPosition.CenterScreen : form.StartPosition;
        form.Shown += (_, _) => ClaimForeground(form);
    }

    /// <summary>Restores, raises and activates the window, asking Windows for the foreground.</summary>
    public static void ClaimForeground(Form form)
    {
        if (form.IsDisposed) return;
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        var wasTopMost = form.TopMost;
        form.TopMost = true;
        form.BringToFront();
        SetForegroundWindow(form.Handle);
        form.Activate();
        form.TopMost = wasTopMost;
    }

    private static Icon? _brand;
    private static bool _brandRead;

    /// <summary>Gives every open window the program's own icon, the one its file carries.</summary>
    public static void BrandOpenForms()
    {
        if (!_brandRead)
        {
            _brandRead = true;
            try { _brand = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { _brand = null; }
        }
        if (_brand is null) return;
        foreach (Form form in Application.OpenForms)
            if (!ReferenceEquals(form.Icon, _brand)) form.Icon = _brand;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private sealed class ToastWindow : Form
    {
        public ToastWindow(string message, Color accent, string? title, Action? onClick)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Width = 360;
            Padding = new Padding(14, 10, 12, 10);
            var stripe = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = accent };
            var text = new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                ForeColor = TextDark,
                Font = new Font("Segoe UI", 10.5f),
                Padding = new Padding(10, 2, 0, 0),
                UseMnemonic = false,
            };
            Controls.Add(text);
            if (!string.IsNullOrWhiteSpace(title))
                Controls.Add(new Label
                {
                    Dock = DockStyle.Top,
                    Height = 24,
                    Text = title,
                    ForeColor = accent,
                    Font = new Font("Segoe UI Semibold", 10.5f),
                    Padding = new Padding(10, 2, 0, 0),
                    UseMnemonic = false,
                });
            Controls.Add(stripe);
            var measured = TextRenderer.MeasureText(message, text.Font, new Size(Width - 44, 0), TextFormatFlags.WordBreak);
            Height = Math.Min(200, measured.Height + Padding.Vertical + (title is null ? 12 : 36));
            foreach (Control control in Controls)
                control.Click += (_, _) => { Close(); onClick?.Invoke(); };
            Click += (_, _) => { Close(); onClick?.Invoke(); };
        }

        /// <summary>Shown without taking the focus from the window the user types in.</summary>
        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(CardBorder);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
