/*
 * Immutable positional records with value equality; they only carry data and run no logic of their
 * own.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Nothing ties HasMore to NextCursor being non-null, so each is read as sent.
/// </summary>
public sealed record MobilePage<T>(IReadOnlyList<T> Items, string? NextCursor, bool HasMore);

public sealed record MobileMeResponse(
    Guid FirmId,
    string FirmName,
    string UserName,
    string RoleName,
    IReadOnlyList<string> Permissions,
    MobileCapabilities Capabilities);

/// <summary>
/// Trailing flags left out at construction default to false, leaving those features off.
/// </summary>
public sealed record MobileCapabilities(
    bool ReadApiEnabled,
    bool PostingEnabled,
    string ApiVersion,
    int MaximumPageSize,
    bool SalesEnabled = false,
    bool PurchasesEnabled = false,
    bool AskEnabled = false,
    bool ExtractionEnabled = false);

public sealed record MobileUnitSummary(Guid SyncId, string Name, string Symbol);

public sealed record MobileItemCategorySummary(Guid SyncId, string Name);

/// <summary>
/// SyncId may be null; IsBuiltIn and IsCustom are separate flags.
/// </summary>
public sealed record MobileItemCategoryChoice(string Name, Guid? SyncId, bool IsBuiltIn, bool IsCustom, bool IsUsed);
