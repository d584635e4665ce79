/*
 * Read-only records that report how much of an invoice was returned and list credit notes as flat
 * rows.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public record InvoiceReturnInfo(
    bool FullyReturned,
    decimal ReturnedAmount,
    string? CreditNoteReference);

/// <summary>
/// Status is plain text; Party, AgainstBill and Reason may be null.
/// </summary>
public record CreditNoteRow(
    int Id, string Number, DateTime Date, string? Party,
    string? AgainstBill, decimal Amount, string Status, string? Reason);
