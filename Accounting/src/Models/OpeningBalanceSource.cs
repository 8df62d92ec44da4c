/*
 * Records how an opening balance arose; numbering starts at 1, leaving zero unnamed.
 */
namespace Accounting.Models;

public enum OpeningBalanceSource
{
    Manual = 1,
    CarriedForward = 2,
    Import = 3,
}
