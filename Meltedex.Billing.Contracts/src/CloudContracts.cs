using System;
using System.Text.Json.Serialization;
namespace Meltedex.Billing.Contracts; public sealed record DocumentAttachmentCreateV1(Guid AttachmentId,string OwnerType,Guid OwnerSyncId,string FileName,string ContentType,long SizeBytes,string Sha256,string? Note);
