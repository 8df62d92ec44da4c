/*
 * Shift states Open, HandedOver and Accepted take values 1, 2 and 3.
 */
namespace PointOfSale.Models;

public enum ShiftStatus
{
    Open = 1,
    HandedOver,
    Accepted
}
