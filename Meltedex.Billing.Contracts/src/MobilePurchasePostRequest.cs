/*
 * Asks to post a purchase, pairing it with the PreviewToken from a preview response and with
 * operation and document Guids.
 */
namespace Meltedex.Billing.Contracts;

public sealed record MobilePurchasePostRequest(
    System.Guid OperationId,
    System.Guid DocumentSyncId,
    string PreviewToken,
    int PostingProtocolVersion,
    MobilePostingNumberV2? Numbering,
    MobilePurchaseRequest Purchase)
{
    /// <summary>
    /// Builds a request with PostingProtocolVersion 0 and null Numbering, passing the other
    /// arguments through unchanged.
    /// </summary>
    public static MobilePurchasePostRequest Legacy(
        System.Guid operationId,
        System.Guid documentSyncId,
        string previewToken,
        MobilePurchaseRequest purchase) =>
        new(operationId, documentSyncId, previewToken, 0, null, purchase);
}
