using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Request to exercise the configured print path.
/// </summary>
public sealed record TestPrintRequest(UI.Common.PrinterTestKind Kind, Company Company, bool Setup = false);
