/*
 * A fixed catalogue of downloadable artifacts, each with an install path relative to the root, a
 * source URI, an expected byte size and a SHA-256 that the verifier checks. Runtime packages build
 * their URIs from the shared release tag. ForBackend picks the set a backend needs, and every set
 * includes the model, the projector and the CPU runtime.
 */
namespace Meltedex.Billing.Services.LocalAi;

public sealed record LocalAiArtifact(
	string Id,
	LocalAiArtifactKind Kind,
	string RelativePath,
	Uri DownloadUri,
	long DownloadSize,
	string Sha256);

public static class LocalAiArtifactManifest
{
	/// <summary>
	/// ReleaseUri inserts this tag into every GitHub runtime URI. The ids, paths, file names and
	/// hashes spell the tag separately and must change with it.
	/// </summary>
	public const string LlamaCppRelease = "b10217";
	/// <summary>
	/// Passed to the server as --alias.
	/// </summary>
	public const string ModelAlias = "qwen3.5-0.8b-q6_k";
	/// <summary>
	/// LocalAiInstallationLayout.ModelPath joins this relative path to the root, and ProjectorPath
	/// does the same with Projector's path. The paths use Windows backslash separators.
	/// </summary>
	public static readonly LocalAiArtifact Model = new(
		"qwen3.5-0.8b-q6-k",
		LocalAiArtifactKind.Model,
		@"models\qwen3.5-0.8b\Qwen3.5-0.8B-Q6_K.gguf",
		new Uri("https://huggingface.co/unsloth/Qwen3.5-0.8B-GGUF/resolve/main/Qwen3.5-0.8B-Q6_K.gguf"),
		639029504,
		"8408c5c222111cec253682b49eece2a02ed641ded68490001ec4ee160e71098e");

	public static readonly LocalAiArtifact Projector = new(
		"qwen3.5-0.8b-mmproj-bf16",
		LocalAiArtifactKind.Projector,
		@"models\qwen3.5-0.8b\mmproj-BF16.gguf",
		new Uri("https://huggingface.co/unsloth/Qwen3.5-0.8B-GGUF/resolve/main/mmproj-BF16.gguf"),
		207346528,
		"d312c4d02fd46eea7a16e4f3bbb58840e6222209322ca1e33ca03247ad8935d6");

	public static readonly LocalAiArtifact CpuRuntime = Runtime("llama-cpu-b10217", @"downloads\llama-b10217-bin-win-cpu-x64.zip",
		"llama-b10217-bin-win-cpu-x64.zip", 18352593,
		"f60c9dca4ae90141884757100cf4994f72aab0ffabaccec1344a28163189bce8");

	public static readonly LocalAiArtifact VulkanRuntime = Runtime("llama-vulkan-b10217", @"downloads\llama-b10217-bin-win-vulkan-x64.zip",
		"llama-b10217-bin-win-vulkan-x64.zip", 34089052,
		"957320cb0bca241ec8249d16d4b137f0d27df08ce7740345f36313fa21d77b2b");

	/// <summary>
	/// A Cuda install also needs CudaDependency, which ForBackend adds alongside this package.
	/// </summary>
	public static readonly LocalAiArtifact CudaRuntime = Runtime("llama-cuda-12.4-b10217", @"downloads\llama-b10217-bin-win-cuda-12.4-x64.zip",
		"llama-b10217-bin-win-cuda-12.4-x64.zip", 250449171,
		"dd9d505fdf527b0fbad9683581a2af59dda2782a51a346a9d391b9256b4a2af5");

	/// <summary>
	/// Built directly instead of through Runtime because its kind is RuntimeDependency, though its
	/// URI still comes from the same release.
	/// </summary>
	public static readonly LocalAiArtifact CudaDependency = new(
		"llama-cudart-12.4-b10217",
		LocalAiArtifactKind.RuntimeDependency,
		@"downloads\cudart-llama-bin-win-cuda-12.4-x64.zip",
		ReleaseUri("cudart-llama-bin-win-cuda-12.4-x64.zip"),
		391443627,
		"8c79a9b226de4b3cacfd1f83d24f962d0773be79f1e7b75c6af4ded7e32ae1d6");

	/// <summary>
	/// Cpu and any unrecognised backend kind fall back to this set.
	/// </summary>
	public static IReadOnlyList<LocalAiArtifact> Common => [Model, Projector, CpuRuntime];

	public static IReadOnlyList<LocalAiArtifact> All => [Model, Projector, CpuRuntime, VulkanRuntime, CudaRuntime, CudaDependency];

	/// <summary>
	/// For example, Cuda yields five artifacts. GPU backends still include the CPU runtime.
	/// </summary>
	public static IReadOnlyList<LocalAiArtifact> ForBackend(LocalAiBackendKind backend) => backend switch
	{
		LocalAiBackendKind.Vulkan => [Model, Projector, CpuRuntime, VulkanRuntime],
		LocalAiBackendKind.Cuda => [Model, Projector, CpuRuntime, CudaRuntime, CudaDependency],
		_ => Common
	};

	/// <summary>
	/// A machine-wide folder under CommonApplicationData, with the fixed application subfolder and
	/// AI below it.
	/// </summary>
	public static string DefaultRoot() => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalrovioBilling", "AI");

	private static LocalAiArtifact Runtime(string id, string relativePath, string fileName, long size, string hash) =>
		new(id, LocalAiArtifactKind.Runtime, relativePath, ReleaseUri(fileName), size, hash);

	private static Uri ReleaseUri(string fileName) =>
		new($"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaCppRelease}/{fileName}");
}
