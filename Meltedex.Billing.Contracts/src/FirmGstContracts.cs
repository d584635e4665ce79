using System;

namespace Meltedex.Billing.Contracts;

/// <summary>One GST regime of the firm's period chain, integer-coded;
/// <paramref name="Through"/> null = open.</summary>
public sealed record FirmGstPeriodV1(DateOnly From, DateOnly? Through, int Scheme, int CompositionCategory, DateTime? FromAt = null, DateTime? ThroughAt = null, string? Gstin = null);

/// <summary>Client-initiated GST change, checked against
/// <paramref name="ExpectedProfileRevision"/>.</summary>
public sealed record FirmGstChangeRequest(long ExpectedProfileRevision, int Scheme, int CompositionCategory, DateOnly EffectiveFrom, string? Gstin, bool LocalWritesPausedAndSynced = false);

/// <summary>Outcome of a GST change; <paramref name="Refusal"/> holds the
/// reason when it was not accepted.</summary>
public sealed record FirmGstChangeReply(bool Accepted, FirmProfileV1? Profile, string? Refusal);
