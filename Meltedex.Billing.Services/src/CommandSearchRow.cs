namespace Meltedex.Billing.Services;

/// <summary>One command-search result: display text, the key it leads to and
/// an optional document target.</summary>
public sealed record CommandSearchRow(string Text, string Key, DocumentTarget? Target = null);
