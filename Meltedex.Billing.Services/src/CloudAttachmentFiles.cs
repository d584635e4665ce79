/*
 * Hands out a local, checked copy of an attached document. A file already on this PC is used when
 * its SHA-256 still matches the row; a document another device attached, or one whose local copy
 * is gone, is fetched from the cloud into the same place first. A file that is on this PC but does
 * not match is never replaced silently by a download: it is reported as damaged.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class CloudAttachmentFiles
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly ICloudAttachmentDownloads _downloads;

    public CloudAttachmentFiles(IDbContextFactory<BillingDbContext> factory, ICloudAttachmentDownloads downloads)
    {
        _factory = factory;
        _downloads = downloads;
    }

    /// <summary>The path of a verified local copy of the attachment, downloading it when needed.</summary>
    public async Task<Result<string>> ResolveAsync(int attachmentId, CancellationToken cancellationToken = default)
    {
        DocumentAttachment? row;
        string path;
        await using (var db = await _factory.CreateDbContextAsync(cancellationToken))
        {
            row = await db.DocumentAttachments.AsNoTracking().SingleOrDefaultAsync(x => x.Id == attachmentId, cancellationToken);
            if (row is null) return Result<string>.Fail("Attachment not found.");
            path = DocumentStorage.AttachmentPath(CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString), row);
        }

        if (File.Exists(path))
        {
            await using var stream = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            return hash.Equals(row.Sha256, StringComparison.OrdinalIgnoreCase)
                ? Result<string>.Ok(path)
                : Result<string>.Fail("Document failed integrity check; it may be damaged.\nफाइल खराब हो सकती है।");
        }

        // Only a document the cloud holds can come back from it.
        if (row.CloudAttachmentId is not { } cloudId
            || row.CloudState is not (CloudAttachmentState.CloudOnly or CloudAttachmentState.Synced))
        {
            return Result<string>.Fail("Document file is missing. Restore its backup companion.\nदस्तावेज़ फाइल नहीं मिली।");
        }

        var downloaded = await _downloads.DownloadAsync(cloudId, row.Sha256, path, cancellationToken);
        return downloaded.Success ? Result<string>.Ok(path) : Result<string>.Fail(downloaded.Error!);
    }
}
