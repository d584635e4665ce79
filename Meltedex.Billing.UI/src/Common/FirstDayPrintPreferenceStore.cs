/*
 * Records, per firm database on this PC, when the first successful A4 and thermal test prints
 * were made, for the first-day checklist. A later success keeps the first time. The values live
 * beside the checklist's other flags in SetupChecklistPreferenceStore's file.
 */
namespace Meltedex.Billing.UI.Common;

public static class FirstDayPrintPreferenceStore
{
    public static FirstDayPrintProgress Load(string database)
    {
        var entry = SetupChecklistPreferenceStore.Entry(database);
        return new FirstDayPrintProgress(entry?.A4PrintPreparedAt, entry?.ThermalPrintPreparedAt);
    }

    public static void MarkCompleted(string database, PrinterTestKind kind) =>
        SetupChecklistPreferenceStore.Change(database, e =>
        {
            if (kind == PrinterTestKind.A4) e.A4PrintPreparedAt ??= DateTime.Now;
            else e.ThermalPrintPreparedAt ??= DateTime.Now;
        });
}
