using HumanResource.Models;

namespace HumanResource.Services.Development;

/// <summary>
/// Lines a trainee's progress reports up against a plan's milestones, in report-number order.
/// Each rated report's percentage is walked down the open milestones, one after another.
/// </summary>
public static class PlanProgress
{
    /// <summary>Recompute every milestone on the plan from the trainee's reports.</summary>
    public static void Recalculate(DevelopmentPlan plan,
        IReadOnlyList<ProgressReport> reports)
    {
        // Milestones are filled strictly in Sequence order, so a report's percentage spills into
        // the next open milestone only after the earlier one is full.
        var milestones = plan.Milestones.OrderBy(m => m.Sequence).ToList();
        // Everything is rebuilt from zero on each call, so calling it twice with the same reports
        // gives the same result.
        foreach (var m in milestones) { m.AchievedPercent = 0; m.IsComplete = false; }

        foreach (var report in reports.OrderBy(r => r.ReportNo))
        {
            // Cleared first so an unrated report, which is skipped below, never keeps a flag from
            // an earlier run.
            report.PromotionRequired = false;
            if (report.Rating == Rating.NotRated) continue;

            var remaining = report.AchievedPercent;
            var completedThisReport = false;

            foreach (var m in milestones.Where(m => !m.IsComplete))
            {
                if (remaining <= 0) break;
                // A report of 30 against milestones targeting 20 and 50 fills the first (20) and
                // puts 10 on the second.
                var gap = m.TargetPercent - m.AchievedPercent;
                var applied = Math.Min(gap, remaining);
                m.AchievedPercent += applied;
                remaining -= applied;

                if (m.AchievedPercent >= m.TargetPercent)
                {
                    m.IsComplete = true;
                    completedThisReport = true;
                }
            }

            // A pass that finished a milestone earns a promotion - unless it was
            // graded BelowExpectation.
            report.PromotionRequired =
                completedThisReport && report.Rating != Rating.BelowExpectation;
        }

        // Everything complete -> the plan closes itself.
        if (milestones.Count > 0 && milestones.All(m => m.IsComplete) && plan.IsActive)
        {
            plan.IsActive = false;
            plan.ClosedReason = "Every milestone complete";
            // Only set when empty, so an earlier close date survives recalculation; Max needs at
            // least one rated report, which completing a milestone implies.
            plan.ClosedOn ??= reports.Where(r => r.Rating != Rating.NotRated)
                .Max(r => r.CompletedOn ?? r.ReceivedOn);
        }
        else if (!plan.IsActive && plan.ClosedReason == "Every milestone complete" &&
            !milestones.All(m => m.IsComplete))
        {
            // A milestone moved after the plan had closed itself, so reopen it.
            plan.IsActive = true;
            // Reopening only undoes a self-close; a plan closed for any other reason is left
            // closed.
            plan.ClosedReason = null;
            plan.ClosedOn = null;
        }
    }

    /// <summary>
    /// Finish date for a plan: the start date plus the years of every milestone,
    /// rounded to whole months, less one day.
    /// </summary>
    public static DateTime? FinishDate(DateTime? start,
        IEnumerable<decimal> milestoneYears)
    {
        if (start is null) return null;
        // Years are summed before rounding: 1.5 and 0.6 years give 25 months, so a 1 January start
        // finishes on 31 January of the third year.
        var months = (int)Math.Round(milestoneYears.Sum() * 12);
        return start.Value.AddMonths(months).AddDays(-1);
    }
}
