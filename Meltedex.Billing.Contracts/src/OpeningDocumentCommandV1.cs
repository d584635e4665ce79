/*
 * Carries one outstanding document brought over during migration as JSON, with fixed camelCase
 * wire names. It is tied to a party and a financial year by their sync ids.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record OpeningDocumentCommandV1(
    [property: JsonPropertyName("documentSyncId")] Guid DocumentSyncId,
    [property: JsonPropertyName("cloudFirmId")] Guid CloudFirmId,
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("partySyncId")] Guid PartySyncId,
    [property: JsonPropertyName("financialYearSyncId")] Guid FinancialYearSyncId,
    [property: JsonPropertyName("documentType")] int DocumentType,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("documentDate")] DateOnly DocumentDate,
    [property: JsonPropertyName("dueDate")] DateOnly DueDate,
    [property: JsonPropertyName("migrationStartDate")] DateOnly MigrationStartDate,
    [property: JsonPropertyName("outstandingAmount")] DecimalText OutstandingAmount);
