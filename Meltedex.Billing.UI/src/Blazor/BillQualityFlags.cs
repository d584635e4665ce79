/*
 * Marks on one line of a bill read by the local bill reader; None when nothing about the line
 * needs a second look.
 */
namespace Meltedex.Billing.UI.Blazor;

[Flags]
public enum BillQualityFlags
{
    None = 0,
}
