/*
 * Converts a company's stored GST scheme and period rows to and from a FirmGstHistoryV1 record.
 * From builds the record with periods sorted by start. IsValid checks that periods are well
 * formed, ordered and non-overlapping. Matches compares a record against the company's current
 * state, and Apply validates a record before overwriting the company's rows and header fields.
 * Period rows are matched by their exact start timestamp, so that value acts as each period's key
 * between the record and the entity collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    /// <summary>Builds, validates, compares and applies a company's firm-GST scheme history.</summary>
    public static class FirmGstHistorySync
    {
        /// <summary>
        /// Dates come from the DateTime columns with the time dropped, while the original
        /// timestamps are also kept (FromAt, ThroughAt, EffectiveAt). This lets consumers that only
        /// know dates still round-trip, and consumers that know times compare exactly.
        /// </summary>
        public static FirmGstHistoryV1 From(Company company) {
            GstScheme scheme = company.GstScheme;
            CompositionCategory category = company.CompositionCategory;
            DateTime? start = company.GstSchemeEffectiveFrom;
            DateOnly? effectiveFrom = start.HasValue
                ? DateOnly.FromDateTime(start.GetValueOrDefault()) : null;
            // Sorting by start gives the order that IsValid's overlap check and the pairwise Zip
            // in Matches both depend on.
            FirmGstPeriodV1[] periods = [.. company.GstSchemePeriods
                .OrderBy(p => p.EffectiveFrom)
                .Select(p => {
                    DateOnly through = DateOnly.FromDateTime(p.EffectiveFrom);
                    DateTime? nullableEnd = p.EffectiveTo;
                    DateOnly? effectiveThrough = nullableEnd.HasValue
                        ? DateOnly.FromDateTime(nullableEnd.GetValueOrDefault())
                        : null;
                    return new FirmGstPeriodV1(through, effectiveThrough,
                        (int)p.GstScheme, (int)p.CompositionCategory,
                        p.EffectiveFrom, p.EffectiveTo, p.Gstin);
                })];
            return new FirmGstHistoryV1((int)scheme, (int)category, effectiveFrom, periods,
                company.GstSchemeEffectiveFrom);
        }

        /// <summary>Compares the entire applied history, not merely its scheme prefix.</summary>
        public static bool Matches(Company company, FirmGstHistoryV1 history) {
            FirmGstHistoryV1 actual = From(company);
            if (actual.Scheme != history.Scheme
                || actual.CompositionCategory != history.CompositionCategory
                || actual.EffectiveFrom != history.EffectiveFrom
                || (history.EffectiveAt.HasValue && actual.EffectiveAt != history.EffectiveAt)
                || actual.Periods.Count != history.Periods.Count)
                return false;
            // Both sides have equal counts here and are in start order, so pairs line up period by
            // period.
            return actual.Periods.Zip(history.Periods).All(pair =>
                Start(pair.First) == Start(pair.Second) && pair.First.Through == pair.Second.Through
                && (!pair.Second.ThroughAt.HasValue || pair.First.ThroughAt == pair.Second.ThroughAt)
                && pair.First.Scheme == pair.Second.Scheme
                && pair.First.CompositionCategory == pair.Second.CompositionCategory
                && pair.First.Gstin == pair.Second.Gstin);
        }

        /// <summary>
        /// Without an exact timestamp, a period starts at midnight of its From date.
        /// </summary>
        private static DateTime Start(FirmGstPeriodV1 period)
            => period.FromAt ?? period.From.ToDateTime(TimeOnly.MinValue);

        /// <summary>
        /// A date-only end runs to the last tick of that day, so a period through day D overlaps a
        /// next period starting on D. The next one must start on D plus one or later. Null means
        /// open-ended.
        /// </summary>
        private static DateTime? End(FirmGstPeriodV1 period) => period.ThroughAt
            ?? period.Through?.ToDateTime(TimeOnly.MaxValue);

        /// <summary>
        /// Rejects a history whose header or periods break the treatment rule, that has more than
        /// 256 periods, or that has a null list.
        /// </summary>
        public static bool IsValid(FirmGstHistoryV1 history) {
            if (!ValidTreatment(history.Scheme, history.CompositionCategory)
                || (history.Periods == null || history.Periods.Count > 256))
                return false;
            FirmGstPeriodV1 previous = null;
            foreach (FirmGstPeriodV1 period in history.Periods) {
                // Any date-only field that has a timestamp twin must fall on the same calendar day
                // as that twin.
                if (period == null
                    || !ValidTreatment(period.Scheme, period.CompositionCategory)
                    || (period.Through.HasValue && period.Through < period.From)
                    || (End(period) < Start(period))
                    || (period.FromAt.HasValue && DateOnly.FromDateTime(period.FromAt.Value) != period.From)
                    || (period.ThroughAt.HasValue && (DateOnly.FromDateTime(period.ThroughAt.Value) != period.Through))
                    || !FirmGstIdentity.IsSafeSnapshot(period.Gstin))
                    return false;
                // Each period must end strictly before the next one starts, so an open-ended
                // period is allowed only in last place.
                if (previous != null
                    && (!End(previous).HasValue || End(previous) >= Start(period)))
                    return false;
                previous = period;
            }
            // The header scheme must match a period that begins on the header date, unless there
            // are no periods at all.
            return history.Periods.Count == 0 ||
                history.Periods.Any(p => p.From == history.EffectiveFrom
                    && (history.EffectiveAt.HasValue
                        ? Start(p) == history.EffectiveAt
                        : true) && p.Scheme == history.Scheme && p.CompositionCategory == history.CompositionCategory);
        }

        /// <summary>
        /// The category is other than None exactly when the scheme is Composition. For example,
        /// Composition with None fails, and so does a non-Composition scheme with any other
        /// category.
        /// </summary>
        private static bool ValidTreatment(int scheme, int category) =>
            Enum.IsDefined(typeof(GstScheme), scheme)
            && Enum.IsDefined(typeof(CompositionCategory), category)
            && (scheme == (int)GstScheme.Composition) == (category != (int)CompositionCategory.None);

        public static void Apply(Company company, FirmGstHistoryV1 history) {
            // Validation runs before anything is changed, so a rejected history leaves the company
            // untouched.
            if (!IsValid(history)) throw new ArgumentException("Invalid GST history.", nameof(history));
            // ToArray materialises the list first, so the collection is not changed while it is
            // being enumerated.
            foreach (CompanyGstSchemePeriod obsolete in company.GstSchemePeriods.Where(p =>
                !history.Periods.Any(incoming => Start(incoming) == p.EffectiveFrom)).ToArray())
                company.GstSchemePeriods.Remove(obsolete);
            foreach (FirmGstPeriodV1 period in history.Periods) {
                // Existing rows are reused by start timestamp and keep their CreatedAt.
                // SingleOrDefault throws if two stored rows share a start.
                CompanyGstSchemePeriod target = company.GstSchemePeriods
                    .SingleOrDefault(p => p.EffectiveFrom == Start(period));
                if (target == null) {
                    target = new CompanyGstSchemePeriod {
                        CompanyId = company.Id, EffectiveFrom = Start(period),
                        CreatedAt = DateTime.UtcNow
                    };
                    company.GstSchemePeriods.Add(target);
                }
                target.EffectiveTo = period.ThroughAt
                    ?? period.Through?.ToDateTime(TimeOnly.MinValue);
                target.Gstin = period.Gstin;
                target.GstScheme = (GstScheme)period.Scheme;
                target.CompositionCategory = (CompositionCategory)period.CompositionCategory;
            }
            company.GstScheme = (GstScheme)history.Scheme;
            company.CompositionCategory = (CompositionCategory)history.CompositionCategory;
            // A header timestamp wins; otherwise the date becomes midnight.
            company.GstSchemeEffectiveFrom = history.EffectiveAt
                ?? history.EffectiveFrom?.ToDateTime(TimeOnly.MinValue);
        }
    }
}
