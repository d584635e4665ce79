/*
 * What the import screens ask of whoever reads a master file: review an upload, check a column
 * mapping, page through its rows and save the chosen entries. CloudMasterImportClient does it on
 * the linked cloud firm, OfflineMasterImportClient on this PC's own books.
 */
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public interface IMasterImportClient
{
    Task<Result<CloudImportReview>> ReviewAsync(
        byte[] bytes, string fileName, CancellationToken ct = default,
        string? entity = null, bool fromMigrationChecklist = false);

    Task<Result<CloudImportSummary>> ReviewMappingAsync(CloudImportMappingReview review, CancellationToken ct = default);

    Task<Result<ImportRowPageResult>> RowsAsync(ImportRowQuery query, CancellationToken ct = default);

    Task<Result<CloudImportSaved>> SaveAsync(CloudImportSave save, CancellationToken ct = default);
}
