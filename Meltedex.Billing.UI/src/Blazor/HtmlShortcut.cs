/*
 * Holds one keyboard-shortcut definition that callers set up by chaining methods, each of which
 * changes this instance and returns it. The constructor is internal, so instances come from code
 * in the same assembly. The chained methods then add alias gestures, a group, a DOM id, menu
 * entries, a short caption and a narrow-window rule. The caption, enabled, visible and
 * narrow-hiding values are held as delegates, so they are worked out again on every read.
 */
namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// One keyboard-shortcut definition: the gesture, its caption and icon, and the action
/// it triggers, plus optional alias gestures, a group, a DOM id and dropdown menu entries.
/// </summary>
public sealed class HtmlShortcut
{
    private Func<string> _label;
    private readonly List<HtmlKeyGesture> _aliases = [];

    public IReadOnlyList<HtmlShortcutMenuAction> MenuActions { get; private set; } = Array.Empty<HtmlShortcutMenuAction>();

    internal HtmlShortcut(HtmlKeyGesture gesture, string label, string icon, bool primary,
        Func<Task> action, Func<bool> enabled, Func<bool> visible)
    {
        Gesture = gesture;
        // Wraps the fixed caption in a lambda so Label always reads through _label, and Caption
        // can later swap in a computed one.
        _label = () => label;
        Icon = icon;
        Primary = primary;
        Action = action;
        Enabled = enabled;
        Visible = visible;
    }

    public HtmlKeyGesture Gesture { get; }

    /// <summary>The caption, evaluated on each read (see <see cref="Caption"/>).</summary>
    public string Label => _label();

    /// <summary>The icon shown on the button.</summary>
    public string Icon { get; }

    /// <summary>
    /// Stays null until WithId is called.
    /// </summary>
    public string DomId { get; private set; } = null!;

    /// <summary>Marks a primary action (save / post).</summary>
    public bool Primary { get; }
    public Func<Task> Action { get; }
    public Func<bool> Enabled { get; }
    public Func<bool> Visible { get; }

    /// <summary>The main gesture followed by every alias bound to the same action.</summary>
    public IEnumerable<HtmlKeyGesture> AllGestures
        => new[] { Gesture }.Concat(_aliases);

    public string? Group { get; private set; }

    /// <summary>Also bind <paramref name="key"/> to this same action.</summary>
    public HtmlShortcut Alias(string key, bool ctrl = false, bool alt = false, bool shift = false)
    {
        // Each call appends without a duplicate check, so AllGestures can yield the same gesture
        // twice.
        _aliases.Add(new HtmlKeyGesture(key, ctrl, alt, shift));
        return this;
    }

    public HtmlShortcut InGroup(string group)
    {
        Group = group;
        return this;
    }

    public HtmlShortcut WithId(string id)
    {
        DomId = id;
        return this;
    }

    /// <summary>Attaches dropdown menu entries to this shortcut.</summary>
    public HtmlShortcut WithMenu(params HtmlShortcutMenuAction[] actions)
    {
        // Replaces any earlier entries and keeps the passed array itself.
        MenuActions = actions;
        return this;
    }

    /// <summary>Replaces the caption with one computed on each read of <see cref="Label"/>.</summary>
    public HtmlShortcut Caption(Func<string> label)
    {
        _label = label;
        return this;
    }

    public string? ShortLabel { get; private set; }

    /// <summary>Sets a shorter caption for when the full one doesn't fit.</summary>
    public HtmlShortcut Short(string label)
    {
        ShortLabel = label;
        return this;
    }

    /// <summary>
    /// By default the hint is never hidden.
    /// </summary>
    public Func<bool> HiddenOnNarrow { get; private set; } = () => false;

    /// <summary>Sets the condition under which this hint is hidden on a narrow window.</summary>
    public HtmlShortcut HideOnNarrowWhen(Func<bool> when)
    {
        HiddenOnNarrow = when;
        return this;
    }
}
