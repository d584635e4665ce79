/*
 * Resolves and checks the firm's GSTIN as recorded on documents. Legacy documents without a
 * snapshot get one from the company's current or period-specific GSTIN, and snapshots are checked
 * to be short alphanumeric strings. StageLegacySnapshots only changes tracked entities; saving is
 * left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    public static class FirmGstIdentity
    {
        /// <summary>
        /// Returns false only when the periods give no single answer. Unregistered always resolves
        /// to an empty string, and an existing snapshot is returned as it is.
        /// </summary>
        public static bool TryResolveLegacy(Company company, GstScheme scheme, string snapshot,
            DateTime documentDate, out string identity)
        {
            identity = scheme == GstScheme.Unregistered ? "" : snapshot;
            if (identity != null || company is null) {
                return true;
            }
            if (company.GstSchemePeriods.Count == 0) {
                identity = company.Gstin;
                return true;
            }
            // These are the latest-starting periods of the same scheme that started on or before
            // the document's day, with a period's own GSTIN falling back to the company's. Duplicates
            // are compared without regard to case, so two periods giving the same number in different
            // case still count as one.
            var started = company.GstSchemePeriods
                .Where(p => p.GstScheme == scheme && p.EffectiveFrom.Date <= documentDate.Date)
                .ToList();
            DateTime latest = started.Select(p => p.EffectiveFrom.Date).DefaultIfEmpty().Max();
            List<string> identities = [.. started
                .Where(p => p.EffectiveFrom.Date == latest)
                .Select(p => p.Gstin ?? company.Gstin)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            if (identities.Count != 1) return false;
            identity = identities[0];
            return true;
        }

        /// <summary>
        /// Null passes, because a period may have no GSTIN of its own.
        /// </summary>
        public static bool IsSafeSnapshot(string value) =>
            value is null || (value.Length <= 15 && value.All(char.IsAsciiLetterOrDigit));

        public static string ForPrint(GstScheme scheme, string snapshot, Company company) =>
            scheme == GstScheme.Unregistered ? "" : snapshot ?? company.Gstin ?? "";

        /// <summary>
        /// Compatibility backfill for documents created before immutable firm-GST snapshots.
        /// </summary>
        public static void StageLegacySnapshots(BillingDbContext db, Company company) {
            // Unregistered documents get an empty string rather than null, so running this again
            // skips them. Registered ones take the company's current GSTIN, or an empty string if
            // the company has none.
            foreach (SalesInvoice invoice in db.SalesInvoices.Where(x => x.FirmGstinSnapshot == null))
                invoice.FirmGstinSnapshot = ForPrint(invoice.GstSchemeSnapshot, null, company);
            foreach (PurchaseInvoice invoice in db.PurchaseInvoices.Where(x => x.FirmGstinSnapshot == null))
                invoice.FirmGstinSnapshot = ForPrint(invoice.GstSchemeSnapshot, null, company);
            foreach (CreditNote note in db.CreditNotes.Where(x => x.FirmGstinSnapshot == null))
                note.FirmGstinSnapshot = ForPrint(note.GstSchemeSnapshot, null, company);
            foreach (DebitNote note in db.DebitNotes.Where(x => x.FirmGstinSnapshot == null))
                note.FirmGstinSnapshot = ForPrint(note.GstSchemeSnapshot, null, company);
            foreach (ExpenseEntry entry in db.ExpenseEntries.Where(x => x.FirmGstinSnapshot == null))
                entry.FirmGstinSnapshot = ForPrint(entry.GstSchemeSnapshot, null, company);
        }
    }
}
