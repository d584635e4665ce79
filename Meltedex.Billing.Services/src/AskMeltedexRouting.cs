/*
 * How sure a routing or a reading is, and which part of Ask Meltedex a question was sent to: a
 * figure from the books, a document to find, or a how-to.
 */
namespace Meltedex.Billing.Services;

/// <summary>How sure a route or an interpretation is; only Confident runs without a confirm.</summary>
public enum RouteConfidence
{
    /// <summary>Explicit signals settled it.</summary>
    Confident,
    /// <summary>Read with words left over; confirmed before it runs.</summary>
    Statistical,
    /// <summary>A fallback when nothing settled it.</summary>
    Inconclusive,
}

/// <summary>What a question asks Ask Meltedex for.</summary>
public enum AskMeltedexCapability
{
    /// <summary>Figures from the books.</summary>
    Report,
    /// <summary>A bill or voucher to open.</summary>
    FindDocument,
    /// <summary>How to do something in the program.</summary>
    HowTo,
}
