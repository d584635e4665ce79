/*
 * Builds per-business-type lists of starter names and category names from a bundled JSON file and
 * every JSON file in a user folder, and caches both behind one lock. StarterNames stamps each file
 * by full path, size and write time. When the stamp differs from the cached one, it reloads every
 * file through LoadFile, then trims names, drops blanks and removes case-insensitive duplicates.
 * CategoryNames calls StarterNames first so the category cache is filled. Suggestions puts saved
 * names ahead of starter names before deduplicating.
 */
using System.Text.Json;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Product/description starter catalog for each business type, plus user-imported JSON catalog
/// files, which are merged here.
/// </summary>
public static class ProductNameCatalog
{
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Stamp of the file set the caches were built from; a change in the file list, a file size or
    /// a write time forces a rebuild.
    /// </summary>
    private static string? _cacheStamp;
    private static Dictionary<BusinessType, string[]>? _cache;
    private static Dictionary<BusinessType, string[]>? _categoryCache;

    public static string BundledPath =>
        Path.Combine(AppContext.BaseDirectory, "Catalogs", "product-names.in.expanded.json");

    public static string UserCatalogFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling", "catalogs");

    /// <summary>All starter names for a business type — bundled catalog plus user imports.</summary>
    public static string[] StarterNames(
        BusinessType type, string? bundledPath = null, string? userFolder = null)
    {
        bundledPath ??= BundledPath;
        userFolder ??= UserCatalogFolder;

        // The bundled file comes first, then user files sorted by path, so their names reach the
        // case-insensitive deduplication in that order.
        var files = new[] { bundledPath }
            .Concat(Directory.Exists(userFolder)
                ? Directory.GetFiles(userFolder, "*.json").OrderBy(f => f)
                : Array.Empty<string>())
            .ToArray();
        // A missing file still adds a ":missing" entry, so creating it later changes the stamp and
        // triggers a reload.
        var stamp = string.Join("|", files.Select(FileStamp));

        Dictionary<BusinessType, string[]> cache;
        lock (CacheLock)
        {
            // The rebuild runs inside the lock, so concurrent callers wait instead of seeing
            // half-filled dictionaries, and both caches are replaced together with the stamp.
            if (_cache == null || _cacheStamp != stamp)
            {
                // Every enum value gets an empty list up front, so LoadFile can index by type and
                // cache[type] never fails for a defined value.
                var names = Enum.GetValues<BusinessType>()
                    .ToDictionary(t => t, _ => new List<string>());
                var categories = Enum.GetValues<BusinessType>()
                    .ToDictionary(t => t, _ => new List<string>());

                foreach (var file in files)
                    LoadFile(file, names, categories);

                _cache = names.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());

                _categoryCache = categories.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());

                _cacheStamp = stamp;
            }

            // A rebuild assigns new dictionaries instead of changing this one, so the reference
            // taken here stays consistent after the lock is released.
            cache = _cache;
        }

        // Returns a copy so callers cannot alter the cached array.
        return cache[type].ToArray();
    }

    /// <summary>Catalog names (categories) mapped to a business type.</summary>
    public static string[] CategoryNames(
        BusinessType type, string? bundledPath = null, string? userFolder = null)
    {
        // The result is discarded; the call only refreshes both caches before the category cache
        // is read.
        StarterNames(type, bundledPath, userFolder); // populate cache
        lock (CacheLock)
            return _categoryCache?.GetValueOrDefault(type)?.ToArray() ?? Array.Empty<string>();
    }

    /// <summary>Suggestion options: saved names first, then starters.</summary>
    public static List<string> Suggestions(
        BusinessType type, IEnumerable<string> savedNames,
        string? bundledPath = null, string? userFolder = null)
        => savedNames.Concat(StarterNames(type, bundledPath, userFolder))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Stamp format is "fullpath:length:ticks" for an existing file.
    /// </summary>
    private static string FileStamp(string path)
        => File.Exists(path)
            ? $"{new FileInfo(path).FullName}:{new FileInfo(path).Length}:{new FileInfo(path).LastWriteTimeUtc.Ticks}"
            : Path.GetFullPath(path) + ":missing";

    private static void LoadFile(
        string path, Dictionary<BusinessType, List<string>> target,
        Dictionary<BusinessType, List<string>> categoryTarget)
    {
        // Any exception, including GetString on a non-string "name", abandons the rest of this
        // file but keeps names already added from it.
        try
        {
            // A missing file adds neither names nor categories.
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // If the root has a "catalogs" property, lists are looked up inside it; otherwise they
            // are read from the root's own properties.
            var catalogs = root.TryGetProperty("catalogs", out var cats) ? cats : root;

            var mappings = new Dictionary<BusinessType, List<string>>();
            // "businessMappings" maps an enum name, matched case-insensitively, to an array of
            // catalog names; non-string entries are skipped, and a later duplicate key overwrites
            // an earlier one.
            if (root.TryGetProperty("businessMappings", out var mapsEl) &&
                mapsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in mapsEl.EnumerateObject())
                    if (Enum.TryParse<BusinessType>(prop.Name, true, out var bt) &&
                        prop.Value.ValueKind == JsonValueKind.Array)
                        mappings[bt] = prop.Value.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()!).ToList();
            }

            foreach (var type in Enum.GetValues<BusinessType>())
            {
                // An unmapped type falls back to one catalog named exactly as the enum value's
                // ToString.
                var catalogNames = mappings.TryGetValue(type, out var names)
                    ? names
                    : new List<string> { type.ToString() };

                // Category names are recorded even when this file has no list under that name.
                categoryTarget[type].AddRange(catalogNames);

                foreach (var catalogName in catalogNames)
                {
                    if (catalogs.TryGetProperty(catalogName, out var list)
                        && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in list.EnumerateArray())
                        {
                            // A string item is added as is; an object contributes its "name", and
                            // a null name becomes an empty string that the blank filter removes
                            // later.
                            if (item.ValueKind == JsonValueKind.String)
                                target[type].Add(item.GetString()!);
                            else if (item.ValueKind == JsonValueKind.Object
                                     && item.TryGetProperty("name", out var nm))
                                target[type].Add(nm.GetString() ?? "");
                        }
                    }
                }
            }
        }
        catch
        {
            // A malformed import is ignored — the valid files and the bundled catalog remain usable.
        }
    }
}
