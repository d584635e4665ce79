/*
 * Describes a save that falls into a locked accounting period of a cloud-linked firm, and holds
 * three remedy message templates to offer the user.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// A save that touches a locked accounting period of a cloud-linked firm: the posting date,
/// the original document, the noun shown to the user and the remedy offered.
/// </summary>
public sealed record CloudLockedPeriodTouch(
    DateOnly? PostingDate,
    CloudLockedDocument? Original,
    Guid? OriginalSyncId,
    string Noun,
    string Remedy)
{
    /// <summary>
    /// These are plain constants, not interpolated strings, so {date} stays as literal text in each
    /// template.
    /// </summary>
    public const string BillRemedy = "Record a sales return dated on or after {date} instead.";
    public const string PurchaseRemedy = "Record a purchase return dated on or after {date} instead.";
    public const string AccountantRemedy = "Ask your accountant to record a correcting entry dated on or after {date}.";
}
