namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// A closed set of values an <see cref="AskFieldKind.Choice"/> filter accepts. The domain (live product lists,
/// party kinds) lives at the runtime seam; the validator stays pure and domain-free — it only enforces that
/// a filter value is drawn from the set the caller supplies.
/// </summary>
public sealed record AskFieldDefinition(AskFieldKind Kind, IReadOnlySet<string>? Choices = null);

/// <summary>
/// The exact shape one data family makes available: what COUNTS (<see cref="Measures"/>), how it may be grouped
/// (<see cref="Dimensions"/>), and which named fields may be filtered and how. Names only — no labels, widths,
/// formatters or i18n: those are a presentation concern resolved per client.
/// </summary>
public sealed record AskDatasetDefinition(
    string Name,
    IReadOnlySet<string> Measures,
    IReadOnlySet<string> Dimensions,
    IReadOnlyDictionary<string, AskFieldDefinition> Filters);
