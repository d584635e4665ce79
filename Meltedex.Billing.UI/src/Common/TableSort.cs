/*
 * The column sort of the list screens. A header click calls By with the column's key: a new
 * column starts ascending, or descending when descendingFirst is set, and a second click on the
 * same column turns the order round. Apply orders a copy of the rows by the key function the
 * screen gives for that column, keeping the given order among equal values and leaving the rows
 * as they are while no column (or an unknown one) is chosen. Class and Mark give a header its
 * style class and its arrow.
 */
using Microsoft.AspNetCore.Components;

namespace Meltedex.Billing.UI.Common;

public sealed class TableSort
{
    public string? Key { get; private set; }
    public bool Descending { get; private set; }

    public void By(string key, bool descendingFirst = false)
    {
        if (Key == key)
        {
            Descending = !Descending;
            return;
        }
        Key = key;
        Descending = descendingFirst;
    }

    public List<TRow> Apply<TRow>(IEnumerable<TRow> rows, IReadOnlyDictionary<string, Func<TRow, IComparable?>> keys)
    {
        if (Key is null || !keys.TryGetValue(Key, out var selector)) return rows.ToList();
        return (Descending
            ? rows.OrderByDescending(selector, Comparer<IComparable?>.Default)
            : rows.OrderBy(selector, Comparer<IComparable?>.Default)).ToList();
    }

    /// <summary>"sort on asc" or "sort on desc" for the sorted column, "sort" for the others.</summary>
    public string Class(string key) => Key == key ? (Descending ? "sort on desc" : "sort on asc") : "sort";

    public MarkupString Mark(string key) => new(Key == key ? (Descending ? " ▼" : " ▲") : "");
}
