/*
 * States of the rows that tie these books to a cloud firm: the firm link, the cutover, each queued
 * sync command and each attachment's copy in the cloud. A link row is Linked as 1; the migration
 * that added the column gave every existing link that value. An attachment starts LocalOnly (0).
 */
namespace Meltedex.Billing.Domain;

/// <summary>Whether this PC's link to a cloud firm is still being set up or in force.</summary>
public enum CloudFirmLinkState
{
    Pending = 0,
    Linked = 1
}

/// <summary>The state of the cutover that moved these books to a cloud firm.</summary>
public enum CloudCutoverState
{
    Active = 0
}

/// <summary>Where one queued sync command stands.</summary>
public enum CloudSyncOutboxStatus
{
    Pending = 0,
    InFlight = 1,
    Acknowledged = 2,
    Conflict = 3,
    Failed = 4,
    Superseded = 5
}

/// <summary>Where an attachment's file is kept.</summary>
public enum CloudAttachmentState
{
    LocalOnly = 0,
    PendingUpload = 1,
    UploadedPendingAnnouncement = 2,
    Synced = 3,
    CloudOnly = 4
}
