/*
 * How a report row in the reports hub reads time: over a chosen period, as on one chosen day, as
 * it stands today, or only on its own screen with no file of its own.
 */
namespace Meltedex.Billing.UI.Forms.Reports;

public enum ReportTime
{
    Period,
    AsOn,
    Now,
    ScreenOnly,
}
