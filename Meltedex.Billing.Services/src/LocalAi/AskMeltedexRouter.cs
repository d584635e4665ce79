/*
 * Holds the model's proposed route as plain text and number fields, and pairs a final route with
 * the source that produced it.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>Provider-independent model proposal; never SQL and never a write command.</summary>
internal sealed class AskMeltedexModelRoute
{
    /// <summary>
    /// Capability and Kind can still be null after deserialization when the JSON omits these keys.
    /// </summary>
    public string Capability { get; set; }
    public string Kind { get; set; }
    public string? Number { get; set; }
    public string? Challan { get; set; }
    public string? SupplierBill { get; set; }
    public string? Party { get; set; }
    public decimal? Amount { get; set; }
}

/// <summary>A routed Ask Meltedex request together with the source that produced it.</summary>
public sealed record AskMeltedexRoutingResult(
    AskMeltedexRoute Route,
    RouteSource Source);
