/*
 * Lists the accounting reports as enum values numbered from zero in declaration order.
 */
namespace Best.AcctReports;

/// <summary>The accounting reports.</summary>
public enum AcctReportKind
{
    DayBook,
    GeneralLedger,
    BankLedger,
    ReceiptsAndPayments,
    BankBalances,
    AccountHeadList,
    DeficitDays,
    TrialBalance
}
