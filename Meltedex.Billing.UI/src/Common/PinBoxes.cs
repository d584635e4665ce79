/*
 * Makes four masked PIN boxes act like one field. Key handlers filter input and move focus. Every
 * text change goes through OnBoxChanged, which keeps one digit per box, spreads a multi-digit
 * paste across the following boxes and raises PinChanged. The _filling flag stops the handler from
 * reprocessing the text changes it makes itself.
 */
using System.Linq;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Four single-digit boxes for the 4-digit PIN. Typing a digit moves focus along, Backspace
/// reaches back, and <see cref="Pin"/> is the concatenation of the four digits.
/// </summary>
public sealed class PinBoxes : UserControl
{
    private readonly TextBox[] _boxes = new TextBox[4];
    private readonly FieldFrame[] _frames = new FieldFrame[4];
    /// <summary>
    /// True while this control is writing box text itself, so the TextChanged events this causes
    /// are ignored instead of reprocessed.
    /// </summary>
    private bool _filling;

    private const int Box = 52, Gap = 12;

    public event EventHandler? PinChanged;

    public PinBoxes()
    {
        // Four 52-pixel boxes with three 12-pixel gaps give 4 * 64 - 12 = 244 pixels of width.
        Size = new Size(4 * (Box + Gap) - Gap, Box);
        for (var i = 0; i < 4; i++)
        {
            // Copied so that each lambda captures its own box position rather than the shared loop
            // variable.
            var index = i;
            var box = new TextBox
            {
                Left = i * (Box + Gap),
                Top = 0,
                Width = Box,
                MaxLength = 4,
                TextAlign = HorizontalAlignment.Center,
                UseSystemPasswordChar = true, // shows ●
                Font = new Font("Segoe UI Semibold", 18F),
                AccessibleName = $"PIN digit {i + 1}",
            };
            box.KeyPress += (_, e) =>
            {
                // Control characters such as Backspace pass through. Every other key is swallowed,
                // and only an ASCII digit replaces the box's content, so typing into a full box
                // overwrites its digit.
                if (char.IsControl(e.KeyChar)) return;
                e.Handled = true;
                if (char.IsAsciiDigit(e.KeyChar)) box.Text = e.KeyChar.ToString();
            };
            box.KeyDown += (_, e) =>
            {
                // Backspace in an empty box clears the previous box and moves there, so repeated
                // Backspace walks back through the PIN.
                if (e.KeyCode == Keys.Back && box.TextLength == 0 && index > 0)
                {
                    _boxes[index - 1].Clear();
                    _boxes[index - 1].Focus();
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Left && index > 0) { _boxes[index - 1].Focus(); }
                else if (e.KeyCode == Keys.Right && index < 3) { _boxes[index + 1].Focus(); }
            };
            // A digit pasted or typed fast can arrive as more than one character.
            box.TextChanged += (_, _) => OnBoxChanged(index);
            box.Enter += (_, _) => box.Select(box.TextLength, 0);
            _boxes[i] = box;
            _frames[i] = new FieldFrame(box, Box);
            Controls.Add(_frames[i]);
        }
    }

    public string Pin => string.Concat(_boxes.Select(b => b.Text));

    public void Clear()
    {
        _filling = true;
        foreach (var box in _boxes) box.Clear();
        _filling = false;
        PinChanged?.Invoke(this, EventArgs.Empty);
    }

    public void FocusFirst() => _boxes[0].Focus();

    public bool Invalid
    {
        get => _frames[0].Invalid;
        set { foreach (var frame in _frames) frame.Invalid = value; }
    }

    private void OnBoxChanged(int index)
    {
        if (_filling) return;
        // Non-digits are dropped first. Pasting "12a34" into the first box gives "1234", and the
        // four boxes get 1, 2, 3 and 4. Pasted into the third box, only 1 and 2 fit and the rest
        // is discarded.
        var digits = new string(_boxes[index].Text.Where(char.IsAsciiDigit).ToArray());
        _filling = true;
        if (digits.Length > 1)
        {
            for (var i = 0; i < digits.Length && index + i < 4; i++)
                _boxes[index + i].Text = digits[i].ToString();
        }
        else _boxes[index].Text = digits;
        _filling = false;

        // Focus goes to the first empty box, or to the last box once all four are full. When the
        // box is left with no digits, focus does not move.
        var next = Array.FindIndex(_boxes, b => b.TextLength == 0);
        if (digits.Length > 0) (next >= 0 ? _boxes[next] : _boxes[3]).Focus();
        PinChanged?.Invoke(this, EventArgs.Empty);
    }
}
