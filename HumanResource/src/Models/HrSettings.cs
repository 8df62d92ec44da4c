using System.ComponentModel.DataAnnotations;

namespace HumanResource.Models;

/// <summary>
/// HR-wide settings - which ledger head each leg of the salaries and card
/// attachments vouchers references. A single row.
/// </summary>
public class HrSettings
{
    /// <summary>
    /// This single row is read with Id 1; a second row would not be the one read.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>
    /// These codes must exist in the deployment's chart of accounts. The defaults match only the
    /// bundled dataset, so another chart has to override them.
    /// </summary>
    [StringLength(20)]
    public string SalaryExpenseHeadCode { get; set; } = DefaultSalaryExpenseCode;

    [StringLength(20)]
    public string SalaryPayableHeadCode { get; set; } = DefaultSalaryPayableCode;

    /// <summary>The head the deductions withheld from pay are credited to.</summary>
    [StringLength(20)]
    public string DeductionsPayableHeadCode { get; set; } = DefaultDeductionsPayableCode;

    [StringLength(20)]
    public string CardFeeHeadCode { get; set; } = DefaultCardFeeCode;

    // The bundled dataset's chart: 5201 Salary Expense, 2201 Salaries Payable,
    // 2202 Accrued Expenses, 4201 Commission.
    public const string DefaultSalaryExpenseCode = "5201";
    public const string DefaultSalaryPayableCode = "2201";
    public const string DefaultDeductionsPayableCode = "2202";
    public const string DefaultCardFeeCode = "4201";

    /// <summary>
    /// Null until the row is first edited.
    /// </summary>
    public DateTime? UpdatedUtc { get; set; }
    [StringLength(256)]
    public string? UpdatedBy { get; set; }
}
