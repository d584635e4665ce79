namespace Meltedex.Billing.UI.Blazor;

/// <summary>One entry in a shortcut's dropdown menu.</summary>
public sealed record HtmlShortcutMenuAction(string Label, Func<Task> Action);
