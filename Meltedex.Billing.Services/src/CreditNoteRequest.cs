/*
 * Mutable request for raising a credit note against a party, with the date defaulting to today and
 * Lines to an empty list.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public class CreditNoteRequest
{
    public int PartyId { get; set; }
    public DateTime NoteDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Null when the note is not tied to a sales invoice.
    /// </summary>
    public int? AgainstSalesInvoiceId { get; set; }

    public RefundMode RefundMode { get; set; }
    public List<InvoiceLineInput> Lines { get; set; } = new();
    public string? Narration { get; set; }
}
