/*
 * Turns an installation layout, a chosen backend, a port and an API key into everything needed to
 * start a local llama-server: the executable path, the arguments, the environment variables and
 * the base address. Build checks its inputs and sizes the thread count from the physical cores. It
 * then adds GPU offload flags by backend. For Vulkan it exposes only the selected device through
 * an environment variable, so the server always sees that device as Vulkan0.
 */
namespace Meltedex.Billing.Services.LocalAi;

public sealed record LlamaServerLaunchPlan(
	LocalAiBackendCandidate Backend,
	string ExecutablePath,
	IReadOnlyList<string> Arguments,
	IReadOnlyDictionary<string, string> Environment,
	Uri BaseAddress,
	string ApiKey);

public static class LlamaServerLaunchPlanBuilder
{
	public static LlamaServerLaunchPlan Build(
		LocalAiInstallationLayout layout,
		LocalAiBackendCandidate backend,
		int port,
		string apiKey,
		int physicalCoreCount)
	{
		ArgumentNullException.ThrowIfNull(layout);
		ArgumentNullException.ThrowIfNull(backend);
		// The same port feeds both --port and the base address, so the two always agree.
		if (port is < 1 or > 65535)
			throw new ArgumentOutOfRangeException(nameof(port));
		if (string.IsNullOrWhiteSpace(apiKey))
			throw new ArgumentException("API key is required.", nameof(apiKey));

		// One value serves both --threads and --threads-batch.
		var threads = RecommendedThreadCount(physicalCoreCount);
		var args = new List<string>
		{
			"-m", layout.ModelPath,
			"--mmproj", layout.ProjectorPath,
			"--alias", LocalAiArtifactManifest.ModelAlias,
			"--host", "127.0.0.1",
			"--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
			"--api-key", apiKey,
			"--ctx-size", "8192",
			"--image-min-tokens", "1024",
			"--image-max-tokens", "1024",
			"--parallel", "1",
			"--jinja",
			"--threads", threads.ToString(System.Globalization.CultureInfo.InvariantCulture),
			"--threads-batch", threads.ToString(System.Globalization.CultureInfo.InvariantCulture)
		};
		var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// CPU offloads no layers and keeps the projector off the GPU, while every other backend
		// requests 99 layers.
		if (backend.Kind == LocalAiBackendKind.Cpu)
		{
			args.AddRange(["--n-gpu-layers", "0", "--no-mmproj-offload"]);
		}
		else
		{
			args.AddRange(["--n-gpu-layers", "99"]);
			if (backend.Kind == LocalAiBackendKind.Vulkan)
			{
				if (backend.VulkanDevice is null)
					throw new ArgumentException("A Vulkan device selected by vendor/name is required.", nameof(backend));
				// Only the chosen device is visible, so inside the server it is numbered zero,
				// which is why --device is fixed to Vulkan0.
				environment["GGML_VK_VISIBLE_DEVICES"] = VisibleVulkanId(backend.VulkanDevice.NativeId);
				args.AddRange(["--device", "Vulkan0"]);
			}
		}

		return new LlamaServerLaunchPlan(
			backend,
			layout.ServerPath(backend.Kind),
			args,
			environment,
			new Uri($"http://127.0.0.1:{port}/"),
			apiKey);
	}

	internal static int RecommendedThreadCount(int physicalCoreCount)
	{
		var cores = Math.Max(1, physicalCoreCount);
		// Counts of zero or less become 1, so they give 1 thread. With 2 cores the result is 1,
		// with 4 it is 2, and with 8 it is 7.
		return cores <= 2 ? 1 : cores <= 4 ? 2 : cores - 1;
	}

	private static string VisibleVulkanId(string nativeId)
	{
		// "Vulkan1" becomes "1", while a blank id or a bare "Vulkan" becomes "0".
		var id = nativeId.Trim();
		if (id.StartsWith("Vulkan", StringComparison.OrdinalIgnoreCase))
			id = id["Vulkan".Length..];
		return string.IsNullOrWhiteSpace(id) ? "0" : id;
	}
}
