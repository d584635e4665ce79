/*
 * The small borderless window shown while Program opens the database, upgrades it and takes the
 * startup backup. The work runs on the UI thread, so SetStatus repaints the status line at once
 * instead of waiting for the message loop.
 */
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public sealed class SplashForm : Form
{
    private readonly Label _status;

    public SplashForm()
    {
        Text = "Meltedex Billing";
        Tag = "EnglishOnly";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        ClientSize = new Size(440, 180);
        BackColor = Color.White;
        var title = new Label
        {
            Text = "Meltedex Billing",
            Dock = DockStyle.Top,
            Height = 96,
            Font = new Font("Segoe UI Semibold", 20F),
            ForeColor = UiKit.Primary,
            TextAlign = System.Drawing.ContentAlignment.BottomCenter,
            UseMnemonic = false,
        };
        _status = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5F),
            ForeColor = UiKit.TextMuted,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            UseMnemonic = false,
        };
        Controls.Add(_status);
        Controls.Add(title);
        Paint += (_, e) =>
        {
            using var border = new Pen(UiKit.CardBorder);
            e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        };
    }

    public void SetStatus(string text)
    {
        if (IsDisposed) return;
        _status.Text = text;
        _status.Refresh();
    }
}
