/*
 * Five lowercase tokens give the possible outcomes of a recorded command acknowledgement.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Durable command result recorded by the API for replay to a browser.</summary>
public static class SyncAcknowledgementStatuses
{
    public const string Accepted = "accepted";
    public const string Duplicate = "duplicate";
    public const string Conflict = "conflict";
    public const string Rejected = "rejected";
    public const string Retryable = "retryable";
}
