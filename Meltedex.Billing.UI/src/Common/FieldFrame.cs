/*
 * A white, rounded frame drawn around one input so text boxes, number boxes and PIN digits share
 * the look of the page fields. The frame takes the field's place and width, removes the field's
 * own border and holds it inside a padding: a single-line field is centred on the frame's height,
 * anything taller fills it. The border is accent-coloured while the field has the focus and red
 * while Invalid is set.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

public sealed class FieldFrame : Panel
{
    /// <summary>Fixed-width font for codes and keys, so similar characters stay apart.</summary>
    public static readonly Font CodeFont = new("Consolas", 12f);

    private const int Inset = 8;
    private readonly Control _field;
    private bool _invalid;

    public FieldFrame(Control field, int height = 36)
    {
        _field = field;
        DoubleBuffered = true;
        BackColor = Color.White;
        Bounds = new Rectangle(field.Left, field.Top, field.Width, Math.Max(height, field.Height + 2));
        switch (field)
        {
            case TextBoxBase box: box.BorderStyle = BorderStyle.None; break;
            case UpDownBase upDown: upDown.BorderStyle = BorderStyle.None; break;
        }
        field.BackColor = Color.White;
        Controls.Add(field);
        PlaceField();
        field.GotFocus += (_, _) => Invalidate();
        field.LostFocus += (_, _) => Invalidate();
    }

    public bool Invalid
    {
        get => _invalid;
        set { _invalid = value; Invalidate(); }
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        if (_field is not null) PlaceField();
        Invalidate();
    }

    private void PlaceField()
    {
        var width = Math.Max(1, Width - 2 * Inset);
        var tall = _field is TextBoxBase { Multiline: true } || _field.Height > Height - 2 * Inset;
        if (tall) _field.SetBounds(Inset, Inset / 2, width, Math.Max(1, Height - Inset));
        else _field.SetBounds(Inset, (Height - _field.Height) / 2, width, _field.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var colour = _invalid ? UiKit.Danger : _field.ContainsFocus ? UiKit.Accent : Color.FromArgb(203, 213, 225);
        using var pen = new Pen(colour, _invalid || _field.ContainsFocus ? 2f : 1f);
        using var path = ModernButton.Rounded(new Rectangle(1, 1, Width - 3, Height - 3), 6);
        e.Graphics.DrawPath(pen, path);
    }
}
