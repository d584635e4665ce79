/*
 * The signed-in user's chip at the right end of the top bar: a round badge with the initials of
 * the shown name, then the name. It is a button, so it takes the focus and a click opens the user
 * menu. PreferredChipWidth is the width that shows both at the current font.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

public sealed class UserChip : Button
{
    private const int Side = 8, Gap = 8;

    public UserChip()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.White;
        ForeColor = UiKit.TextDark;
        Font = new Font("Segoe UI Semibold", 10.5f);
        Cursor = Cursors.Hand;
        UseMnemonic = false;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    private int Badge => Math.Max(24, Font.Height + 10);

    public int PreferredChipWidth() => 2 * Side + Badge + Gap + TextRenderer.MeasureText(Text, Font).Width;

    /// <summary>"Ravi Kumar" gives "RK", "admin" gives "A", and no name gives "?".</summary>
    private string Initials()
    {
        var words = Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var letters = string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
        return letters.Length == 0 ? "?" : letters;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        var badge = new Rectangle(Side, (Height - Badge) / 2, Badge, Badge);
        using (var fill = new SolidBrush(UiKit.Primary)) g.FillEllipse(fill, badge);
        using (var small = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1.5f), FontStyle.Bold))
            TextRenderer.DrawText(g, Initials(), small, badge, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        var x = badge.Right + Gap;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Max(0, Width - x - Side), Height), ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(2, 2, Width - 4, Height - 4));
    }
}
