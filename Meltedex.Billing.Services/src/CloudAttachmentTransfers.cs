/*
 * The two halves of moving attachment bytes between this PC and cloud storage. An upload answers
 * with an outcome the uploader acts on: uploaded, worth retrying, or terminal (the cloud will
 * never take this file). A download writes the verified file to the path asked for, or says why
 * it could not. Without a cloud link there is nothing to download from.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public enum CloudAttachmentUploadOutcome
{
    Uploaded,
    Retryable,
    Terminal,
}

/// <summary>One upload's outcome; <see cref="Code"/> is the reason stored on the row.</summary>
public sealed record CloudAttachmentUploadResult(CloudAttachmentUploadOutcome Outcome, string? Code = null);

public interface ICloudAttachmentUploads
{
    /// <summary>Uploads the file at <paramref name="path"/> as the attachment the request describes.</summary>
    Task<CloudAttachmentUploadResult> UploadAsync(AttachmentUploadRequest request, string path, CancellationToken cancellationToken);
}

public interface ICloudAttachmentDownloads
{
    /// <summary>
    /// Writes the attachment to <paramref name="path"/> once its bytes match
    /// <paramref name="sha256"/>; nothing is left at the path when they do not.
    /// </summary>
    Task<Result> DownloadAsync(Guid attachmentId, string sha256, string path, CancellationToken cancellationToken);
}

/// <summary>The standalone default: there is no cloud copy to fetch.</summary>
public sealed class UnconfiguredCloudAttachmentDownloads : ICloudAttachmentDownloads
{
    public Task<Result> DownloadAsync(Guid attachmentId, string sha256, string path, CancellationToken cancellationToken)
        => Task.FromResult(Result.Fail("This document is kept in Meltedex Cloud. Sign in to Meltedex Cloud on this PC to open it."));
}
