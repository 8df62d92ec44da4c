/*
 * Seven stock movement kinds, from Inward at 1 to SupplierReturn at 7.
 */
namespace PointOfSale.Models;

public enum StockMovementKind
{
    Inward = 1,
    Sale,
    SalesReturn,
    Adjustment,
    TransferOut,
    TransferIn,
    SupplierReturn
}
