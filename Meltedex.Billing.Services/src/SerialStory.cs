using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// One serial number's full journey through the business, as a list of dated steps, together with the serial's
/// own fields and its warranty end date.
/// </summary>
public sealed record SerialStory(
    int SerialId,
    int ItemId,
    string ItemName,
    string? Number,
    string? Number2,
    SerialStatus Status,
    IReadOnlyList<SerialStoryStep> Steps,
    DateTime? WarrantyTill);
