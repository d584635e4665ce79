/*
 * Carries the input for one purchase order: supplier party, order date (defaulting to today),
 * expected date, lines and narration.
 */
namespace Meltedex.Billing.Services;

/// <summary>One purchase order: dated, held, possibly converted to a bill later.</summary>
public class PurchaseOrderRequest
{
    public int PartyId { get; set; }

    public DateTime OrderDate { get; set; } = DateTime.Today;

    public DateTime? ExpectedDate { get; set; }

    public List<InvoiceLineInput> Lines { get; set; } = new();

    public string? Narration { get; set; }
}
