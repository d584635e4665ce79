/*
 * Holds one routing outcome: capability, optional document filter, how-to topic, confidence and
 * rejection reason.
 */
namespace Meltedex.Billing.Services;

public sealed record AskMeltedexRoute(
    AskMeltedexCapability Capability,
    DocumentFilter? Document = null,
    string? HowToTopic = null,
    RouteConfidence Confidence = RouteConfidence.Confident,
    string? RejectedReason = null);
