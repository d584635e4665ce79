/*
 * Carries the outcome of a cloud sign-in: firm choices or tokens, plus an optional owner login
 * proof.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// The outcome of a cloud sign-in: either a firm still has to be chosen, or the tokens are ready.
/// </summary>
/// <remarks>
/// <para>Its text form names only the type, so tokens never end up in a log.</para>
/// </remarks>
public sealed record CloudSignInResult(bool RequiresFirmSelection, IReadOnlyList<CloudFirmChoice> Firms, CloudTokenResponse? Tokens,
    string? AccountIdentifier)
{
    /// <summary>Proof that tenant login can now begin for the same desktop-entered firm.</summary>
    public CloudOwnerLoginProof? OwnerLogin { get; init; }

    /// <summary>
    /// The record's generated ToString would list every property, Tokens included.
    /// </summary>
    public override string ToString() => "CloudSignInResult";
}
