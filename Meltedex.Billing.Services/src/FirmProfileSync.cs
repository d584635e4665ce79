/*
 * Converts a Company into a numbered FirmProfileV1 revision, checks a revision's fields, writes a
 * revision back onto a Company, and tells whether the Company already equals a revision. Holds
 * rebuilds the local snapshot with From and compares the two records, after applying the same
 * ledger-link preservation that Apply uses, so a Company that has just applied a revision compares
 * equal to it. Invoice template and payment accounts are written together through
 * ApplyPaymentDetails, which takes either the full account-set path or a legacy template-only
 * path. GST history is carried inside the revision but is validated, applied and compared through
 * FirmGstHistorySync.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Own-record reconciliation between <c>Company</c> and <c>FirmProfileV1</c>. Unlike party rows, a
/// firm profile is one row and one identity; there is nothing to pair or to merge.
///
/// <see cref="Fields"/> is the declared primary->device surface of the profile.
/// </summary>
public static class FirmProfileSync
{
    /// <summary>Mirrors server FirmProfileV1.Payload.cs (the transport guardrail).</summary>
    public const int MaximumPayloadChars = 245_760;

    /// <summary>
    /// GstHistory is not in this list, although From fills it and Holds compares it.
    /// </summary>
    public static readonly IReadOnlyList<string> Fields =
    [
        "Name", "Address", "City", "Pincode", "StateCode", "Gstin", "Pan",
        "Email", "Phone", "InvoiceTerms", "InvoiceTemplateJson", "ItemEntryOptionsJson",
        "SecondaryLanguageCode", "DefaultItemCategory", "DefaultOpdFee", "BusinessType",
        "BooksLockedUpto", "WhatsAppSettingsJson", "PaymentAccountsJson"
    ];

    /// <summary>
    /// In the payload, null means "not carried": carryTemplate false leaves InvoiceTemplateJson
    /// null, which marks a legacy capture. A carried but missing template becomes an empty string,
    /// and so do missing payment accounts. BooksLockedUpto keeps only its date.
    /// </summary>
    public static FirmProfileV1 From(Company c, Guid firmId, long expected, long revision, bool carryTemplate = true) => new(
        FirmId: firmId, ExpectedRevision: expected, Revision: revision,
        Name: c.Name, Address: c.Address, City: c.City, Pincode: c.Pincode,
        StateCode: c.StateCode, Gstin: c.Gstin, Pan: c.Pan, Email: c.Email, Phone: c.Phone,
        InvoiceTerms: c.InvoiceTerms, InvoiceTemplateJson: carryTemplate ? (c.InvoiceTemplateJson ?? string.Empty) : null,
        ItemEntryOptionsJson: c.ItemEntryOptionsJson,
        SecondaryLanguageCode: c.SecondaryLanguageCode, DefaultItemCategory: c.DefaultItemCategory,
        DefaultOpdFee: new DecimalText(c.DefaultOpdFee), BusinessType: (int)c.BusinessType,
        BooksLockedUpto: c.BooksLockedUpto is { } d ? DateOnly.FromDateTime(d) : null,
        WhatsAppSettingsJson: c.WhatsAppSettingsJson,
        GstHistory: FirmGstHistorySync.From(c),
        PaymentAccountsJson: c.PaymentAccountsJson ?? string.Empty);

    /// <summary>
    /// Revision must be at least 1 and not below ExpectedRevision: expected 4 with revision 5
    /// passes, and expected 5 with revision 4 fails. Name is measured after trimming. StateCode
    /// must be exactly two characters. GSTIN may be absent but is at most 15 characters. Payment
    /// accounts are parsed and checked for duplicates only when the field is carried.
    /// </summary>
    public static bool IsValid(FirmProfileV1 p) =>
        p.FirmId != Guid.Empty &&
        p.Revision >= 1 &&
        p.ExpectedRevision >= 0 &&
        p.Revision >= p.ExpectedRevision &&
        !string.IsNullOrWhiteSpace(p.Name) && p.Name.Trim().Length <= 200 &&
        p.StateCode is { Length: 2 } && (p.Gstin is null || p.Gstin.Length <= 15) &&
        !string.IsNullOrWhiteSpace(p.DefaultItemCategory) &&
        p.SecondaryLanguageCode.Length > 0 && p.SecondaryLanguageCode.Length <= 10 &&
        p.DefaultOpdFee.Value >= 0 &&
        Enum.IsDefined(typeof(BusinessType), p.BusinessType) &&
        (p.GstHistory is null || FirmGstHistorySync.IsValid(p.GstHistory)) &&
        (p.PaymentAccountsJson is null
            || ValidPaymentAccounts(PaymentAccounts.Parse(p.PaymentAccountsJson)));

    /// A revision is safe to persist only when the account IDENTITIES are consistent. The account
    /// graph travels whole, so — unlike party rows — there is no pair side to match or skip: the
    /// check is the graph's own integrity. No two accounts may share a LedgerSyncId, and no two
    /// accounts may carry the same bank account number.
    private static bool ValidPaymentAccounts(IReadOnlyList<PaymentAccount> accounts) =>
        !accounts.Where(a => a.LedgerSyncId is not null)
                 .GroupBy(a => a.LedgerSyncId!.Value).Any(g => g.Count() > 1)
        && !accounts.Where(a => !string.IsNullOrWhiteSpace(a.BankAccount))
                    .GroupBy(a => new string(a.BankAccount!.Where(char.IsLetterOrDigit).ToArray()),
                             StringComparer.OrdinalIgnoreCase)
                    .Any(g => g.Count() > 1);

    public static void Apply(Company c, FirmProfileV1 p)
    {
        // The name is trimmed here, matching the trimmed length check in IsValid.
        c.Name = p.Name.Trim();
        c.Address = p.Address;
        c.City = p.City;
        c.Pincode = p.Pincode;
        c.StateCode = p.StateCode;
        c.Gstin = p.Gstin;
        c.Pan = p.Pan;
        c.Email = p.Email;
        c.Phone = p.Phone;
        c.InvoiceTerms = p.InvoiceTerms;
        // Bank + template share one SyncSerialized row on every platform; apply one validated snapshot.
        ApplyPaymentDetails(c, p.InvoiceTemplateJson, p.PaymentAccountsJson);
        // Written after ApplyPaymentDetails; the shown code does not make these fields depend on
        // that order.
        c.ItemEntryOptionsJson = p.ItemEntryOptionsJson;
        c.SecondaryLanguageCode = p.SecondaryLanguageCode;
        c.DefaultItemCategory = p.DefaultItemCategory;
        c.DefaultOpdFee = p.DefaultOpdFee.Value;
        c.BusinessType = (BusinessType)p.BusinessType;
        // The stored lock date is midnight of the payload's date.
        c.BooksLockedUpto = p.BooksLockedUpto?.ToDateTime(TimeOnly.MinValue);
        c.WhatsAppSettingsJson = p.WhatsAppSettingsJson;
        // A revision without GST history leaves the local history as it is.
        if (p.GstHistory is not null)
            FirmGstHistorySync.Apply(c, p.GstHistory);
        // The revision number is recorded after all fields are written, so the Company claims the
        // revision only once it holds the revision's values.
        c.ProfileRevision = p.Revision;
        c.ModifiedAt = DateTime.UtcNow;
    }

    public static void ApplyPaymentDetails(Company c, string? templateJson, string? accountsJson)
    {
        // Modern captured rows carry the whole account set. Existing checksummed clients send BOTH
        // fields and still render bank details from the ledger-linked template, so a valid account
        // array means that same MirrorDefault transaction must run — regardless of whether the template
        // bytes changed. Older accounts-only revisions keep the previous edit-relink fallback.
        if (accountsJson is not null)
        {
            // An empty string clears the template to null, reversing From's mapping of a missing
            // template to empty.
            if (templateJson is not null) // null = pre-templates capture: template bytes stay local
                c.InvoiceTemplateJson = templateJson.Length == 0 ? null : templateJson;
            // Ledger links and review flags already stored locally are kept before the set is
            // saved.
            var incoming = PreserveExistingLedgerLinks(c.PaymentAccountsJson, accountsJson);
            c.PaymentAccountsJson = PaymentAccounts.Serialize(incoming);
            // Runs after the merged set is saved, so the template mirrors the default account of
            // the merged set and not the raw incoming one.
            c.InvoiceTemplateJson = PaymentAccounts.MirrorDefault(c.InvoiceTemplateJson, incoming);
            return;
        }
        if (templateJson is null) return; // neither payload field — nothing to reconcile

        // Legacy revision: six scalars only. Keep the old behavior: relink when the bank account
        // itself changed, preserving an account that still belongs to the old default.
        var wasDefault = PaymentAccounts.LegacyFrom(c.InvoiceTemplateJson); // pre-write truth
        // The same empty-to-null rule as the modern path.
        c.InvoiceTemplateJson = templateJson.Length == 0 ? null : templateJson;
        var isDefault = PaymentAccounts.LegacyFrom(c.InvoiceTemplateJson);
        // Relinking happens only when the Company already stores accounts and the default bank
        // details actually changed between the old and new template.
        if (c.PaymentAccountsJson is not null && !wasDefault.SameDetails(isDefault))
        {
            var merged = PaymentAccounts.AfterLegacyEdit(
                PaymentAccounts.Parse(c.PaymentAccountsJson), wasDefault, isDefault);
            // A null serialization is stored as an empty string.
            c.PaymentAccountsJson = PaymentAccounts.Serialize(merged) ?? string.Empty;
        }
    }

    /// Never let an incoming account set discard a ledger link or review flag the local row already
    /// holds. Preserve them only at the exact previous account id with the same bank account.
    private static IReadOnlyList<PaymentAccount> PreserveExistingLedgerLinks(string? existingJson, string incomingJson)
    {
        // Local accounts are indexed by exact, case-sensitive Id.
        var previous = PaymentAccounts.Parse(existingJson).ToDictionary(a => a.Id, StringComparer.Ordinal);
        return PaymentAccounts.Parse(incomingJson).Select(a =>
        {
            // Example: a stored account "a1" has bank account " 123 " and ledger link L. An
            // incoming "a1" with "123" and no link gets L. An incoming "a1" with "124" keeps no
            // link.
            if (!previous.TryGetValue(a.Id, out var old) ||
                !string.Equals(a.BankAccount?.Trim(), old.BankAccount?.Trim(), StringComparison.OrdinalIgnoreCase))
                return a;
            // Values the incoming account already carries win. Only its nulls are filled from the
            // stored account.
            return a with
            {
                LedgerSyncId = a.LedgerSyncId ?? old.LedgerSyncId,
                OpeningBalanceReviewNeeded = a.OpeningBalanceReviewNeeded ?? old.OpeningBalanceReviewNeeded,
            };
        }).ToList();
    }

    /// <summary>
    /// Passing the template flag keeps a legacy capture's null template from being turned into an
    /// empty string, so both sides agree on it.
    /// </summary>
    public static bool Holds(Company c, FirmProfileV1 p)
    {
        // Payload snapshot comes straight off the wire; template null = legacy capture.
        var local = From(c, p.FirmId, p.ExpectedRevision, p.Revision, p.InvoiceTemplateJson is not null);

        // Accounts null = pre-payment-accounts capture: neutralize the field (both sides) so the
        // comparison is as it was before bank accounts existed.
        if (p.PaymentAccountsJson is null) local = local with { PaymentAccountsJson = null };
        // This is the same account set Apply would store, so a Company that applied p compares
        // equal to it.
        var wanted = p.PaymentAccountsJson is null ? p
            : p with { PaymentAccountsJson = PaymentAccounts.Serialize(
                PreserveExistingLedgerLinks(c.PaymentAccountsJson, p.PaymentAccountsJson)) ?? string.Empty };
        // Uses record value equality with GstHistory blanked on both sides, because
        // FirmGstHistorySync compares the history separately.
        if (local with { GstHistory = null } != wanted with { GstHistory = null, Name = p.Name.Trim() }) return false;
        return p.GstHistory is null || FirmGstHistorySync.Matches(c, p.GstHistory);
    }
}
