/*
 * Builds a development manager's plan funnel as ten labelled counts, and declares the row records
 * that the other development reports return. The scope comes from a picked department's employee
 * when DepartmentId is positive, and from the current user otherwise. A department predicate, a
 * date-window predicate and an optional completion predicate are combined into one expression,
 * which narrows a scoped plan query. Each funnel figure is then its own Count query over that
 * base, combined with a stage predicate. All queries use the single context that is disposed when
 * the method returns.
 */
using System.Linq.Expressions;
using Lanritor.HumanResource.BusinessObjects;
using Lanritor.HumanResource.DBMapping;
using Contracting.Utilities;
using DevExpress.XtraReports.UI;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

/// <summary>Development report definitions reusable by the reporting tool.</summary>
public static partial class DevelopmentReportCatalog
{
    /// <summary>Development manager funnel step and count.</summary>
    public sealed record CountRow(string Step, int Plans);

    /// <summary>Development progress row.</summary>
    public sealed record ProgressRow(string Department, string Report, string Trainee, string Plan, int No, string Due, string Received, string Completed, string Rating, decimal Achieved, string BeStage);

    /// <summary>Outstanding development report row.</summary>
    public sealed record OutstandingRow(string Supervisor, string Report, string Trainee, int No, string Due, string Sent, string Received, int DaysOverdue);

    /// <summary>Trainee development summary row.</summary>
    public sealed record SummaryRow(string Department, string Trainee, int Reports, int AE, int ME, int BE, string Achieved, string LastRating);

    /// <summary>Meeting ledger row.</summary>
    public sealed record MeetingRow(string Meeting, string Trainee, string Category, string Date, string Held, string Agenda, string Assessment);

    /// <summary>Open development action row.</summary>
    public sealed record ActionRow(string Report, string Action, string Trainee, string Push, string Due, string Action1Method, string Action1Outcome, string Action2Method, string Action2Outcome);

    /// <summary>Reports the development manager's eligible-to-sent funnel.</summary>
    /// <param name="DepartmentId">Department scope.</param>
    /// <param name="DateType">Filter date field.</param>
    /// <param name="From">Period start.</param>
    /// <param name="To">Period end.</param>
    /// <param name="Performed">Include performed plans.</param>
    public static IReadOnlyList<CountRow> DevelopmentManager(int DepartmentId, DateType DateType, DateTime From, DateTime To, bool Performed)
    {
        using HumorDevContext Context = new();
        // The provider shares this context, so every query below runs against one connection and
        // change tracker.
        DevelopmentDataProvider Developments = new(Context);
        // Employee may come back null; both predicate builders then receive code 0 through the
        // null-coalescing fallback.
        Employee? Employee = DepartmentId > 0
                       ? Developments.PickedEmployee(DepartmentId)
                       : Employee.GetRow(Context, Developments.CurrentUsername);


        // The predicate builder must match how the employee was resolved: the picked-employee
        // variant for a department choice, and the own-report variant for the current user.
        Expression<Func<Plan, bool>> DepartmentPredicate = DepartmentId > 0
                            ? Developments.PickedEmployeeReportPlanPredicate(Employee?.Code ?? 0)
                            : Developments.EmployeeReportPlanPredicate(Employee?.Code ?? 0);

        Expression<Func<Plan, bool>> EligibleToSentPredicate = PlanPredicate.Progressed(DevelopmentState.Eligible);
        Expression<Func<Plan, bool>> UploadedPredicate = PlanPredicate.Uploaded(); 
        // Serial and any unlisted DateType apply no date filter. Both bounds are inclusive, so a
        // plan whose Date equals To is counted.
        Expression<Func<Plan, bool>> PickDatePredicate = DateType switch
        {
            DateType.Serial => Plan => true,
            DateType.Date => Plan => Plan.Date >= From && Plan.Date <= To,
            DateType.Due => Plan => Plan.Due >= From && Plan.Due <= To,
            _ => Plan => true
        };

        // When Performed is false, the predicate passes every plan, so completion status does not
        // narrow the base.
        Expression<Func<Plan, bool>> PerformedPredicate = Performed
                                                          ? PlanPredicate.Completed()
                                                          : Plan => true;

        // The combined predicate is kept as a variable because the submission predicates further
        // down take it as an argument as well.
        Expression<Func<Plan, bool>> Predicate = DepartmentPredicate.And(PickDatePredicate).And(PerformedPredicate);

        // Base stays an IQueryable, so each Count below is translated and executed as a separate
        // database query.
        IQueryable<Plan> Base = Developments.ScopedPlans(Context, Predicate);


        // The eligible predicate is joined to the Sent, Received and received-not-completed
        // counts, so those figures stay within the eligible population.
        int Eligible = Base.Count(EligibleToSentPredicate);
        int Sent = Base.Count(UploadedPredicate.And(EligibleToSentPredicate));

        // This count is a query extension called directly on the base set, with no eligibility
        // filter added here.
        int ReceivedByCompleted = Base.CountCompletedOnTime();

        Expression<Func<Plan, bool>> ReceivedPredicate = PlanPredicate.Received();
        int Received = Base.Count(ReceivedPredicate.And(EligibleToSentPredicate));

        Expression<Func<Plan, bool>> ReceivedNotCompletedPredicate = ReceivedPredicate.And(PlanPredicate.Completed().Not());
        int ReceivedNotCompleted = Base.Count(ReceivedNotCompletedPredicate.And(EligibleToSentPredicate));

        // The late and open counts take the combined predicate as an argument instead of adding
        // the eligibility filter.
        int Late = Base.Count(SubmissionPredicate.LateWork(Predicate));
        int OpenLateNotReceived = Base.Count(SubmissionPredicate.LateOpenWork(Predicate));
        int OpenNotYetDue = Base.Count(SubmissionPredicate.OpenNotYetDue(Predicate));
        // Both bad-rating counts run over the whole base without the eligibility filter.
        int BadRated = Base.Count(PlanPredicate.BadlyPerformed());
        int BadRatedNotCompleted = Base.Count(PlanPredicate.BadlyPerformed().And(PlanPredicate.Completed().Not()));

        // Rows are returned in a fixed display order that differs from the order of calculation;
        // for example, the late count is placed after the open counts.
        return new[]
        {
            new CountRow("Eligible to sent", Eligible),
            new CountRow("Sent", Sent),
            new CountRow("Received", Received),
            new CountRow("Received, not completed", ReceivedNotCompleted),
            new CountRow("Received, completed by last day of month", ReceivedByCompleted),
            new CountRow("Open–late, not received", OpenLateNotReceived),
            new CountRow("Open–not yet due", OpenNotYetDue),
            new CountRow("Received, completed late", Late),
            new CountRow("Badly rated", BadRated),
            new CountRow("Badly rated, not completed", BadRatedNotCompleted)
        };
    }
}
