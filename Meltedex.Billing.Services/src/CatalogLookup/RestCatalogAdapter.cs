/*
 * Describes a configurable REST catalogue source: where to call it and which JSON paths hold each
 * product field.
 */
using System.Text.Json;

namespace Meltedex.Billing.Services.CatalogLookup;

/// <summary>
/// Only the results and name paths are required; the others default to null.
/// </summary>
public sealed record CatalogJsonMapping(string ResultsPath, string NamePath, string? IdPath = null,
    string? BrandPath = null, string? BarcodePath = null, string? MrpPath = null,
    string? PackLabelPath = null, string? CompositionPath = null);

public sealed record RestCatalogOptions(string Id, string DisplayName, string Attribution,
    string UrlTemplate, CatalogJsonMapping Mapping);
