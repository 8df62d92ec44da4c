/*
 * Holds the allowed text values for HR and payroll lookups as static read-only string arrays, one
 * per field, with no logic of their own.
 */
namespace Best.Api.Contracts;

/// <summary>Allowed lookup values for the HR + payroll modules.</summary>
public static class HrChoices
{
    public static readonly string[] EmploymentTypes =
    {
        "RegularEmployee",
        "LaborContract",
    };

    public static readonly string[] PayPeriods =
    {
        "Monthly",
        "Daily",
        "Weekly",
    };

    public static readonly string[] AttendanceStatuses =
    {
        "Present",
        "Absent",
        "HalfDay",
    };

    public static readonly string[] LeaveTypes =
    {
        "Casual",
        "Sick",
        "Earned",
        "LossOfPay",
    };

    public static readonly string[] LeaveStatuses =
    {
        "Applied",
        "Approved",
        "Rejected",
        "Cancelled",
    };

    /// <summary>
    /// Values for SalaryPaymentDto.Kind; that record types Kind and PaymentMethod as plain strings,
    /// so nothing there limits them to these lists.
    /// </summary>
    public static readonly string[] SalaryKinds =
    {
        "Salary",
        "Advance",
    };

    public static readonly string[] SalaryPaymentMethods =
    {
        "Cashier",
        "BankTransfer",
        "Upi",
    };
}
