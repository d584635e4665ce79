/*
 * Holds the result of a permanent-deletion check for one item, with the reasons that block it.
 */
namespace Meltedex.Billing.Services;

/// <summary>Read-only judgement for whether an item can be permanently deleted.</summary>
public sealed record ItemLifecycleAssessment(
    int ItemId,
    string ItemCode,
    string ItemName,
    bool IsActive,
    bool CanPermanentlyDelete,
    IReadOnlyList<string> BlockingReasons)
{
    /// <summary>
    /// Inactive and not deletable, with one blocking reason and an empty code and name.
    /// </summary>
    public static ItemLifecycleAssessment NotFound(int itemId) => new(
        itemId,
        string.Empty,
        string.Empty,
        false,
        false,
        new[] { "item not found" });
}
