/*
 * Declares the immutable row shapes of the development report catalog, one record per kind of row.
 * Being records, they compare by value and expose their constructor parameters as properties.
 */
using System.Linq.Expressions;
using Best.Core;
using HumanResource.Employees;

namespace HumanResource.Reports.Development;

public static partial class DevelopmentReportCatalog
{
    /// <summary>
    /// Every column is a string, so due and closed dates must be formatted before a row is built.
    /// </summary>
    public sealed record ActionRow(
        string Meeting,
        string No,
        string Trainee,
        string Type,
        string Description,
        string AssignedTo,
        string Due,
        string Status,
        string Closed);

    /// <summary>
    /// The only row with integer columns, so its counts stay numeric rather than preformatted text.
    /// </summary>
    public sealed record KpiRow(
        string Meeting,
        string Date,
        int Information,
        int Action,
        int Surveillance,
        int Actions,
        int Decisions,
        int Open);

    public sealed record PromotionRow(
        string Status,
        string No,
        string Trainee,
        string Type,
        string Proposed,
        string Grade,
        string Date,
        string Plan);

    public sealed record RedesignationRow(
        string No,
        string Trainee,
        string Effective,
        string Status,
        string NewPosition,
        string Before,
        string Memo);

    /// <summary>
    /// Dates is a single string, so any span must be combined into text before construction.
    /// </summary>
    public sealed record DelegationRow(
        string Delegation,
        string Trainee,
        string Dates,
        string To);
}
