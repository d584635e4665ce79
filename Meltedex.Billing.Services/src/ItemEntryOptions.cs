/*
 * Names the item-entry fields that take choice lists and holds those lists. Callers fetch a
 * field's choices, or just their stored values, by the field's name.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

/// <summary>
/// The fields of an item entry that have a choice list behind them. Named once so every surface
/// agrees on which columns take lists.
/// </summary>
public static class ItemEntryField
{
    /// <summary>
    /// Each constant's value is its own identifier, so the key "Unit" is the same text as the name
    /// Unit.
    /// </summary>
    public const string Category = nameof(Category);
    public const string DosageForm = nameof(DosageForm);
    public const string Unit = nameof(Unit);
    public const string PackName = nameof(PackName);
    public const string RackLocation = nameof(RackLocation);

    /// <summary>
    /// Fixes the order in which fields are listed: Category, DosageForm, Unit, PackName,
    /// RackLocation.
    /// </summary>
    public static readonly string[] All = [Category, DosageForm, Unit, PackName, RackLocation];
}

/// <summary>
/// One choice offered against an item-entry field, with what it is so a surface can mark the
/// difference between a value it shipped and one somebody typed.
/// </summary>
/// <param name="Value">What saving the choice stores.</param>
/// <param name="IsBuiltIn">Shipped with the product.</param>
/// <param name="IsUsed">Still held by a row somewhere.</param>
/// <param name="IsCustom">Somebody added it.</param>
public sealed record ItemEntryChoice(string Value, bool IsBuiltIn, bool IsUsed, bool IsCustom);

/// <summary>The choice lists for every item-entry field.</summary>
public sealed record ItemEntryChoiceLists(
    IReadOnlyList<ItemEntryChoice> Categories,
    IReadOnlyList<ItemEntryChoice> Units,
    IReadOnlyList<ItemEntryChoice> PackNames,
    IReadOnlyList<ItemEntryChoice> RackLocations,
    IReadOnlyList<ItemEntryChoice> DosageForms)
{
    /// <summary>No choices in any list, until the lists are loaded.</summary>
    public static ItemEntryChoiceLists Empty { get; } = new([], [], [], [], []);

    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or differently cased name gets an empty
    /// list rather than an error.
    /// </summary>
    public IReadOnlyList<ItemEntryChoice> For(string field) => field switch
    {
        ItemEntryField.Category => Categories,
        ItemEntryField.DosageForm => DosageForms,
        ItemEntryField.Unit => Units,
        ItemEntryField.PackName => PackNames,
        ItemEntryField.RackLocation => RackLocations,
        _ => [],
    };

    /// <summary>
    /// Copies only the stored values into a new array, for example the unit strings for Unit. An
    /// unknown field gives an empty array.
    /// </summary>
    public string[] Values(string field) => [.. For(field).Select(x => x.Value)];
}
