using System;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// Counts for a cloud firm snapshot.
    /// </summary>
    /// <param name="FirmId">The firm.</param>
    /// <param name="Sequence">The snapshot sequence.</param>
    /// <param name="Tables">How many table entries it carries.</param>
    /// <param name="Rows">The total number of rows across all tables.</param>
    public sealed record CloudFirmSnapshotImport(Guid FirmId, long Sequence, int Tables, long Rows);
}
