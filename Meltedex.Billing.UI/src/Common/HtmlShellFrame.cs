/*
 * Carries sidebar state to the embedded web view. A host builds an immutable SidebarSnapshot and
 * passes it to Publish, which stores it and raises Changed so subscribers re-read Snapshot. The
 * callback properties let the view send clicks back to the host.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.UI.Common;

public sealed record SidebarSnapshot(
    bool Compact, string Selected, string Coach, string Firm, string Role, string Year, double TextScale,
    string QuickLabel, string ModulesLabel, string SearchLabel, string FoldLabel, string UnfoldLabel,
    IReadOnlyList<SidebarRow> Quick, IReadOnlyList<SidebarModule> Modules, IReadOnlyList<SidebarRow> Footer);

public sealed class SidebarBridge
{
    /// <summary>
    /// This stays null until the first Publish call, so readers must wait for Changed or a publish.
    /// </summary>
    public SidebarSnapshot Snapshot { get; private set; } = null!;
    public event Action? Changed;
    public Action<string>? Activate { get; set; }
    public Action<string>? ToggleModule { get; set; }
    public Action? Fold { get; set; }
    public Action? Search { get; set; }
    public Action? FirmClicked { get; set; }

    public void Publish(SidebarSnapshot snapshot)
    {
        Snapshot = snapshot;
        Changed?.Invoke();
    }
}
