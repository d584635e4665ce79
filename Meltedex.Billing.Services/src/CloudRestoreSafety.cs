/*
 * Deactivates every active offline document series in one save, but only when some firm link is in
 * the cloud-linked state.
 */
using System;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// When a cloud-linked desktop is replaced by a backup or bundle import, local series must not
/// continue issuing numbers while the firm still holds an active cloud assignment elsewhere.
/// </summary>
public static class CloudRestoreSafety
{
    /// <summary>
    /// Returns true only if series were deactivated; false means nothing was written.
    /// </summary>
    public static bool SuspendNumbering(BillingDbContext db)
    {
        ArgumentNullException.ThrowIfNull(db);

        var hasCloudLink = db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked);
        if (!hasCloudLink)
        {
            return false;
        }

        // Tracked query, so the IsActive changes below reach SaveChanges.
        var activeSeries = db.OfflineDocumentSeries.Where(x => x.IsActive).ToList();
        if (activeSeries.Count == 0)
        {
            return false;
        }

        foreach (var series in activeSeries)
        {
            series.IsActive = false;
        }

        // One call writes all deactivations together.
        db.SaveChanges();
        return true;
    }
}
