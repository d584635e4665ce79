/*
 * Holds the pickable item categories, the default one, and string-keyed English labels.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

public sealed record MobileItemCategoryChoices(
    IReadOnlyList<MobileItemCategoryChoice> Choices,
    string DefaultCategory,
    IReadOnlyDictionary<string, string> EnglishLabels);
