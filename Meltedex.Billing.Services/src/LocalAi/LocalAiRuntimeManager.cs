/*
 * Supervises the llama-server the installed pack publishes. The first request probes the hardware,
 * lists the engine builds this device can run whose server is installed, and starts at the build
 * the backend cache last recorded, or at the best one when the cache names none of them. A build
 * that fails to start or to answer its health check is stopped and the next, weaker one is tried,
 * and the build that answers is recorded, so the cache only ever demotes. The server listens on a
 * free loopback port with a fresh API key; later requests reuse it while its process lives. With
 * no runnable build the manager records a diagnostic and throws without launching anything.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>Where a running server answers, and the key it asks for.</summary>
public sealed record LocalAiServerEndpoint(Uri BaseAddress, string ApiKey, LocalAiBackendKind Backend);

public sealed class LocalAiRuntimeManager : IAsyncDisposable, IDisposable
{
    /// <summary>How long a freshly started server may take to load the model.</summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(2);

    private readonly LocalAiInstallationLayout _layout;
    private readonly Func<CancellationToken, Task<LocalAiHardwareFacts>> _probe;
    private readonly ILlamaServerLauncher _launcher;
    private readonly ILlamaServerReadinessProbe _readiness;
    private readonly ILocalAiBackendCache _cache;
    private readonly LocalAiRuntimeDiagnostics _diagnostics;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ILlamaServerProcess? _process;
    private LocalAiServerEndpoint? _endpoint;

    public LocalAiRuntimeManager(
        LocalAiInstallationLayout layout,
        Func<CancellationToken, Task<LocalAiHardwareFacts>> probe,
        ILlamaServerLauncher launcher,
        ILlamaServerReadinessProbe readiness,
        ILocalAiBackendCache cache,
        LocalAiRuntimeDiagnostics diagnostics)
    {
        _layout = layout;
        _probe = probe;
        _launcher = launcher;
        _readiness = readiness;
        _cache = cache;
        _diagnostics = diagnostics;
    }

    /// <summary>Starts the server ahead of the first bill, so the first read does not wait for it.</summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken = default) =>
        await EnsureRunningAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>The running server, started first when none runs.</summary>
    public async Task<LocalAiServerEndpoint> EnsureRunningAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_endpoint is not null && _process is { HasExited: false })
                return _endpoint;
            Stop();

            var facts = await _probe(cancellationToken).ConfigureAwait(false);
            var candidates = LocalAiBackendSelector.Candidates(facts)
                .Where(c => File.Exists(_layout.ServerPath(c.Kind)))
                .ToList();
            if (candidates.Count == 0)
            {
                _diagnostics.Report("hardware_absent", "No installed engine build can run on this computer.");
                throw new InvalidOperationException("The Local Bill Reader cannot run on this computer.");
            }

            var cached = await _cache.LoadIdentityAsync(cancellationToken).ConfigureAwait(false);
            var start = Math.Max(0, candidates.FindIndex(c => c.CacheIdentity == cached));
            for (var i = start; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var plan = LlamaServerLaunchPlanBuilder.Build(_layout, candidate, FreeLoopbackPort(), NewApiKey(),
                    facts.PhysicalCoreCount);
                ILlamaServerProcess? process = null;
                try
                {
                    process = _launcher.Start(plan);
                    if (await _readiness.WaitUntilReadyAsync(plan.BaseAddress, plan.ApiKey, StartupTimeout, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        if (candidate.CacheIdentity != cached)
                            await _cache.SaveIdentityAsync(candidate.CacheIdentity, cancellationToken).ConfigureAwait(false);
                        _process = process;
                        _endpoint = new LocalAiServerEndpoint(plan.BaseAddress, plan.ApiKey, candidate.Kind);
                        _diagnostics.Clear();
                        return _endpoint;
                    }
                    _diagnostics.Report("server_not_ready", $"The {candidate.Kind} engine did not answer in time.");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _diagnostics.Report("server_failed", $"The {candidate.Kind} engine failed to start: {ex.Message}");
                }
                finally
                {
                    if (!ReferenceEquals(process, _process)) process?.Dispose();
                }
            }
            throw new InvalidOperationException("The Local Bill Reader could not start. " + _diagnostics.LastDetail);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    // A container disposed synchronously (the startup recovery one is) refuses a service that
    // is only async-disposable, so the same stop is offered both ways.
    public void Dispose()
    {
        Stop();
        _gate.Dispose();
    }

    private void Stop()
    {
        _process?.Dispose();
        _process = null;
        _endpoint = null;
    }

    /// <summary>A port the system hands out on the loopback address and that is free right now.</summary>
    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    private static string NewApiKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

/// <summary>The last reason the local model could not be reached, for the status screens.</summary>
public sealed class LocalAiRuntimeDiagnostics
{
    public string? LastCode { get; private set; }
    public string? LastDetail { get; private set; }
    public DateTime? LastAtUtc { get; private set; }

    public void Report(string code, string detail)
    {
        LastCode = code;
        LastDetail = detail;
        LastAtUtc = DateTime.UtcNow;
    }

    public void Clear()
    {
        LastCode = null;
        LastDetail = null;
        LastAtUtc = null;
    }
}
