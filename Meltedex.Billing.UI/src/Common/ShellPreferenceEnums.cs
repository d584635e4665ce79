/*
 * The values a user picks in Application Preferences and on the print questions, kept per user by
 * SidebarPreferenceStore, and the printer kinds the print paths are asked for. The first member of
 * each is the value a new preference starts with; NavigationFeatureMode has no zero member, so an
 * unset value is read as AllFeatures by SidebarPreferenceStore.Normalize.
 */
namespace Meltedex.Billing.UI.Common;

/// <summary>How the sidebar shows: full labels, icons only, or not at all.</summary>
public enum SidebarDisplayMode
{
    Expanded,
    Compact,
    Hidden,
}

/// <summary>Whether the sidebar offers every screen or only the everyday ones.</summary>
public enum NavigationFeatureMode
{
    AllFeatures = 1,
    Essentials = 2,
}

public enum ApplicationTextSize
{
    Normal,
    Large,
    ExtraLarge,
}

/// <summary>The colour scheme of the menu and the pages; Blue is the classic look.</summary>
public enum AppAccent
{
    Blue,
    AllBlue,
    Green,
    Saffron,
    Teal,
}

/// <summary>The paper a bill is printed on by default.</summary>
public enum BillPrintPreference
{
    A4,
    Thermal,
}

/// <summary>The printer kind a saved printer name belongs to.</summary>
public enum PrinterPaper
{
    A4,
    Thermal,
}

/// <summary>The printer a test print is sent to.</summary>
public enum PrinterTestKind
{
    A4,
    Thermal,
}
