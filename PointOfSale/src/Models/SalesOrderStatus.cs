/*
 * Sales order states numbered 1 to 5 in declared order, Open through Cancelled.
 */
namespace PointOfSale.Models;

public enum SalesOrderStatus
{
    Open = 1,
    Picking,
    Picked,
    Invoiced,
    Cancelled
}
