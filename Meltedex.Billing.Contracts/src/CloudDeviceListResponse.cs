/*
 * Immutable device list whose MaximumDevices and SlotsUsed values are carried as their own fields
 * rather than computed from Devices.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CloudDeviceListResponse(
    IReadOnlyList<CloudDeviceSummary> Devices,
    int MaximumDevices,
    int SlotsUsed);
