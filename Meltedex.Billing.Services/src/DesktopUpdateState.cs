/*
 * Holds an update's progress as an immutable record whose optional fields default to null or zero,
 * so a state can be built from its stage alone.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Where a desktop update stands: its stage, the version it concerns, its progress, the installer it has and the release manifest that came with it.
/// </summary>
public sealed record DesktopUpdateState(
    DesktopUpdateStage Stage,
    string Version = null,
    int Percent = 0,
    string InstallerPath = null,
    DesktopUpdateRelease Release = null)
{
    /// <summary>
    /// Shared starting value: stage None, no version, zero percent, no installer or manifest.
    /// </summary>
    public static readonly DesktopUpdateState Nothing = new(DesktopUpdateStage.None);
}
