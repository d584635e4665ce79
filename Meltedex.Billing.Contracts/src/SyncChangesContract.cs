/*
 * Fixes the sync endpoints and JSON field names: devices upload commands to UploadPath and pull
 * committed changes from ChangesPath using the after, limit and reserved queries. Each changes
 * response is bounded both by row count and by encoded size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// The downstream half of the sync conversation: changes committed elsewhere
/// are returned to the device, merged into the local journal and replayed
/// into the projections.
/// </summary>
public static class SyncChangesWire
{
    public const string ChangesPath = "/sync/changes";
    public const string AfterQuery = "after";
    public const string LimitQuery = "limit";
    public const string ReservedQuery = "reserved";

    /// <summary>
    /// The maximum row count and encoded byte size of one changes response.
    /// </summary>
    public const int MaximumRows = 200, MaximumEncodedBytes = 524_288;
}

/// <summary>JSON field names for the sync upload and its downstream changes.</summary>
public static class SyncUploadWire
{
    public const string CommandsProperty = "commands";
    public const string AcknowledgementsProperty = "acknowledgements";
    public const string OperationId = "operationId";
    public const string DeviceId = "deviceId";
    public const string CommandType = "commandType";
    public const string AggregateType = "aggregateType";
    public const string AggregateId = "aggregateId";
    public const string Payload = "payload";
    public const string PayloadSha256 = "payloadSha256";
    public const string Status = "status";
    public const string ServerUtc = "serverUtc";
    public const string ServerVersion = "serverVersion";
    public const string ErrorCode = "errorCode";
    /// <summary>
    /// These two header names repeat MobileSalesWire's strings as separate constants, so each pair
    /// must be changed together.
    /// </summary>
    public const string DeviceHeader = "X-Meltedex-Device";
    public const string DeviceProofHeader = "X-Meltedex-Device-Proof";
    public const string UploadPath = "/sync/commands";
}
