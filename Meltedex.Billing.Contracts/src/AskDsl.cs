/*
 * Positional records describe ask steps; members after the leading required ones default to null,
 * so callers set only what a step needs.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A JsonElement in Value is readable only while its source JsonDocument is undisposed.
/// </summary>
public sealed record AskFilter(
    string Field,
    string Op,
    string? Mention = null,
    JsonElement? Value = null,
    IReadOnlyList<string>? Values = null,
    string? FromStep = null,
    string? ContextRef = null);

public sealed record AskPeriod(
    string Token,
    int? Month = null,
    int? Year = null,
    int? Day = null,
    int? N = null,
    string? From = null,
    string? To = null);

public sealed record AskCompare(string Token);

public sealed record AskSort(string By, string Dir);

public sealed record AskCompose(string Op, IReadOnlyList<string> Of, string? Keep = null);

public sealed record AskCode(string Code);
