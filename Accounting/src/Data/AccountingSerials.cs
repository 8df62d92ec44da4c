using Accounting.Models;

namespace Accounting.Data;

/// <summary>
/// NumberSequence keys + prefixes for the accounting books' serial numbers: one series per voucher
/// type (RV, PV, CV, JV, as the screens show them) and one per master. Each key starts at 1 (see
/// OnModelCreating's seed).
/// </summary>
public static class AccountingSerials
{
    public const string ReceiptKey = "ReceiptVoucher";
    public const string ReceiptPrefix = "RV";

    public const string PaymentKey = "PaymentVoucher";
    public const string PaymentPrefix = "PV";

    public const string ContraKey = "ContraVoucher";
    public const string ContraPrefix = "CV";

    public const string JournalKey = "JournalVoucher";
    public const string JournalPrefix = "JV";

    // The masters' keys and prefixes, as the setup screens and the chart code number them.
    public const string AccountGroupKey = "AccountGroup";
    public const string AccountHeadKey = "AccountHead";
    public const string BankAccountKey = "BankAccount";
    public const string CostCentreKey = "CostCentre";
    public const string OpeningBalanceKey = "OpeningBalance";
    public const string BudgetKey = "Budget";

    /// <summary>The series a voucher of <paramref name="type"/> is numbered in.</summary>
    public static (string Key, string Prefix) For(VoucherType type) => type switch
    {
        VoucherType.Receipt => (ReceiptKey, ReceiptPrefix),
        VoucherType.Payment => (PaymentKey, PaymentPrefix),
        VoucherType.Contra => (ContraKey, ContraPrefix),
        VoucherType.Journal => (JournalKey, JournalPrefix),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Not a voucher type.")
    };

    /// <summary>Every accounting serial key; the OnModelCreating seed is built from this list.</summary>
    public static readonly string[] AllKeys =
    {
        ReceiptKey, PaymentKey, ContraKey, JournalKey,
        AccountGroupKey, AccountHeadKey, BankAccountKey, CostCentreKey, OpeningBalanceKey, BudgetKey
    };
}
