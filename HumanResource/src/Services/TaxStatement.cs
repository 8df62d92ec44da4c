using System;
using System.Collections.Generic;
using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>Per-month section of a year-wise PF/ESI/tax statement.</summary>
public sealed record TaxStatementMonth(
    DateTime Month,
    string RunNumber,
    decimal Gross,
    decimal Pf,
    decimal Esi,
    decimal ProfessionalTax,
    decimal Tds,
    decimal NetPay);

/// <summary>One employee's row in a year-wise statement (totals across the year).</summary>
public sealed record TaxStatementRow(
    int EmployeeId,
    string EmployeeCode,
    string Employee,
    string Department,
    int MonthsPaid,
    decimal Gross,
    decimal Pf,
    decimal Esi,
    decimal ProfessionalTax,
    decimal Tds,
    decimal NetPay,
    decimal? DeclaredDeductions = null,
    decimal? EstimatedTax = null)
{
    /// <summary><see cref="EstimatedTax"/> minus <see cref="Tds"/>: a positive value is "short", a
    /// negative value is "excess". <c>null</c> unless <see cref="EstimatedTax"/> is set.</summary>
    public decimal? TdsShortOrExcess => EstimatedTax is { } e ? e - Tds : null;

    /// <summary>Short/excess/Even label for <see cref="TdsShortOrExcess"/>; empty when there is no estimate.</summary>
    public string ShortOrExcessText => TdsShortOrExcess switch
    {
        null => string.Empty,
        > 0m => $"{TdsShortOrExcess.Value:N2} short",
        < 0m => $"{-TdsShortOrExcess.Value:N2} excess",
        _ => "Even"
    };
}

/// <summary>An employee's full statement for one financial year: month-wise lines, totals across
/// the year, their declarations, the tax estimate and the employee's PAN.</summary>
public sealed record TaxStatementDetail(
    Employee Employee,
    int YearStart,
    IReadOnlyList<TaxStatementMonth> Months,
    TaxStatementRow Totals,
    IReadOnlyList<TaxDeclaration> Declarations,
    TaxEstimate Estimate,
    string Pan)
{
    /// <summary>
    /// Display label for the financial year, built from YearStart by TaxStatements.YearLabel on
    /// each read rather than stored. A copy made with a with-expression that changes YearStart
    /// therefore gets a matching label, and the label takes no part in record equality. Any other
    /// statement that labels its year through the same helper shows the same text for the same
    /// YearStart.
    /// </summary>
    public string YearLabel => TaxStatements.YearLabel(YearStart);
}
