/*
 * Carries the input for creating a sales order, quotation or delivery challan: a date that
 * defaults to today, the party, an initially empty line list and challan details.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public class SalesOrderRequest
{
    public DateTime OrderDate { get; set; } = DateTime.Today;
    public int PartyId { get; set; }
    public string? Narration { get; set; }
    public bool IsQuotation { get; set; }
    public List<InvoiceLineInput> Lines { get; set; } = [];
    public bool IsDeliveryChallan { get; set; }
    public DeliveryChallanReason ChallanReason { get; set; }
    public string? VehicleNumber { get; set; }
    public DateTime? ValidUntil { get; set; }
}
