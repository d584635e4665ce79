/*
 * Carries a live sale preview's calculated lines, per-tax totals, round-off, grand total and
 * signature; a failure instead sets Success false with an error.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Services;

/// <summary>
/// Result of a live sale preview. Errors are surfaced via Success=false + Error message.
/// </summary>
public record SalePreview(
    bool Success,
    string? Error,
    List<SalePreviewLine> Lines,
    decimal TotalTaxable,
    decimal TotalCgst,
    decimal TotalSgst,
    decimal TotalIgst,
    decimal TotalCess,
    decimal RoundOff,
    decimal GrandTotal,
    string Signature
)
{
    /// <summary>
    /// A failure has an empty line list, every total zero and an empty signature.
    /// </summary>
    public static SalePreview Fail(string error)
        => new(false, error, new List<SalePreviewLine>(), 0m, 0m, 0m, 0m, 0m, 0m, 0m, "");
}
