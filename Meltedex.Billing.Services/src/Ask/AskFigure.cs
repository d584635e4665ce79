namespace Meltedex.Billing.Services.Ask;

/// <summary>One labelled number - "Bills" and "7", "Sales" and "12000". The value is
/// text, so it can carry its own unit words next to the number.</summary>
public sealed record AskFigure(string Label, string Value);
