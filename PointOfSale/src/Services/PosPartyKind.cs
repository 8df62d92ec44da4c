/*
 * Party kinds Customer (1) and Supplier (2), so a default zero names neither.
 */
namespace PointOfSale.Services;

public enum PosPartyKind
{
    Customer = 1,
    Supplier
}
