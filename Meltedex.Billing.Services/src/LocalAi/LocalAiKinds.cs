/*
 * The small closed sets of the local AI pack: the engine builds a server can run on, the kinds of
 * file the pack is made of, and how one installed file checked out against its manifest entry.
 */
namespace Meltedex.Billing.Services.LocalAi;

/// <summary>The engine build a llama-server runs on.</summary>
public enum LocalAiBackendKind
{
    Cpu,
    Vulkan,
    Cuda,
}

/// <summary>What one file of the pack is.</summary>
public enum LocalAiArtifactKind
{
    Model,
    Projector,
    Runtime,
    RuntimeDependency,
}

/// <summary>How an installed file checked out.</summary>
public enum LocalAiArtifactStatus
{
    Valid,
    Missing,
    WrongSize,
    WrongHash,
}
