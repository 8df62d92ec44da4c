/*
 * Lists four voucher types: Receipt is 1, so Payment, Contra and Journal are 2–4.
 */
namespace Accounting.Models;

public enum VoucherType
{
    Receipt = 1,
    Payment,
    Contra,
    Journal,
}
