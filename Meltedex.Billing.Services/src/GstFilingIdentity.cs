/*
 * Lists the GST registrations a shop can file under and turns a chosen one into a filing treatment
 * for a date range. Resolve checks any selection against Choices and against effective dates
 * before building the treatment. When nothing is selected, it defers entirely to the period
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record GstFilingIdentity(GstScheme Scheme, string Gstin)
{
    public string Label => $"{Scheme} · {Gstin}";

    /// <summary>
    /// Periods without a GSTIN inherit the company's GSTIN. For example, a period with a null GSTIN
    /// under the company's current scheme equals the company entry, and Distinct keeps one of the
    /// two.
    /// </summary>
    public static IReadOnlyList<GstFilingIdentity> Choices(Company company) =>
        company.GstSchemePeriods.Select(p => new GstFilingIdentity(p.GstScheme, p.Gstin ?? company.Gstin ?? ""))
            .Append(new GstFilingIdentity(company.GstScheme, company.Gstin ?? ""))
            .Where(x => x.Scheme != GstScheme.Unregistered && !string.IsNullOrWhiteSpace(x.Gstin))
            .Distinct().OrderBy(x => x.Scheme).ThenBy(x => x.Gstin).ToList();

    /// <summary>
    /// The documents filed under <paramref name="selected"/>: those whose firm GSTIN snapshot is its
    /// GSTIN (compared case-insensitively), and those saved with no snapshot, which count under the
    /// company's own GSTIN as periods without one do. With no selection the firm's whole books
    /// are kept. The filter runs in the database on each document kind's FirmGstinSnapshot.
    /// </summary>
    public static IQueryable<T> Filter<T>(IQueryable<T> documents, GstFilingIdentity? selected, Company? company)
        where T : class
    {
        if (selected is null) return documents;
        var gstin = selected.Gstin.Trim().ToUpperInvariant();
        var companysOwn = string.Equals(company?.Gstin?.Trim(), gstin, StringComparison.OrdinalIgnoreCase);
        return documents.Where(d => EF.Property<string>(d, "FirmGstinSnapshot").ToUpper() == gstin
            || (companysOwn && EF.Property<string>(d, "FirmGstinSnapshot") == null));
    }

    public static GstSchemePeriodPolicy.Treatment? Resolve(Company company, DateTime from, DateTime to,
        GstFilingIdentity? selected, out string? refusal)
    {
        if (selected is null) return GstSchemePeriodPolicy.ForPeriod(company, from, to, out refusal);
        refusal = null;
        // A selection is current only if a matching period, or the company's own scheme, took
        // effect on or before the end date. A missing company effective date counts as always
        // effective.
        var current = company.GstSchemePeriods.Any(p => p.GstScheme == selected.Scheme &&
            (p.Gstin ?? company.Gstin ?? "") == selected.Gstin && p.EffectiveFrom.Date <= to.Date) ||
            (company.GstScheme == selected.Scheme && company.Gstin == selected.Gstin &&
             (company.GstSchemeEffectiveFrom ?? DateTime.MinValue).Date <= to.Date);
        // A reversed range, an identity Choices does not offer, or a registration not yet
        // effective sets the refusal message and returns null.
        if (to.Date < from.Date || !Choices(company).Contains(selected) || !current)
        {
            refusal = "Choose a GST registration recorded for this shop for this period.";
            return null;
        }
        // Takes the category from the latest matching period. The nullable cast makes
        // FirstOrDefault yield null rather than the enum default when no period matches.
        var category = company.GstSchemePeriods.Where(p => p.GstScheme == selected.Scheme &&
            (p.Gstin ?? company.Gstin ?? "") == selected.Gstin && p.EffectiveFrom.Date <= to.Date)
            .OrderByDescending(p => p.EffectiveFrom).Select(p => (CompositionCategory?)p.CompositionCategory).FirstOrDefault();
        // When no period matches, composition falls back to the company's category only if the
        // selection is the company's own registration.
        var selectedCategory = selected.Scheme == GstScheme.Composition
            ? category ?? (company.GstScheme == selected.Scheme && company.Gstin == selected.Gstin ? company.CompositionCategory : CompositionCategory.None)
            : CompositionCategory.None;
        return new(selected.Scheme, selectedCategory, from.Date, selected.Gstin);
    }
}
