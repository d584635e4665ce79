/*
 * Contracts for asking the local model and for reading one bill page through it. A reply is one
 * JSON object as text; a reply that is not one throws InvalidDataException, which the bill reader
 * answers with a single terse retry.
 */
namespace Meltedex.Billing.Services.LocalAi;

public interface ILocalAiChatClient
{
    Task<string> CompleteJsonAsync(string systemPrompt, string userPrompt, IReadOnlyList<LocalAiImage>? images,
        int maxTokens, CancellationToken cancellationToken);
}

/// <summary>Reads one page of a supplier bill into the JSON the bill reader parses.</summary>
public interface IPurchaseBillPageReader
{
    Task<string> ReadPageAsync(int zeroBasedPage, int pageCount, string systemPrompt, string userPrompt, int maxTokens,
        CancellationToken cancellationToken);
}

/// <summary>Keeps the identity of the engine build this device last ran the model on.</summary>
public interface ILocalAiBackendCache
{
    Task<string?> LoadIdentityAsync(CancellationToken cancellationToken = default);

    Task SaveIdentityAsync(string identity, CancellationToken cancellationToken = default);
}
