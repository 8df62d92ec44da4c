/*
 * Tags financial statement rows; Item is 0, so a default value reads as Item.
 */
namespace Accounting.Reports;

public enum StatementRowKind
{
    Item = 0,
    GroupHeading = 1,
    SubItem = 2,
    Subtotal = 3,
    Opening = 4,
    Closing = 5,
    Total = 6,
}
