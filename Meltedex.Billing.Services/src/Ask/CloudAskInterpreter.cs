/*
 * The plan interpreter that asks Meltedex Cloud. It is available only when cloud use is switched
 * on, a firm is signed in to the cloud and that firm has consented against the current disclosure.
 * The question it sends has already been redacted by the orchestrator; the cloud answers with a
 * plan, which the orchestrator validates like any other.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

public sealed class CloudAskInterpreter : IAskPlanInterpreter
{
    private readonly AskCloudOptions _options;
    private readonly IAskCloudConsent _consent;
    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;

    public CloudAskInterpreter(AskCloudOptions options, IAskCloudConsent consent, CloudFirmLinkService links,
        ICloudSyncCredentialSource credentials)
    {
        _options = options;
        _consent = consent;
        _links = links;
        _credentials = credentials;
    }

    public string Source => "cloud";

    public bool Available => _options.Enabled && _links.Current() is { } binding && _consent.Granted(binding.CloudFirmId);

    public async Task<AskInterpreterResult> InterpretAsync(AskInterpreterInput input, CancellationToken ct)
    {
        if (!Available || _links.Current() is not { } binding)
            return AskInterpreterResult.Fail(Source, "cloud_unavailable");
        if (await _credentials.CurrentAsync(ct).ConfigureAwait(false) is not { } proof)
            return AskInterpreterResult.Fail(Source, "cloud_signed_out");
        var client = CloudHttpClientFactory.Create(binding.CloudOrigin);
        if (!client.Success)
            return AskInterpreterResult.Fail(Source, "cloud_unavailable");

        var result = await client.Value!.InterpretAskAsync(proof.AccessToken, proof.DeviceId, proof.DeviceCredential,
            new AskInterpretRequest(input.Question, input.Previous, input.ContextHandles), ct).ConfigureAwait(false);
        // The firm may have been switched while the question was out; its answer is not used then.
        if (_links.Current()?.CloudFirmId != binding.CloudFirmId)
            return AskInterpreterResult.Fail(Source, "cloud_firm_changed");
        return result.Success && result.Value is { } reply
            ? new AskInterpreterResult(reply.Plan, Source, reply.Code)
            : AskInterpreterResult.Fail(Source, result.ErrorCode ?? "cloud_failed");
    }
}
