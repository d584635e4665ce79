/*
 * Holds two private nested enums of this partial component, each with explicit consecutive values
 * starting at zero.
 */
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Because None is 0, an unassigned AfterSave field or default(AfterSave) reads as None.
    /// </summary>
    private enum AfterSave
    {
        None = 0,
        Preview = 1,
        A4 = 2,
        Thermal = 3,
        PrintOnce = 4
    }

    /// <summary>
    /// Qty is 0, so default(LineCol) is Qty.
    /// </summary>
    private enum LineCol
    {
        Qty = 0,
        Rate = 1,
        Disc = 2,
        Gst = 3
    }
}
