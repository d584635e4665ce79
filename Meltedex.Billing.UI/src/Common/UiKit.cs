/*
 * Rounded-corner controls: the button and the card panel clip their window region to a rounded
 * path from ModernButton.Rounded and rebuild it on every resize. The card also draws a one-pixel
 * antialiased border in UiKit.CardBorder.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

// Modern button: rounded corners.
public class ModernButton : Button
{
    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 11.5f);
        Height = 40;
        UseVisualStyleBackColor = false;
        // An ampersand in the text is shown as typed and does not mark an access key.
        UseMnemonic = false;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        using var path = Rounded(new Rectangle(0, 0, Width, Height), 9);
        Region = new Region(path);
    }

    /// <summary>
    /// Four quarter arcs, clockwise from the top-left at 180°, 270°, 0° and 90°, each sit in a
    /// square of side 2·rad; with rad 9 that is 18 pixels. CloseFigure joins them with straight
    /// edges.
    /// </summary>
    internal static GraphicsPath Rounded(Rectangle r, int rad)
    {
        var p = new GraphicsPath();
        p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
        p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
        p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
        p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
        p.CloseFigure();
        return p;
    }
}

// Modern white card: rounded corners, soft border.
public class CardPanel : Panel
{
    public int Radius { get; set; } = 12;

    public CardPanel()
    {
        BackColor = Color.White;
        DoubleBuffered = true;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        using var path = ModernButton.Rounded(new Rectangle(0, 0, Width, Height), Radius);
        Region = new Region(path);
        // The border is repainted to match the new size.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel less in width and height keeps the right and bottom stroke inside the clipped
        // region.
        using var path = ModernButton.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var pen = new Pen(UiKit.CardBorder, 1f);
        e.Graphics.DrawPath(pen, path);
    }
}
