/*
 * Describes one grouping dimension by name; unset flags default to false and Entity defaults to
 * null.
 */
using Meltedex.Billing.Services.Ask; // AskEntityKind

namespace Meltedex.Billing.Services.Ask;

public sealed record AskDimensionInfo(
    string Name,
    AskEntityKind? Entity = null,
    bool KeyIsName = false,
    bool Numeric = false,
    bool IsTime = false,
    bool IsDate = false);
