/*
 * Five movement classes from Fast (1) to None (5), so a default zero is not None.
 */
namespace PointOfSale.Services;

public enum MovementClass
{
    Fast = 1,
    Normal,
    Slow,
    NonMoving,
    None
}
