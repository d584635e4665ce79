/*
 * Answers which GST scheme, composition category and GSTIN govern a single date or an inclusive
 * date range, using the company's recorded scheme periods. ForDocument is the single-date lookup
 * the others build on. ForPeriod uses it when no periods exist, ApplyCurrentTreatment copies its
 * answer for today onto the company, and CorrectionError compares its answer for a new date with a
 * document's original scheme. ForPeriod and NewDocumentError instead return a refusal message when
 * the periods leave a date or range uncovered. Only ApplyCurrentTreatment writes anything.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Resolves the GST treatment that applies to a dated leg of a draft — the GST
/// mirror of <see cref="FinancialYearPolicy"/>.
/// </summary>
/// <remarks>
/// <para>
/// This is deliberately a place to ask a <b>question</b>, not a copy of the state. A firm
/// keeps every period it has ever operated under in
/// <see cref="Company.GstSchemePeriods"/>
/// , and the current scheme and
/// CMP bucket simply mirror the newest one. A document that asked the current mirror for its
/// tax treatment would therefore be re-cut whenever the firm moved on.
/// </para>
/// <para>
/// <b>Fail closed, do not guess.</b> When the periods cover part of a requested range but not
/// all of it, the answer is refusal — the caller must not fall back to "today's" scheme.
/// Picking "today's" treatment would tax a bill dated under the old scheme as though the firm
/// operated the new one, so the figures on it would be wrong for the return the firm has to file.
/// </para>
/// </remarks>
public static class GstSchemePeriodPolicy
{
    /// <summary>
    /// A requested range crosses a GST scheme change and therefore cannot be valued under one
    /// treatment. One return cannot carry both, so the range has to be split and each half
    /// answered separately.
    /// </summary>
    public const string PeriodCrossesSchemeChangeMessage =
        "This firm's GST scheme changes inside the selected period, so one return cannot cover it. "
        + "Choose a range that sits entirely before or entirely after the change.\n"
        + "चुनी अवधि के बीच में GST योजना बदली है — एक ही अवधि चुनें।";

    /// <summary>
    /// The range is valued under no treatment at all — its opening gap, pre-history or a broken
    /// boundary — so rather than reach back to the current scheme the operator is asked to
    /// record one.
    /// </summary>
    public const string NoTreatmentRecordedMessage =
        "This firm has no recorded GST treatment covering the whole of the selected period, so a return for it cannot be "
        + "prepared here. Check the GST periods in Company Setup.\n"
        + "चुनी अवधि के लिए GST जानकारी दर्ज नहीं है — कंपनी सेटअप में जाँचें।";

    /// <summary>
    /// The treatment in force for a single document date.
    /// </summary>
    /// <remarks>
    /// Total by construction: a <b>single</b> date never has a partial or missing
    /// <i>return</i>, so there is no "uncovered" case to refuse. A date inside no probed period
    /// falls back to the mirror, which the write paths keep aligned with the newest one —
    /// behaviour is unchanged for any firm whose periods have never been advanced.
    /// </remarks>
    public static Treatment ForDocument(Company company, DateTime documentDate)
    {
        ArgumentNullException.ThrowIfNull(company);

        // Only dates are compared, so time of day never moves a boundary, and an open EffectiveTo
        // runs forever. When overlapping periods both match, the one that started latest wins. For
        // example, periods from 1 Apr (open) and from 1 Oct both match 15 Nov, and the 1 Oct one
        // is chosen.
        CompanyGstSchemePeriod? period = company.GstSchemePeriods
            .Where(p => p.EffectiveFrom.Date <= documentDate.Date &&
                        (!p.EffectiveTo.HasValue || p.EffectiveTo.Value.Date >= documentDate.Date))
            .OrderByDescending(p => p.EffectiveFrom)
            .FirstOrDefault();

        // When no period matches, the answer comes from the company's own scheme fields, with
        // DateTime.MinValue when no start is recorded. A period without its own GSTIN borrows the
        // company's.
        return period is null
            ? new Treatment(
                company.GstScheme,
                company.CompositionCategory,
                company.GstSchemeEffectiveFrom ?? DateTime.MinValue,
                company.Gstin)
            : new Treatment(period.GstScheme, period.CompositionCategory, period.EffectiveFrom, period.Gstin ?? company.Gstin);
    }

    /// <summary>
    /// The single treatment that covers an entire inclusive range, or a refusal.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> with <paramref name="refusal"/> set when the periods
    /// <i>partially</i> cover the range — i.e. a scheme change happens inside it — because no
    /// single treatment describes the return then. Refusing (rather than falling back to
    /// <c>ForDocument(company, from)</c>) is deliberate: for a CMP firm that crossed into
    /// REGULAR inside the range, an opening-treatment answer would produce an all-zero return
    /// against its real tax liability.
    ///
    /// A missing or partial period is likewise a hard refusal, because no single treatment
    /// describes the range. A firm with no periods on file at all is answered by
    /// <see cref="ForDocument"/> for the start of the range.
    /// </remarks>
    public static Treatment? ForPeriod(Company company, DateTime from, DateTime to, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(company);
        refusal = null;
        // An inverted range, such as 31 Mar to 1 Mar, is refused with the no-treatment message
        // rather than swapped.
        if (to.Date < from.Date) { refusal = NoTreatmentRecordedMessage; return null; }

        // Sorting by start makes covering[0] the earliest period touching the range, which the
        // checks below treat as the opening treatment and the anchor for finding gaps.
        var periods = company.GstSchemePeriods.OrderBy(p => p.EffectiveFrom).ToList();
        // Having no periods at all is not a refusal: the single-date answer for the start of the
        // range applies, so the company's own fields decide.
        if (periods.Count == 0) return ForDocument(company, from);
        // Keeps every period that overlaps the range at all, including ones starting before from
        // or ending after to, in start order.
        var covering = periods.Where(p => p.EffectiveFrom.Date <= to.Date &&
                                          (!p.EffectiveTo.HasValue || p.EffectiveTo.Value.Date >= from.Date)).ToList();

        // The opening treatment must already govern when the range begins. Otherwise there is
        // an uncovered gap or the requested range is pre-history, and falling back to the
        // "first period decides everything" behaviour would guess.
        if (covering.Count == 0 || covering[0].EffectiveFrom.Date > from.Date)
        { refusal = NoTreatmentRecordedMessage; return null; }

        // Holds the latest end date reached by the periods walked so far; null until the first
        // one.
        DateTime? coveredUntil = null;
        foreach (var period in covering)
        {
            if (coveredUntil is { } coveredEnd)
            {
                // Once an open-ended period has been walked, the rest of time is covered, so later
                // periods cannot open a gap.
                if (coveredEnd >= DateTime.MaxValue.Date) break;
                // Each period must start no later than the day after the coverage so far. With
                // coverage to 30 Sep, a period from 1 Oct continues it, but one from 5 Oct leaves
                // a gap and is refused.
                if (period.EffectiveFrom.Date > coveredEnd.AddDays(1))
                { refusal = NoTreatmentRecordedMessage; return null; }
            }

            // Taking the maximum end, rather than the last one walked, stops a short period nested
            // inside a longer one from shrinking coverage.
            DateTime periodEnd = period.EffectiveTo?.Date ?? DateTime.MaxValue.Date;
            if (coveredUntil is null || periodEnd > coveredUntil)
                coveredUntil = periodEnd;
        }

        // Coverage must reach the last day of the range; periods ending 30 Sep cannot answer a
        // range to 31 Dec.
        if (coveredUntil is null || coveredUntil.Value < to.Date)
        { refusal = NoTreatmentRecordedMessage; return null; }

        var opening = new Treatment(
            covering[0].GstScheme,
            covering[0].CompositionCategory,
            covering[0].EffectiveFrom,
            covering[0].Gstin ?? company.Gstin);

        // Any overlapping period with a different scheme, composition category or effective GSTIN
        // (compared case-insensitively) refuses the range. Example: Composition from 1 Apr to 30
        // Sep, then Regular from 1 Oct with no end. The range 1 Jul to 31 Dec passes the gap
        // checks but is refused here. The range 1 Oct to 31 Dec overlaps only the Regular period,
        // so that period is returned.
        bool crossesSchemeChange = covering.Any(p =>
            p.GstScheme != opening.GstScheme ||
            p.CompositionCategory != opening.CompositionCategory ||
            !string.Equals(p.Gstin ?? company.Gstin, opening.Gstin, StringComparison.OrdinalIgnoreCase));
        if (crossesSchemeChange) { refusal = PeriodCrossesSchemeChangeMessage; return null; }

        // Adjacent periods with identical treatment do not split a range; the earliest one's start
        // is reported.
        return opening;
    }

    /// <summary>
    /// Writes the treatment in force on <paramref name="today"/> into the company's decision
    /// fields. Back-compat only — see <see cref="Company.NormalizeGstSchemeHistory"/>.
    /// </summary>
    public static void ApplyCurrentTreatment(Company company, DateTime today)
    {
        // Uses the fallback lookup, so when no period covers today the company's fields are
        // written back onto themselves.
        Treatment current = ForDocument(company, today);
        company.GstScheme = current.GstScheme;
        // The category is reset to None for any scheme other than Composition.
        company.CompositionCategory = current.GstScheme == GstScheme.Composition
            ? current.CompositionCategory
            : CompositionCategory.None;
        // MinValue arises only from the fallback with no recorded start, or from a period starting
        // at MinValue. In both cases the stored start is kept instead of being overwritten with
        // MinValue.
        company.GstSchemeEffectiveFrom = current.EffectiveFrom == DateTime.MinValue
            ? company.GstSchemeEffectiveFrom
            : current.EffectiveFrom;
    }

    /// <summary>
    /// The GST treatment a document was cut under — its scheme, its composition bucket, when
    /// that started, and the GSTIN that treatment resolved from.
    /// </summary>
    /// <param name="GstScheme">The firm's GST scheme in force, which governs tax and return buckets.</param>
    /// <param name="CompositionCategory">
    /// The composition category by trade. Stored independently of the scheme so the
    /// calm-period CMP → REGULAR daily derivation cannot wipe a deliberate trader setting.
    /// It is emitted alongside a CMP scheme and ignored for REGULAR, which carries no bucket.
    /// </param>
    /// <param name="EffectiveFrom">
    /// Start of the period this treatment belongs to; <see cref="DateTime.MinValue"/> for the
    /// empty back-compat treatment, which governs every date.
    /// </param>
    /// <param name="Gstin">The firm entity GSTIN for that period, so each HSN row can carry its own effective GSTIN.</param>
    public readonly record struct Treatment(
        GstScheme GstScheme,
        CompositionCategory CompositionCategory,
        DateTime EffectiveFrom,
        string? Gstin = null);

    /// <summary>
    /// Whether a <b>correction</b> may move a document from <paramref name="originalDate"/> to
    /// <paramref name="replacementDate"/> — a change to the date, or over a date-bearing
    /// snapshot/free field.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> when the treatment in force on the replacement date has the
    /// original scheme and — for a composition scheme — the original composition category;
    /// otherwise returns the message that refuses the correction.
    /// </remarks>
    public static string? CorrectionError(
        Company company, DateTime originalDate, DateTime replacementDate, GstScheme originalScheme,
        CompositionCategory originalCompositionCategory = CompositionCategory.None)
    {
        // The replacement date goes through the fallback lookup, so a date inside no period is
        // judged against the company's own fields. originalDate is used only in the message.
        Treatment replacement = ForDocument(company, replacementDate);

        // Same scheme and — for CMP — the same composition bucket: nothing the correction can
        // reach changes its return treatment.
        bool sameScheme = replacement.GstScheme == originalScheme;
        // The category matters only when the original scheme is Composition. A Regular document
        // moved to another Regular date passes whatever categories are stored.
        bool sameComposition = originalScheme != GstScheme.Composition
            || replacement.CompositionCategory == originalCompositionCategory;
        // GSTIN is not compared, so a move that changes only the period's GSTIN still passes.
        if (sameScheme && sameComposition) return null;

        return $"The firm's GST treatment changes between {originalDate:dd-MM-yyyy} and "
             + $"{replacementDate:dd-MM-yyyy}. This document cannot be corrected across that boundary. "
             + "Use a return for the original document and create a new bill under the new GST treatment.";
    }

    /// <summary>
    /// The treatment in force on <paramref name="date"/> — the single-date determinateness
    /// policy, spanning only when the range is degenerate.
    /// </summary>
    public static Treatment? OnDate(Company company, DateTime date, out string? refusal)
        => ForPeriod(company, date, date, out refusal);

    /// <summary>
    /// Returns a hard stop message when a <b>new</b> document dated
    /// <paramref name="documentDate"/> has no recorded treatment to use. <see langword="null"/>
    /// means the document may be saved. A pure read — it mutates nothing.
    /// </summary>
    /// <remarks>
    /// With no scheme periods on file, a date before the firm's recorded scheme start is refused.
    /// With periods on file, a date inside no period — a gap, or stale local scheme periods — is
    /// refused with <see cref="NoTreatmentRecordedMessage"/>, rather than falling through to the
    /// firm's single fallback snapshot as <see cref="ForDocument"/> would.
    /// </remarks>
    public static string? NewDocumentError(Company company, DateTime documentDate)
    {
        ArgumentNullException.ThrowIfNull(company);

        // Without periods, only the company's recorded start can refuse a date, and a null start
        // lets every date through.
        if (company.GstSchemePeriods.Count == 0)
        {
            // With a recorded start of 1 Apr, a document dated 1 Apr or later passes and one dated
            // 31 Mar is refused.
            if (company.GstSchemeEffectiveFrom is not { } recordedFrom || documentDate.Date >= recordedFrom.Date)
                return null;

            return $"This firm's GST scheme is recorded only from {recordedFrom:dd-MM-yyyy}, so a "
                 + $"document dated {documentDate:dd-MM-yyyy} has no recorded treatment to use. "
                 + "Check the GST periods in Company Setup, or use a linked return/correction that preserves the original bill's scheme.\n"
                 + "इस तारीख के लिए GST जानकारी दर्ज नहीं है — कंपनी सेटअप में जाँचें।";
        }

        // Uses the same date-only, inclusive, open-ended match as ForDocument, but a date matching
        // no period is refused instead of falling back.
        return company.GstSchemePeriods.Any(p => p.EffectiveFrom.Date <= documentDate.Date &&
                                      (!p.EffectiveTo.HasValue || p.EffectiveTo.Value.Date >= documentDate.Date))
            ? null
            : NoTreatmentRecordedMessage;
    }
}
