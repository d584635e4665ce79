/*
 * Which sales bills a bill list shows: all of them, credit bills still standing, bills with a
 * return against them, or cancelled bills. GstOnly is the scope the month-end sales list report
 * asks for; the bill query applies no filter of its own for it.
 */
namespace Meltedex.Billing.Services;

public enum SalesListScope
{
    All,
    Credit,
    Returned,
    Cancelled,
    GstOnly
}
