/*
 * Lists stock adjustment reasons, numbered 1 to 7, so zero names none.
 */
namespace PointOfSale.Models;

public enum AdjustmentReason
{
    OpeningStock = 1,
    Damage,
    CountCorrection,
    Sample,
    Other,
    Expired,
    ReturnedToSupplier
}
