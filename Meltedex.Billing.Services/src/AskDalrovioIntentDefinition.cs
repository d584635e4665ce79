namespace Meltedex.Billing.Services;

/// <summary>One answer route inside Meltedex.</summary>
public sealed record AskDalrovioIntentDefinition(
    AskDalrovioIntent Intent,
    string TitleKey,
    string DescriptionKey,
    bool AcceptsDateRange,
    bool AcceptsLimit,
    string NavigationKey);
