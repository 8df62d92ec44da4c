/*
 * Posting states Posted (1) and Reversed (2), so an unset value reads 0 and names neither.
 */
namespace PointOfSale.Models;

public enum PosPostingStatus
{
    Posted = 1,
    Reversed
}
