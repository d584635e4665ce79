/*
 * Resolves absolute install paths under one root: the model and projector paths come from the
 * manifest's relative paths, and each backend's server executable sits in its own runtime
 * subfolder.
 */
namespace Meltedex.Billing.Services.LocalAi;

public sealed record LocalAiInstallationLayout(string Root)
{
	public string ModelPath => Path.Combine(Root, LocalAiArtifactManifest.Model.RelativePath);

	public string ProjectorPath => Path.Combine(Root, LocalAiArtifactManifest.Projector.RelativePath);

	public string CpuServerPath => Path.Combine(Root, "runtime", "cpu", "llama-server.exe");

	public string VulkanServerPath => Path.Combine(Root, "runtime", "vulkan", "llama-server.exe");

	public string CudaServerPath => Path.Combine(Root, "runtime", "cuda", "llama-server.exe");

	/// <summary>
	/// Any kind other than Vulkan or Cuda, including Cpu and undefined enum values, falls back to
	/// the CPU server.
	/// </summary>
	public string ServerPath(LocalAiBackendKind backend) => backend switch
	{
		LocalAiBackendKind.Vulkan => VulkanServerPath,
		LocalAiBackendKind.Cuda => CudaServerPath,
		_ => CpuServerPath
	};
}
