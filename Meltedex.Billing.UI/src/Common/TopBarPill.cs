/*
 * The rounded status buttons of the main window's top bar. A pill draws, left to right, an
 * optional coloured dot, a leading glyph, its text and a small badge, on its back colour or on a
 * left-to-right gradient to GradientTo, with the flat border colour and width its owner sets.
 * Active draws a ring while the panel the pill opened is showing. PreferredPillWidth is the width
 * that shows all of it at the current font.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

public sealed class TopBarPill : Button
{
    private const int Side = 12, Gap = 6, DotSize = 8;
    private string? _leading, _badge;
    private Color? _gradientTo;
    private bool _dot, _active;

    public TopBarPill()
    {
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        UseMnemonic = false;
        UseVisualStyleBackColor = false;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    public string? Leading { get => _leading; set { _leading = value; Invalidate(); } }
    public string? Badge { get => _badge; set { _badge = value; Invalidate(); } }
    public Color? GradientTo { get => _gradientTo; set { _gradientTo = value; Invalidate(); } }
    public bool Dot { get => _dot; set { _dot = value; Invalidate(); } }
    public bool Active { get => _active; set { _active = value; Invalidate(); } }

    public int PreferredPillWidth()
    {
        var width = 2 * Side + TextRenderer.MeasureText(Text, Font).Width;
        if (_dot) width += DotSize + Gap;
        if (!string.IsNullOrEmpty(_leading)) width += TextRenderer.MeasureText(_leading, Font).Width + Gap;
        if (!string.IsNullOrEmpty(_badge)) width += TextRenderer.MeasureText(_badge, BadgeFont).Width + 8 + Gap;
        return width;
    }

    private Font BadgeFont => new(Font.FontFamily, Math.Max(6f, Font.Size - 2.5f), FontStyle.Bold);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.White);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = ModernButton.Rounded(bounds, Math.Max(2, Height / 2 - 1));
        using (Brush fill = _gradientTo is { } to
                   ? new LinearGradientBrush(bounds, BackColor, to, LinearGradientMode.Horizontal)
                   : new SolidBrush(BackColor))
            g.FillPath(fill, path);
        if (FlatAppearance.BorderSize > 0)
        {
            using var border = new Pen(FlatAppearance.BorderColor.IsEmpty ? ForeColor : FlatAppearance.BorderColor, FlatAppearance.BorderSize);
            g.DrawPath(border, path);
        }
        if (_active)
        {
            using var ring = new Pen(ForeColor, 2f);
            g.DrawPath(ring, path);
        }

        // The content is centred as one run, so a pill wider than it needs keeps it together.
        var x = Math.Max(Side, (Width - PreferredPillWidth()) / 2 + Side);
        var middle = Height / 2;
        if (_dot)
        {
            using var dot = new SolidBrush(ForeColor);
            g.FillEllipse(dot, x, middle - DotSize / 2, DotSize, DotSize);
            x += DotSize + Gap;
        }
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        if (!string.IsNullOrEmpty(_leading))
        {
            var w = TextRenderer.MeasureText(_leading, Font).Width;
            TextRenderer.DrawText(g, _leading, Font, new Rectangle(x, 0, w, Height), ForeColor, flags);
            x += w + Gap;
        }
        var textWidth = TextRenderer.MeasureText(Text, Font).Width;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Min(textWidth, Math.Max(0, Width - x - Side)), Height), ForeColor,
            flags | TextFormatFlags.EndEllipsis);
        x += textWidth + Gap;
        if (!string.IsNullOrEmpty(_badge))
        {
            using var font = BadgeFont;
            var size = TextRenderer.MeasureText(_badge, font);
            var chip = new Rectangle(x, middle - size.Height / 2 - 1, size.Width + 8, size.Height + 2);
            using var chipPath = ModernButton.Rounded(chip, Math.Max(2, chip.Height / 2 - 1));
            using var chipFill = new SolidBrush(Color.FromArgb(70, Color.White));
            g.FillPath(chipFill, chipPath);
            TextRenderer.DrawText(g, _badge, font, chip, ForeColor, TextFormatFlags.HorizontalCenter | flags);
        }
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -3, -3));
    }
}
