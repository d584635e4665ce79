/*
 * Matches browser key events against registered shortcuts and runs the first matching action.
 * HtmlKeyGesture compares one key plus its modifiers and builds the label shown to the operator.
 * HtmlShortcutCoach keeps shortcuts in the order they were added, and HandleAsync walks that list.
 */
using Microsoft.AspNetCore.Components.Web;

namespace Meltedex.Billing.UI.Blazor;

public sealed record HtmlKeyGesture(string Key, bool Ctrl = false, bool Alt = false, bool Shift = false)
{
    /// <summary>
    /// The key is compared ignoring case, but every modifier must match exactly, so Ctrl+S does not
    /// fire on Ctrl+Shift+S.
    /// </summary>
    public bool Matches(KeyboardEventArgs e)
        => string.Equals(Key, e.Key, StringComparison.OrdinalIgnoreCase)
           && Ctrl == e.CtrlKey && Alt == e.AltKey && Shift == e.ShiftKey;

    /// <summary>
    /// Modifiers always appear in Ctrl, Alt, Shift order and Delete is shortened; Key "Delete" with
    /// Ctrl gives "Ctrl+Del".
    /// </summary>
    public string Display => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "")
                              + (Key == "Delete" ? "Del" : Key);
}

/// <summary>
/// The one shortcut mechanism for the SPA process. Page code registers gestures; the shell owns the
/// keyboard, pointer delivery, busy locking and the bottom coach chrome. Page content never receives
/// a second key/mouse path and never owns a bespoke shortcut strip.
///
/// Bottom buttons and key presses both call the action this adapter registered. That keeps an
/// observable proof scenario able to invoke exactly the same code path the operator gets.
/// </summary>
public sealed class HtmlShortcutCoach
{
    private readonly List<HtmlShortcut> _items = new();

    public IReadOnlyList<HtmlShortcut> Items => _items;

    public Func<bool> Busy { get; set; } = () => false;

    public HtmlShortcut Add(string key, bool ctrl, string label,
                            Func<Task> action, string? icon = null, bool primary = false,
                            Func<bool>? enabled = null, Func<bool>? visible = null,
                            bool alt = false, bool shift = false)
    {
        var item = new HtmlShortcut(new HtmlKeyGesture(key, ctrl, alt, shift), label, icon, primary,
                                     action, enabled ?? (() => true), visible ?? (() => true));
        _items.Add(item);
        return item;
    }

    /// <summary>
    /// Registration order decides ties: the first enabled item with a matching gesture runs and
    /// true is returned. It returns false when nothing matched or every match was disabled.
    /// </summary>
    public async Task<bool> HandleAsync(KeyboardEventArgs e)
    {
        foreach (var item in _items)
        {
            if (item.Enabled() && item.AllGestures.Any(g => g.Matches(e)))
            {
                await item.Action();
                return true;
            }
        }
        return false;
    }
}
