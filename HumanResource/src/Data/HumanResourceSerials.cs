/*
 * Names the counter key and document-number prefix for each core HR record kind, from departments
 * and employees through payroll, leave, rosters, tax and claims, as paired public constants.
 * AllKeys collects all fourteen key strings in the order declared, without their prefixes.
 */
namespace HumanResource.Data;

public static class HumanResourceSerials
{
    public const string DepartmentKey = "Department";
    /// <summary>
    /// Department and employee take one-letter prefixes; every other prefix in this class is two
    /// letters.
    /// </summary>
    public const string DepartmentPrefix = "D";

    public const string EmployeeKey = "Employee";
    public const string EmployeePrefix = "E";

    public const string AttendanceKey = "Attendance";
    public const string AttendancePrefix = "AT";

    public const string SalaryPaymentKey = "SalaryPayment";
    public const string SalaryPaymentPrefix = "SP";

    public const string PayrollRunKey = "PayrollRun";
    public const string PayrollRunPrefix = "PR";

    public const string LeaveKey = "Leave";
    public const string LeavePrefix = "LV";

    public const string RosterKey = "WeeklyRoster";
    public const string RosterPrefix = "RS";

    public const string SavingsWithdrawalKey = "SavingsWithdrawal";
    public const string SavingsWithdrawalPrefix = "SW";

    public const string TaxDeclarationKey = "TaxDeclaration";
    public const string TaxDeclarationPrefix = "TX";

    /// <summary>
    /// Key strings need not match constant names: AssetKey is "EmployeeAsset", RosterKey is
    /// "WeeklyRoster" and ClaimKey is "AllowanceClaim".
    /// </summary>
    public const string AssetKey = "EmployeeAsset";
    public const string AssetPrefix = "AS";

    public const string RelievingKey = "RelievingRequest";
    public const string RelievingPrefix = "RL";

    public const string ClaimKey = "AllowanceClaim";
    public const string ClaimPrefix = "CL";

    public const string HolidayKey = "Holiday";
    public const string HolidayPrefix = "HD";

    public const string PayHeadKey = "PayHead";
    public const string PayHeadPrefix = "PH";

    /// <summary>Every counter key this module records.</summary>
    public static readonly string[] AllKeys = [
        DepartmentKey, EmployeeKey, AttendanceKey, SalaryPaymentKey, PayrollRunKey,
        LeaveKey, RosterKey, SavingsWithdrawalKey, TaxDeclarationKey, AssetKey,
        RelievingKey, ClaimKey, HolidayKey, PayHeadKey
    ];
}
