/*
 * A hosted screen that can hold an entry not saved yet. The main window asks it before switching
 * screens, switching user or closing, and the full-window escape leaves such a screen open.
 */
namespace Meltedex.Billing.UI.Common;

public interface IDirtyAware
{
    bool HasUnsavedChanges { get; }
}
