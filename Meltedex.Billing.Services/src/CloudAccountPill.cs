namespace Meltedex.Billing.Services;

/// <summary>Label and tone for the account card's pill. Tone is the same
/// vocabulary the styles already define ("" / ok / warn / bad).</summary>
public sealed record CloudAccountPill(string Label, string Tone);
