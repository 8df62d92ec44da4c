/*
 * Eight payment modes numbered 1 to 8 in declared order, Cash through Salary.
 */
namespace PointOfSale.Models;

public enum PaymentMode
{
    Cash = 1,
    Card,
    Upi,
    Cheque,
    DemandDraft,
    BankTransfer,
    Credit,
    Salary
}
