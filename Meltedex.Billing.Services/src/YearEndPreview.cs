using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Preview of what a Year End action would do given the current state.
/// </summary>
public record YearEndPreview(
    string  CurrentLabel,
    DateTime CurrentEnd,
    decimal NetProfit,
    string   NextLabel,
    DateTime NextStart,
    DateTime NextEnd);
