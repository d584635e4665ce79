/*
 * Requests posting of a previewed sale, echoing its preview token and optionally carrying a
 * confirmed document number under the V2 numbering protocol.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Legacy builds the protocol-0 form, always with Numbering null.
/// </summary>
public sealed record MobileSalePostRequest(
    Guid OperationId,
    Guid DocumentSyncId,
    string PreviewToken,
    // PostingProtocolVersion: 0 = legacy clients (no numbering block); V2 numbering uses MobilePostingNumberV2.
    int PostingProtocolVersion,
    MobilePostingNumberV2? Numbering,
    MobileSaleRequest Sale)
{
    /// <summary>Legacy clients: protocol 0, no <see cref="Numbering"/> block.</summary>
    public static MobileSalePostRequest Legacy(
        Guid operationId,
        Guid documentSyncId,
        string previewToken,
        MobileSaleRequest sale)
        => new(operationId, documentSyncId, previewToken, PostingProtocolVersion: 0, Numbering: null, Sale: sale);
}
