/*
 * Adds a list of receipt moves to the replacement request; the list may be null.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts
{
    public sealed record SalesInvoiceReplaceV2(
        Guid OriginalInvoiceSyncId,
        SalesInvoiceCommandV1 Replacement,
        IReadOnlyList<ReceiptMoveV1>? ReceiptMoves);
}
