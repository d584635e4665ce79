/*
 * The states a supplier bill passes through on its way from the inbox to a saved purchase, how
 * sure the review of a reading is, how serious one issue found in it is, the event a background
 * read raises when it finishes, and the switch that lets a deployment read bills on Meltedex Cloud.
 */
namespace Meltedex.Billing.Services.LocalAi;

/// <summary>Where one inbox entry stands.</summary>
public enum PurchaseBillInboxStatus
{
    /// <summary>Queued for reading.</summary>
    Waiting,
    Reading,
    /// <summary>Read, with issues the user must look at.</summary>
    NeedsReview,
    /// <summary>Read and reviewed; ready to go into a purchase.</summary>
    Ready,
    /// <summary>Saved as a purchase.</summary>
    Applied,
    Failed,
    /// <summary>The same file is already in the inbox.</summary>
    Duplicate,
    /// <summary>Not a file the reader can open.</summary>
    Unsupported,
}

/// <summary>How sure the review of a reading is.</summary>
public enum ExtractionReviewState
{
    Complete,
    CompleteWithWarnings,
    NeedsReview,
    /// <summary>Cannot be used as a draft at all.</summary>
    Invalid,
}

/// <summary>How serious one issue in a reading is.</summary>
public enum ExtractionIssueSeverity
{
    Warning,
    Error,
}

/// <summary>A background read finished, for the inbox entry <paramref name="InboxId"/>.</summary>
public sealed record PurchaseBillReadEvent(Guid InboxId, string FileName, bool Success, string? Error);

/// <summary>Whether this deployment may read bills on Meltedex Cloud; off unless the host turns it on.</summary>
public sealed class CloudPurchaseBillOptions
{
    public bool Enabled { get; init; }
}
