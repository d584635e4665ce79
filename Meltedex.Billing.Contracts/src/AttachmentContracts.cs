using System;
using System.Collections.Generic;
namespace Meltedex.Billing.Contracts; public sealed record AttachmentUploadRequest(Guid AttachmentId,string OwnerType,Guid OwnerSyncId,string FileName,string ContentType,long SizeBytes,string Sha256); public sealed record AttachmentUploadResponse(bool AlreadyUploaded,string? UploadUrl,IReadOnlyDictionary<string,string> RequiredHeaders,DateTime? ExpiresAtUtc); public sealed record AttachmentDownloadResponse(string DownloadUrl,DateTime ExpiresAtUtc,long SizeBytes,string Sha256,string ContentType);
