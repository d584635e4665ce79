/*
 * The cloud client's call for Ask Meltedex: a question, already redacted on this PC, sent with the
 * previous plan and context handles for the cloud interpreter to turn into a plan. It carries the
 * bearer token and this PC's device identity with its proof, like the other calls about a firm.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public sealed partial class CloudApiClient
{
    private const string AskInterpretPath = MobileApiWire.Prefix + "/ask/interpret";

    public Task<CloudApiResult<AskInterpretResponse>> InterpretAskAsync(
        string accessToken, Guid deviceId, string deviceCredential, AskInterpretRequest request,
        CancellationToken cancellationToken)
        => SendAsync<AskInterpretResponse>(
            Signed(Request(HttpMethod.Post, AskInterpretPath, request), accessToken, deviceId, deviceCredential),
            cancellationToken);
}
