/*
 * Record holding one row of a tax report; every value is fixed at construction except the
 * reconciliation flag.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>One row from an ASK Tax Report (inward) or Statement of Supplies (outward).</summary>
public sealed record GstRow
{
    public DateTime Date { get; init; }
    public string Direction { get; init; } = "";        // "INWARD" | "OUTWARD"
    public string Head { get; init; }                   // IGST / CGST / SGST
    public decimal Taxable { get; init; }
    public decimal Tax { get; init; }
    public string? Hsn { get; init; }
    public decimal? Rate { get; init; }
    public string Document { get; init; } = "";
    /// <summary>
    /// The only settable member, so a row can be marked during matching without being rebuilt.
    /// Record equality includes it, so setting it changes whether two otherwise identical rows
    /// compare equal.
    /// </summary>
    public bool OnAskedSide { get; set; }
}
