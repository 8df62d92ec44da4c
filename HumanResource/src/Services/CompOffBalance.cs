namespace HumanResource.Services;

/// <summary>
/// One employee's standing in comp off: the days they have earned, the days they have taken,
/// the days waiting on an approval, and when they worked.
/// </summary>
/// <param name="EmployeeId">The employee's key.</param>
/// <param name="EmployeeCode">The employee's serial number.</param>
/// <param name="Employee">The employee's name.</param>
public sealed record CompOffBalance(
    int EmployeeId, string? EmployeeCode, string Employee, string? Department,
    decimal Earned, decimal Taken, decimal Waiting, string WorkedOn)
{
    /// <summary>What they may still spend - after what they have spent and what is only waiting
    /// on an approval to become a spend.</summary>
    public decimal Balance => Earned - Taken - Waiting;
}
