/*
 * Holds the routes, upload file-name header and job-state strings for reading supplier bills, so
 * client and service agree on them. The templates carry a guid-constrained placeholder, and the
 * matching methods build the same paths for a concrete job id.
 */
namespace Meltedex.Billing.Contracts;

public static class PurchaseBillReadWire
{
    public const string ReadPath = "/api/v1/purchase-bills/read";
    public const string JobPathTemplate = "/api/v1/purchase-bills/read/{jobId:guid}";
    public const string DiscardPathTemplate = "/api/v1/purchase-bills/read/{jobId:guid}/discard";
    public const string AppliedPathTemplate = "/api/v1/purchase-bills/read/{jobId:guid}/applied";
    public const string ReviewPathTemplate = "/api/v1/purchase-bills/read/{jobId:guid}/review";
    public const string FileNameHeader = "X-Meltedex-File-Name";

    public static string JobPath(Guid jobId)
    {
        // The D format writes the Guid as lowercase hyphenated hex, which fits the guid segment.
        // Each literal is written out separately from its template, so both must be changed
        // together.
        return $"/api/v1/purchase-bills/read/{jobId:D}";
    }

    public static string DiscardPath(Guid jobId)
    {
        return $"/api/v1/purchase-bills/read/{jobId:D}/discard";
    }

    public static string AppliedPath(Guid jobId)
    {
        return $"/api/v1/purchase-bills/read/{jobId:D}/applied";
    }

    public static string ReviewPath(Guid jobId)
    {
        return $"/api/v1/purchase-bills/read/{jobId:D}/review";
    }

    public static class States
    {
        /// <summary>
        /// These strings are the job states sent on the wire. Editing one changes the protocol for
        /// both sides.
        /// </summary>
        public const string Queued = "queued";
        public const string Reading = "reading";
        public const string NeedsReview = "needsReview";
        public const string Applied = "applied";
        public const string Discarded = "discarded";
        public const string Failed = "failed";
        public const string Cancelled = "cancelled";
    }
}
