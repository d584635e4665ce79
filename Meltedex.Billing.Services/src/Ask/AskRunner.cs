/*
 * Defines what an Ask run takes in (a plan, a string-based visibility check, optional context, a
 * history start and paging) and what it returns.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// When not given, Page is 0 and PageSize is 50.
/// </summary>
public sealed record AskRunRequest(
    AskPlan Plan,
    Func<string, bool> CanView,
    AskContext? Context = null,
    DateTime? CloudHistoryStart = null,
    int Page = 0,
    int PageSize = 50);

/// <param name="Steps">Per-step results.</param>
public sealed record AskRunResult(IReadOnlyList<AskStepResult> Steps, AskComposeResult? Compose);
