/*
 * Answers group labelled facts, each filling only the amount, count, text or date it needs, and
 * every failure comes from one factory.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Ask DALROVIO contracts.
/// </summary>
public sealed record AskDalrovioFact(
    string LabelKey,
    decimal? Amount = null,
    int? Count = null,
    string? Text = null,
    DateTime? Date = null);

public sealed record AskDalrovioAnswer(
    bool Success,
    string Code,
    string TitleKey,
    IReadOnlyList<AskDalrovioFact> Facts,
    string? NavigationKey = null)
{
    /// <summary>
    /// Every failure gets the shared error title key, an empty fact list and no navigation key.
    /// </summary>
    public static AskDalrovioAnswer Fail(string code) =>
        new(false, code, "AskDalrovio_Error", Array.Empty<AskDalrovioFact>());
}
