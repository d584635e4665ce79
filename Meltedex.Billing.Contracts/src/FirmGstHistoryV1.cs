namespace Meltedex.Billing.Contracts;

/// <summary>
/// The historical GST scheme + composition category for a firm.
/// </summary>
public sealed record FirmGstHistoryV1(
    int Scheme,
    int CompositionCategory,
    DateOnly? EffectiveFrom,
    System.Collections.Generic.IReadOnlyList<FirmGstPeriodV1> Periods,
    DateTime? EffectiveAt = null);
