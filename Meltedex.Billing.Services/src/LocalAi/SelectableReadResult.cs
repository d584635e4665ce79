/*
 * Positional record whose init-only members are set by its constructor or a with-expression.
 */
using System.Collections.Generic;
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.Services.LocalAi;

internal sealed record SelectableReadResult(
    ExtractedPurchaseBill Bill,
    IReadOnlyList<ExtractionPageStatus> Pages,
    bool Complete);
