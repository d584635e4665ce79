namespace Meltedex.Billing.Services;

/// <summary>What one bounded drain pass achieved, for the caller that shows progress.</summary>
public sealed record CloudBootstrapProgress(int Enqueued, int AlreadyQueued, bool More, string Stage);
