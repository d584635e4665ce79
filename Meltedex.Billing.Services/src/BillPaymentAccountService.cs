/*
 * Reads the firm's UPI receiving accounts from the company's stored payment-accounts JSON and
 * decides whether the bill screen offers an account picker. UpiBanks keeps UPI accounts that carry
 * a ledger sync id, puts the default first, and returns only those whose ledger is a non-system
 * bank or cash ledger, keyed by that ledger's Id. Choice works from the effective accounts, which
 * also depend on the invoice template JSON. With two or more accounts, an active cloud firm link's
 * flag can switch the choice on or off. Each call opens, reads without tracking and disposes its
 * own context.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// Bill-display side of the UPI receive-account choice. Two reads:
// the list of UPI accounts for the picker, and
// the resolved choice driving its visibility.
public sealed class BillPaymentAccountService(IDbContextFactory<BillingDbContext> factory)
{
    // The firm's available UPI accounts, each joined to its linked cash ledger.
    public IReadOnlyList<UpiBank> UpiBanks()
    {
        using var db = factory.CreateDbContext();
        var company = db.Companies.AsNoTracking()
                          .Select(c => c.PaymentAccountsJson).FirstOrDefault();
        var upi = PaymentAccounts.Parse(company).Where(a => a.IsUpi && a.LedgerSyncId.HasValue)
                                 .OrderByDescending(a => a.IsDefault).ToList();
        // Returning here skips the ledger query when no UPI account is linked.
        if (upi.Count == 0) return Array.Empty<UpiBank>();

        var ids = upi.Select(a => a.LedgerSyncId!.Value).ToList();
        var ledgers = db.Ledgers.AsNoTracking()
                         .Where(l => ids.Contains(l.SyncId) && l.IsBankCash && !l.IsSystem)
                         .Select(l => new { l.Id, l.SyncId })
                         .ToList()
                         .ToDictionary(l => l.SyncId, l => l.Id);

        // Accounts whose ledger is missing, is a system ledger or is not bank or cash are dropped,
        // and the default-first order is kept.
        return upi.Where(a => ledgers.ContainsKey(a.LedgerSyncId!.Value))
                   .Select(a => new UpiBank(ledgers[a.LedgerSyncId!.Value], a.DisplayName, a.IsDefault))
                   .ToList();
    }

    // The resolved bill-display choice.
    public BillAccountChoice Choice()
    {
        using var db = factory.CreateDbContext();
        var co = db.Companies.AsNoTracking()
                    .Select(c => new { c.PaymentAccountsJson, c.InvoiceTemplateJson }).FirstOrDefault();
        if (co is null) return BillAccountChoice.None;
        var upi = PaymentAccounts.Effective(co.PaymentAccountsJson, co.InvoiceTemplateJson)
                                  .OrderByDescending(a => a.IsDefault).ToList();
        // With fewer than two accounts there is nothing to pick between, so both flags are false.
        if (upi.Count < 2) return new BillAccountChoice(upi, false, false);

        var linkEnabled = db.CloudFirmLinks.AsNoTracking()
            .Where(l => l.LinkState == CloudFirmLinkState.Linked)
            .Select(l => (bool?)l.BillAccountChoiceEnabled)
            .FirstOrDefault();
        // With no active link the result is (upi, true, false). An active link with the flag true
        // gives (upi, true, false), and with the flag false it gives (upi, false, true). The third
        // value is therefore true only when an active link turned the choice off.
        return linkEnabled switch
        {
            null => new BillAccountChoice(upi, true, false),
            var e => new BillAccountChoice(upi, e.Value, !e.Value),
        };
    }
}
