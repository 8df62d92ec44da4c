using HumanResource.Models;

namespace HumanResource.Services.Development;

/// <summary>
/// The "Below Expectation" cycle, worked out from a trainee's progress reports.
///
/// One or two BE ratings are only noted. The third puts the trainee on
/// surveillance until two further reports are not BE, when it clears and the
/// counts start again. A trainee can therefore be put on surveillance more than once.
///
/// Reports are taken in received-date order, falling back to the due date.
/// </summary>
public static class BeCycle
{
    /// <summary>
    /// The third BE rating in a run starts surveillance; the first two are only noted (Information).
    /// </summary>
    public const int BeReportsForAction = 3;
    public const int SurveillanceReportsToClear = 2;

    /// <summary>Sets each report's BE stage and running counts.</summary>
    public static void Apply(IReadOnlyList<ProgressReport> reports)
    {
        var be = 0;   // BE ratings in the current run
        var surv = 0;   // non-BE reports while on surveillance
        var onSurveillance = false;

        // Reports with neither date sort last; Id breaks ties so the order, and therefore the
        // counts, stay stable between runs.
        foreach (var r in reports.OrderBy(r => r.ReceivedOn ?? r.DueDate ?? DateTime.MaxValue)
                                 .ThenBy(r => r.Id))
        {
            // Unrated reports leave the run untouched and only show the counts as they stand.
            if (r.Rating == Rating.NotRated)
            {
                r.BeStage = BeStage.None;
                r.BeCount = be;
                r.SurveillanceCount = surv;
                continue;
            }

            if (r.Rating == Rating.BelowExpectation)
            {
                be++;
                // A BE rating during surveillance restarts the clearing count, so the two clearing
                // reports must be consecutive.
                surv = 0;
                // Once on surveillance the flag stays set until cleared; further BE ratings cannot
                // turn it off.
                onSurveillance |= be >= BeReportsForAction;
                r.BeStage = onSurveillance ? BeStage.Surveillance : BeStage.Information;
            }
            else if (onSurveillance)
            {
                surv++;
                if (surv >= SurveillanceReportsToClear)
                {
                    // Two good reports clear it and the counts start again.
                    r.BeStage = BeStage.Cleared;
                    onSurveillance = false;
                    be = 0;
                    surv = 0;
                }
                else r.BeStage = BeStage.Surveillance;
            }
            else r.BeStage = BeStage.None;

            // Counts are written after any reset, so a Cleared report shows zero for both.
            r.BeCount = be;
            r.SurveillanceCount = surv;
        }
    }
}

/// <summary>
/// How often a trainee has to be reviewed. The next report is due one cadence
/// after the last one: 2 months after a below-expectation rating, 4 months otherwise.
/// </summary>
public static class ProgressSchedule
{
    /// <summary>Months before another report is due, from the rating just given.</summary>
    public static int MonthsAfter(Rating previous) =>
        previous == Rating.BelowExpectation ? 2 : 4;

    /// <summary>
    /// Start and end dates for the next report, counted off the previous one's due
    /// date - or the plan start when there isn't one yet.
    /// </summary>
    public static (DateTime From, DateTime To) Next(DateTime? planStart,
        ProgressReport? previous, DateTime today)
    {
        var from = previous?.DueDate ?? planStart ?? today;
        // A first report is due four months after the start, as if the previous rating were not
        // BE.
        var months = previous is null ? 4 : MonthsAfter(previous.Rating);
        return (from, from.AddMonths(months));
    }
}
