/*
 * The tracking an item is converted to on the item screen: none, batches, or one serial or IMEI
 * number per piece.
 */
namespace Meltedex.Billing.Services;

public enum ItemTrackingTarget
{
    None,
    Batch,
    Serial,
    Imei
}
