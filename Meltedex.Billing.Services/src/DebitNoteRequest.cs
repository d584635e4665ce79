/*
 * Gathers caller input for raising a purchase-return debit note.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public class DebitNoteRequest
{
    public int PartyId { get; set; }
    public int? AgainstPurchaseInvoiceId { get; set; }
    public RefundMode RefundMode { get; set; }
    public string? Narration { get; set; }
    /// <summary>
    /// Set at construction to today's local date, with the time at midnight.
    /// </summary>
    public DateTime NoteDate { get; set; } = DateTime.Today;
    public List<InvoiceLineInput> Lines { get; set; } = new();
}
