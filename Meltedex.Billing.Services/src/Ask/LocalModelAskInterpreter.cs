/*
 * The plan interpreter that asks the local model through the llama-server the AI pack runs on this
 * computer. It sends the catalogue prompt and the question and reads the reply as a plan; nothing
 * leaves the device. It is available once the reader pack is installed.
 */
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.Services.Ask;

public sealed class LocalModelAskInterpreter : IAskPlanInterpreter
{
    private const int MaxTokens = 1024;
    private readonly ILocalAiChatClient _chat;
    private readonly LocalAiPackStatusService _pack;

    public LocalModelAskInterpreter(ILocalAiChatClient chat, LocalAiPackStatusService pack)
    {
        _chat = chat;
        _pack = pack;
    }

    public string Source => "local";

    public bool Available => _pack.GetQuickStatus().Installed;

    public bool LeavesDevice => false;

    public async Task<AskInterpreterResult> InterpretAsync(AskInterpreterInput input, CancellationToken ct)
    {
        try
        {
            var reply = await _chat.CompleteJsonAsync(AskPlanPrompt.System, AskPlanPrompt.User(input), null, MaxTokens, ct)
                .ConfigureAwait(false);
            return AskPlanPrompt.Parse(reply, Source);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return AskInterpreterResult.Fail(Source, "local_ai_unavailable");
        }
    }
}
