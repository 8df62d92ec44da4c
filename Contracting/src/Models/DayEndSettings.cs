using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

/// <summary>
/// Which ledger heads a Day End posts to. Receipts accumulate on one head - 
/// <see cref="ReceiptsHeadCode"/> - and each expense category posts to its own code, so the day's
/// income and its outgoings roll up under separate headings in the ledger.
/// </summary>
public class DayEndSettings
{
    /// <summary>The default chart codes - kept as constants so every user of them agrees.</summary>
    public const string DefaultReceiptsCode = "4301";
    public const string DefaultLabourCode = "5301";
    public const string DefaultTransportCode = "5302";
    public const string DefaultLoadingCode = "5303";
    public const string DefaultMaterialCode = "5304";
    public const string DefaultOtherCode = "5305";
    public const string DefaultSupplierPaymentsCode = "5306";
    public const string DefaultCashCode = "1101";

    /// <summary>
    /// Defaults to 1, so a single settings row is kept.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>The income head - every Day End receipt is booked here.</summary>
    [StringLength(20)]
    public string ReceiptsHeadCode { get; set; } = DefaultReceiptsCode;

    // One head per expense category, so the day's outgoings can be told apart in the ledger.
    [StringLength(20)]
    public string LabourHeadCode { get; set; } = DefaultLabourCode;

    [StringLength(20)]
    public string TransportHeadCode { get; set; } = DefaultTransportCode;

    [StringLength(20)]
    public string LoadingHeadCode { get; set; } = DefaultLoadingCode;

    [StringLength(20)]
    public string MaterialHeadCode { get; set; } = DefaultMaterialCode;

    [StringLength(20)]
    public string OtherHeadCode { get; set; } = DefaultOtherCode;

    /// <summary>Purchased goods - supplier payments are booked here.</summary>
    [StringLength(20)]
    public string SupplierPaymentsHeadCode { get; set; } = DefaultSupplierPaymentsCode;

    /// <summary>The counter-entry for a cash receipt or payment.</summary>
    [StringLength(20)]
    public string CashHeadCode { get; set; } = DefaultCashCode;

    [StringLength(20)]
    public string? BankHeadCode { get; set; }

    [StringLength(20)]
    public string? UpiHeadCode { get; set; }

    [StringLength(20)]
    public string? ChequeHeadCode { get; set; }

    public DateTime? UpdatedUtc { get; set; }

    [StringLength(256)]
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Any category not listed here, including future ones, posts to the Other head.
    /// </summary>
    public string ExpenseCodeFor(ExpenseCategory category) => category switch
    {
        ExpenseCategory.Labor => LabourHeadCode,
        ExpenseCategory.Transport => TransportHeadCode,
        ExpenseCategory.LoadingUnloading => LoadingHeadCode,
        ExpenseCategory.Material => MaterialHeadCode,
        _ => OtherHeadCode,
    };

    /// <summary>The cash side of a Day End entry for this payment method.</summary>
    public string? CashBankCodeFor(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => CashHeadCode,
        PaymentMethod.Upi => Blank(UpiHeadCode) ?? Blank(BankHeadCode),
        PaymentMethod.Cheque => Blank(ChequeHeadCode) ?? Blank(BankHeadCode),
        _ => Blank(BankHeadCode),
    };

    /// <summary>The default head name for a seeded code.</summary>
    public static string? DefaultNameFor(string code) => code switch
    {
        DefaultReceiptsCode => "Contracting Receipts",
        DefaultLabourCode => "Labour Charges",
        DefaultTransportCode => "Transport Charges",
        DefaultLoadingCode => "Loading and Unloading",
        DefaultMaterialCode => "Materials",
        DefaultOtherCode => "Other Project Expenses",
        DefaultSupplierPaymentsCode => "Purchase Payments",
        _ => null
    };

    /// <summary>
    /// A blank code becomes null so the ?? fallbacks above move on to the next head. A set code is
    /// returned trimmed.
    /// </summary>
    private static string? Blank(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim();
}
