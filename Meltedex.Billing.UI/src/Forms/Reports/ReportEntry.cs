using Meltedex.Billing.Services;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>One exportable Blazor experience that appears under the Reports tab.</summary>
internal sealed record ReportEntry(
    string Id,
    string MenuKey,
    string Group,
    string HintKey,
    ReportTime Time,
    Func<DateTime, DateTime, string>? FileName = null,
    Action<ExcelReport, DateTime, DateTime>? Write = null,
    bool InPack = true,
    string? TitleKey = null,
    string? ScreenOnlyKey = null,
    string? ScreenView = null,
    string? TitleText = null,
    string? HintText = null);
