/*
 * Carries the inputs for recording an expense bill and for paying against an existing one as plain
 * mutable request objects with defaults. Nothing in these classes checks the amounts or ledger
 * ids.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class ExpenseCreateRequest
{
    /// <summary>
    /// Defaults to today's local date with no time part, so a request that never sets it books on
    /// the day it was built.
    /// </summary>
    public DateTime ExpenseDate { get; set; } = DateTime.Today;
    public int ExpenseLedgerId { get; set; }
    public int? PartyId { get; set; }
    public string? SupplierBillNumber { get; set; }
    public DateTime? SupplierBillDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidNowAmount { get; set; }
    public int? PaidFromLedgerId { get; set; }
    public PaymentMode PaymentMode { get; set; }
    /// <summary>
    /// Optional list, so it can be left null.
    /// </summary>
    public List<AccountPaymentPartInput>? PaymentParts { get; set; }
    public bool ClaimInputTax { get; set; }
    public decimal GstRate { get; set; }
    public string? Narration { get; set; }
}

public sealed class ExpensePaymentRequest
{
    public int ExpenseEntryId { get; set; }
    /// <summary>
    /// Same default as ExpenseDate: the local date with no time part.
    /// </summary>
    public DateTime PaymentDate { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    public int PaidFromLedgerId { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public List<AccountPaymentPartInput>? PaymentParts { get; set; }
    public string? RefNumber { get; set; }
    public string? Narration { get; set; }
}
