/*
 * One list row per debit note; AgainstBill and Reason may be null.
 */
namespace Meltedex.Billing.Services;

public record DebitNoteRow(
    int Id,
    string Number,
    DateTime Date,
    string Party,
    string? AgainstBill,
    decimal Amount,
    string Status,
    string? Reason);
