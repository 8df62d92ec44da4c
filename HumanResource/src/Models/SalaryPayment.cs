/*
 * Holds one salary or advance payment to an employee for a pay period, with its amount, date, kind
 * and method.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A salary-related outflow - the month's salary, or a plain Advance.
/// </summary>
public class SalaryPayment : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }

    /// <summary>
    /// Validation rejects zero and negative amounts; 0.01 is the smallest accepted.
    /// </summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be more than zero.")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Defaults to the UTC time of construction, so a new record has a date before one is entered.
    /// </summary>
    public DateTime PaidDate { get; set; } = DateTime.UtcNow;
    public SalaryPaymentKind Kind { get; set; } = SalaryPaymentKind.Salary;
    public SalaryPaymentMethod PaymentMethod { get; set; }

    [StringLength(50)]
    public string? Reference { get; set; }

    [StringLength(200)]
    public string? Note { get; set; }
}
