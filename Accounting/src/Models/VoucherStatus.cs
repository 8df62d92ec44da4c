/*
 * Tracks whether a voucher is Posted (1) or Reversed (2); zero is unnamed.
 */
namespace Accounting.Models;

public enum VoucherStatus
{
    Posted = 1,
    Reversed = 2,
}
