namespace Meltedex.Billing.Services;

/// <summary>A normalised question: the intent plus any window and limit pulled from it.</summary>
public sealed record AskDalrovioQuery(
    AskDalrovioIntent Intent,
    DateTime? From = null,
    DateTime? To = null,
    int Limit = 10,
    int Days = 30);
