namespace HumanResource.Services;

/// <summary>One employee's statutory deduction row: employee + employer shares of
/// PF / ESI, the gross those are computed on, and their identifiers for the authority reports.</summary>
public sealed record StatutoryRow(
    string EmployeeCode,
    string Employee,
    string Department,
    string Uan,
    string PfNumber,
    string EsiNumber,
    decimal Gross,
    decimal PfWages,
    decimal PfEmployee,
    decimal PfEmployer,
    decimal EsiWages,
    decimal EsiEmployee,
    decimal EsiEmployer,
    decimal FestivalFund,
    decimal KittySavings,
    decimal Tds,
    decimal ProfessionalTax = 0)
{
    /// <summary>
    /// Sum of the employee and employer PF shares, the amount owed to the fund for this row; e.g.
    /// 1800 employee + 1800 employer gives 3600.
    /// </summary>
    public decimal PfTotal => PfEmployee + PfEmployer;
    /// <summary>
    /// Same combination for ESI, so both shares must already be filled in for the total to be
    /// complete.
    /// </summary>
    public decimal EsiTotal => EsiEmployee + EsiEmployer;
}
