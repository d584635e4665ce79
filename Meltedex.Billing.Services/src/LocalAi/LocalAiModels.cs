/*
 * Builds an ordered list of hardware backends for the local model from detected facts: CUDA first
 * when its runtime, the driver and enough video memory are present, then each Intel or AMD Vulkan
 * device, then the CPU. Each backend carries an identity string. A per-user file cache keeps one
 * such identity. Loading returns null on any I/O, access or JSON failure, and saving ignores I/O
 * and access errors. Page images become base64 data URLs only when they are PNG or JPEG and within
 * the size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Meltedex.Billing.Services.LocalAi;

public sealed class FileLocalAiBackendCache : ILocalAiBackendCache
{
    private readonly string _path;

    public FileLocalAiBackendCache(string? path = null)
    {
        // The default path is under the user's local application data folder, and a path passed in
        // replaces it.
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalrovioBilling", "ai-backend.json");
    }

    public async Task<string?> LoadIdentityAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_path)) return null;
            await using var stream = File.OpenRead(_path);
            var value = await JsonSerializer.DeserializeAsync<CacheValue>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return value?.Identity;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public async Task SaveIdentityAsync(string identity, CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The identity is written to a sibling .tmp file, which is then moved over the target
            // with overwrite, so the target is replaced only after a complete write. WriteThrough
            // asks the OS to push the bytes to disk before the move.
            var temporary = _path + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(stream, new CacheValue(identity), cancellationToken: cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cache persistence is optional */ }
    }

    private sealed record CacheValue(string Identity);
}

public sealed record LocalAiVulkanDevice(string NativeId, string Name, string Vendor, string? DriverIdentity = null)
{
    /// <summary>
    /// Matching is by case-insensitive substring. "Radeon" is checked only in the name, so a device
    /// whose vendor is "Advanced Micro Devices" and whose name is "Radeon RX" still qualifies.
    /// </summary>
    public bool IsSupportedVendor => Vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase)
        || Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Intel", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("AMD", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase);
}

public sealed record LocalAiHardwareFacts(bool CpuRuntimeReady, bool VulkanRuntimeReady, bool CudaRuntimeReady,
    bool NvidiaDriverAvailable, int NvidiaVramMiB, string? NvidiaDriverVersion,
    IReadOnlyList<LocalAiVulkanDevice> VulkanDevices, int PhysicalCoreCount);

public sealed record LocalAiBackendCandidate(LocalAiBackendKind Kind, string CacheIdentity, LocalAiVulkanDevice? VulkanDevice = null);

public static class LocalAiBackendSelector
{
    public const int MinimumCudaVramMiB = 1800;

    public static IReadOnlyList<LocalAiBackendCandidate> Candidates(LocalAiHardwareFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var candidates = new List<LocalAiBackendCandidate>();
        // With the runtime and driver ready, 2048 MiB adds CUDA and 1024 MiB skips it. The
        // identity embeds the driver version (or "unknown") and the VRAM, so a driver update or a
        // different card gives a different string.
        if (facts.CudaRuntimeReady && facts.NvidiaDriverAvailable && facts.NvidiaVramMiB >= MinimumCudaVramMiB)
            candidates.Add(new(LocalAiBackendKind.Cuda, $"b10217:cuda:{facts.NvidiaDriverVersion ?? "unknown"}:{facts.NvidiaVramMiB}"));
        // Vulkan candidates keep the order of the device list, and devices from unsupported
        // vendors are dropped.
        if (facts.VulkanRuntimeReady)
            candidates.AddRange(facts.VulkanDevices.Where(x => x.IsSupportedVendor).Select(device => new LocalAiBackendCandidate(
                LocalAiBackendKind.Vulkan, $"b10217:vulkan:{device.Vendor}:{device.Name}:{device.DriverIdentity ?? "unknown"}", device)));
        if (facts.CpuRuntimeReady)
            candidates.Add(new(LocalAiBackendKind.Cpu, $"b10217:cpu:{Math.Max(1, facts.PhysicalCoreCount)}"));
        return candidates;
    }
}

public sealed record LocalAiImage(string MediaType, byte[] Bytes)
{
    public string DataUrl()
    {
        if (MediaType is not ("image/png" or "image/jpeg")) throw new InvalidDataException("Only PNG and JPEG images may be sent to the local model.");
        // The limit is 10,485,760 bytes. An empty array or anything larger throws before encoding,
        // and base64 makes the result about a third larger.
        if (Bytes.Length is <= 0 or > 10 * 1024 * 1024) throw new InvalidDataException("A rendered bill page must be between 1 byte and 10 MB.");
        return "data:" + MediaType + ";base64," + Convert.ToBase64String(Bytes);
    }
}
