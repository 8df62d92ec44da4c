using System;
using System.Collections.Generic;
using System.Linq;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// How the money allocated to a project's stages measures up against the project's own
/// funds. Drives the grid header and the projects report the same way, so the two can
/// never disagree.
/// </summary>
public sealed record AllocationCheck(decimal Budget, decimal Allocated, AllocationState State)
{
    /// <summary>Allocated, less the project's funds. Negative is funds left unallocated.</summary>
    public decimal Difference => Allocated - Budget;

    /// <summary>More than the project's funds have been allocated: out of balance.</summary>
    public bool IsOver => State == AllocationState.Over;

    /// <summary>The one-line summary shown under the totals.</summary>
    public string Message => State switch
    {
        AllocationState.NoBudget => "No contract value or estimate on the project yet, so the allocation cannot be compared.",
        AllocationState.Exact => "Fully allocated.",
        AllocationState.Over => $"Over-allocated by {Difference:N2}: the stages add up to more than the project's funds.",
        _ => $"{-Difference:N2} of the project's funds is not allocated to any stage yet."
    };
}

/// <summary>
/// The spend measured against one work stage. Lives in 'Contracting.Data', not down
/// with the DevExpress grid, so the projects report can reconcile by the very same
/// calculation the stage grid shows.
/// </summary>
public sealed record StageSpend(int StageId, string Name, decimal Allocated, decimal Expenses, decimal Bills)
{
    /// <summary>Recorded spend: expenses and supplier bills.</summary>
    public decimal Spent => Expenses + Bills;

    /// <summary>What is left of the stage's fund. Negative when the stage is over budget.</summary>
    public decimal Remaining => Allocated - Spent;

    /// <summary>How much of the stage's fund has been used, as a percentage.</summary>
    public decimal UsedPercent => Allocated <= 0 ? 0 : Math.Round(Spent / Allocated * 100, 1);

    /// <summary>
    /// Over budget only when spend strictly exceeds the fund; a stage spent exactly to its
    /// allocation is not flagged.
    /// </summary>
    public bool IsOverBudget => Spent > Allocated;
}

/// <summary>
/// Rules for the contract work stages of a project (tab "Stages"): the standard
/// construction template, order, validation and misc helpers. Kept separate from the
/// grid code so the calculations stay small and testable.
/// </summary>
public static class StageRules
{
    /// <summary>
    /// The default stages (%) of a construction project. The allocated funds are
    /// derived from the project budget by each stage's share.
    /// The last stage receives the remainder so the funds add up to the full budget.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Desc, decimal Pct)> ConstructionTemplate =
    [
        ("Foundation", "Excavation, footings, plinth beam and backfilling.", 15m),
        ("Structure / Superstructure", "Columns, beams, slabs and the roof.", 30m),
        ("Masonry", "Brickwork / blockwork, plastering and lintels.", 15m),
        ("Electrical & Plumbing", "Conduits, wiring, pipes and fixtures.", 15m),
        ("Finishing", "Flooring, painting, doors, windows and fittings.", 20m),
        ("Handover", "Snag list, cleaning, final inspection and handing over.", 5m)
    ];

    /// <summary>
    /// Sums every stage given, so the caller decides which stages count.
    /// </summary>
    public static decimal TotalAllocated(IEnumerable<ProjectStage> stages)
        => stages.Sum(s => s.AllocatedAmount);

    /// <summary>
    /// Compares what has been allocated to the stages against the project's own funds -
    /// its contract value, or where there is none yet its cost estimate. A project can
    /// carry more than one estimate, so the project's single value wins when there is one.
    /// </summary>
    public static AllocationCheck CheckAllocation(decimal budget, IEnumerable<ProjectStage> stages)
    {
        var allocated = TotalAllocated(stages);
        // A zero or negative budget is reported as NoBudget before any comparison, so Over and
        // Exact can only occur with a positive budget.
        var state = budget <= 0m
            ? AllocationState.NoBudget
            : allocated > budget ? AllocationState.Over
            : allocated == budget ? AllocationState.Exact
            : AllocationState.Under;

        return new AllocationCheck(budget, allocated, state);
    }

    /// <summary>
    /// Overall % complete of the contract: each stage's % contributes in proportion to
    /// the funds allocated to it. Null when the project has no stages at all.
    /// </summary>
    public static decimal? WeightedPercent(IEnumerable<ProjectStage> stages)
    {
        var list = stages.ToList();
        if (list.Count == 0)
        {
            return null;
        }

        // Old data may carry a percent well out of range. Clamp here so one stray
        // value cannot push the contract's "% complete" past 100. The Problem
        // validation keeps new data clean.
        var totalAllocated = list.Sum(s => s.AllocatedAmount);
        // With no funds allocated anywhere, a plain average of the stages stands in for the
        // weighted one, so stages with no money still show progress.
        var raw = totalAllocated > 0m
            ? list.Sum(s => s.AllocatedAmount * Clamp(s.PercentComplete)) / totalAllocated
            : list.Average(s => Clamp(s.PercentComplete));

        return Math.Round(raw, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Shared by WeightedPercent and ApplyUpdate so both treat out-of-range percents alike.
    /// </summary>
    private static decimal Clamp(decimal percent) => Math.Min(100m, Math.Max(0m, percent));

    /// <summary>
    /// Build the standard stage set (from the percentage template), splitting the
    /// project budget - each stage's fund is the share of the budget.
    /// </summary>
    public static List<ProjectStage> BuildStandardStages(int projectId, decimal budget, DateTime nowUtc)
    {
        var stages = new List<ProjectStage>();
        decimal assigned = 0m;
        // A negative budget is treated as zero, so every stage gets zero rather than a negative
        // fund.
        var fund = Math.Max(0m, budget);

        for (var i = 0; i < ConstructionTemplate.Count; i++)
        {
            var (name, desc, pct) = ConstructionTemplate[i];
            // The last stage takes what is left after rounding, e.g. a budget of 1000.05 gives
            // rounded shares and Handover absorbs the cent difference so the total is exactly the
            // budget.
            var amount = i == ConstructionTemplate.Count - 1
                ? fund - assigned
                : Math.Round(fund * pct / 100m, 2, MidpointRounding.AwayFromZero);
            assigned += amount;
            stages.Add(new ProjectStage
            {
                ProjectId = projectId,
                Sequence = i + 1,
                Name = name,
                Description = desc,
                AllocatedAmount = amount,
                CreatedUtc = nowUtc
            });
        }

        return stages;
    }

    /// <summary>
    /// Build the stages of a project from a stage template, splitting the project
    /// budget by each line's percentage. The last line receives the remainder so the
    /// funds add up exactly, matching the standard template. Used when a contract is
    /// awarded.
    /// </summary>
    public static List<ProjectStage> BuildFromTemplate(int projectId, decimal budget, IReadOnlyList<StageTemplateLine> lines, int existing, DateTime nowUtc)
    {
        var ordered = lines.OrderBy(l => l.Sequence).ToList();
        var fund = Math.Max(0m, budget);
        // The remainder trick only applies when the percentages total exactly 100; otherwise every
        // line is rounded on its own and the stages may sum to less or more than the budget.
        var exact = ordered.Sum(l => l.Percent) == 100m;

        var stages = new List<ProjectStage>();
        decimal assigned = 0m;
        for (var i = 0; i < ordered.Count; i++)
        {
            var line = ordered[i];
            var amount = exact && i == ordered.Count - 1
                ? fund - assigned
                : Math.Round(fund * line.Percent / 100m, 2, MidpointRounding.AwayFromZero);
            assigned += amount;

            stages.Add(new ProjectStage
            {
                ProjectId = projectId,
                Sequence = existing + i + 1,
                Name = line.Name,
                Description = line.Description,
                AllocatedAmount = amount,
                CreatedUtc = nowUtc
            });
        }

        return stages;
    }

    /// <summary>
    /// Build quote-style project item lines for a stage template: the template as one
    /// section, and each stage as a lump-sum line sized by its percentage of the
    /// contract value. Going through the project quote creates the linked contract
    /// (the awarded quote) right away, and project items are the single source the
    /// stage-wise quote PDF and the contract work stages read from.
    /// </summary>
    public static List<ProposalLine> BuildProposalLines(StageTemplate template, decimal value, int startSortOrder)
    {
        var ordered = template.Lines.OrderBy(l => l.Sequence).ToList();
        // Unlike BuildFromTemplate, the remainder is also skipped when the value is zero or
        // negative, so every line is then rounded from zero.
        var pool = Math.Max(0m, value);
        var exact = ordered.Sum(l => l.Percent) == 100m;

        var sortOrder = startSortOrder;
        var lines = new List<ProposalLine>
        {
            new() { SortOrder = sortOrder++, IsSectionHeader = true, Description = template.Name }
        };

        decimal assigned = 0m;
        for (var i = 0; i < ordered.Count; i++)
        {
            var line = ordered[i];
            var amount = exact && pool > 0m && i == ordered.Count - 1
                ? pool - assigned
                : Math.Round(pool * line.Percent / 100m, 2, MidpointRounding.AwayFromZero);
            assigned += amount;

            // Stage name and description on one line, cut to 300 characters.
            var description = string.IsNullOrWhiteSpace(line.Description)
                ? line.Name
                : line.Name + " - " + line.Description;
            // Names and descriptions are joined first, then cut, so a long description can be
            // truncated mid-word.
            if (description.Length > 300)
            {
                description = description[..300];
            }

            lines.Add(new ProposalLine
            {
                SortOrder = sortOrder++,
                Description = description,
                Quantity = 1m,
                Unit = "lump sum",
                Rate = amount
            });
        }

        return lines;
    }

    /// <summary>
    /// Renumber the Sequence so it matches the list order. Used after a reorder so the
    /// saved order matches what is shown.
    /// </summary>
    public static void Renumber(IList<ProjectStage> stages)
    {
        for (var i = 0; i < stages.Count; i++)
        {
            // Sequence starts at 1 and follows list position, with no gaps.
            stages[i].Sequence = i + 1;
        }
    }

    /// <summary>Returns false when the stage cannot move further in that direction.</summary>
    public static bool Move(IList<ProjectStage> stages, int index, int direction)
    {
        var target = index + direction;
        // Both the source and the target index are checked, so moving the first stage up or the
        // last down leaves the list unchanged.
        if (index < 0 || index >= stages.Count || target < 0 || target >= stages.Count)
        {
            return false;
        }

        (stages[index], stages[target]) = (stages[target], stages[index]);
        Renumber(stages);
        return true;
    }

    /// <summary>Returns null when the stage is valid, otherwise the problem message.</summary>
    public static string? Problem(ProjectStage stage)
    {
        if (string.IsNullOrWhiteSpace(stage.Name))
        {
            return "Every stage needs a name.";
        }

        if (stage.AllocatedAmount < 0m)
        {
            return stage.Name + ": the allocated fund cannot be negative.";
        }

        // Compared by date only, so an end on the same day as the start is allowed whatever the
        // times.
        if (stage.PlannedStart is { } plannedStart && stage.PlannedEnd is { } plannedEnd && plannedEnd.Date < plannedStart.Date)
        {
            return stage.Name + ": the planned end is before the planned start.";
        }

        if (stage.ActualStart is { } actualStart && stage.ActualEnd is { } actualEnd && actualEnd.Date < actualStart.Date)
        {
            return stage.Name + ": the actual end is before the actual start.";
        }

        // Checked last, so a missing name or negative fund is reported first.
        if (stage.PercentComplete < 0m || stage.PercentComplete > 100m)
        {
            return stage.Name + ": percent complete must be between 0 and 100.";
        }

        return null;
    }

    /// <summary>
    /// Apply type-on of progress to a stage. Keeps the status and the percentage in
    /// agreement - so a contradictory pair (for example 'Not started' at 100%) can
    /// never be stored - and sets the dates that follow from the change.
    /// </summary>
    public static void ApplyUpdate(ProjectStage stage, StageStatus status, decimal percent, DateTime? actualStart, DateTime? actualEnd, string? remarks, DateTime today)
    {
        // The percent is clamped to 0..100 and rounded to two places before the status rules read
        // it.
        percent = Math.Round(Clamp(percent), 2);

        if (status == StageStatus.Completed)
        {
            // Completed always forces 100%, whatever percent was typed.
            percent = 100m;
        }
        else if (percent >= 100m && status != StageStatus.OnHold)
        {
            status = StageStatus.Completed;
            percent = 100m;
        }
        else if (percent > 0m && status == StageStatus.NotStarted)
        {
            status = StageStatus.InProgress;
        }

        // A stage that is being worked on or done gets an actual start.
        if (status != StageStatus.NotStarted)
        {
            // An existing actual start is kept; today is used only when none was given.
            actualStart ??= today.Date;
        }

        if (status == StageStatus.Completed)
        {
            actualEnd ??= today.Date;
        }
        else
        {
            // Reopened: the old end date no longer fits.
            actualEnd = null;
        }

        stage.Status = status;
        stage.PercentComplete = percent;
        stage.ActualStart = actualStart?.Date;
        stage.ActualEnd = actualEnd?.Date;
        // Blank remarks are stored as null and others trimmed, so whitespace-only text is never
        // saved.
        stage.Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim();
    }

    /// <summary>
    /// The history row for a change, or null when nothing actually changed (the dialog
    /// saves on every close, so most closes are change-free).
    /// </summary>
    public static ProjectStageHistory? HistoryFor(ProjectStage stage, StageStatus oldStatus, decimal oldPercent, string? who, DateTime nowUtc, string? note = null)
    {
        // Only status and percent count as a change; edits to dates or remarks alone write no
        // history.
        if (oldStatus == stage.Status && oldPercent == stage.PercentComplete)
        {
            return null;
        }

        return new ProjectStageHistory
        {
            StageId = stage.Id,
            ChangedUtc = nowUtc,
            ChangedBy = who,
            OldStatus = oldStatus,
            NewStatus = stage.Status,
            OldPercent = oldPercent,
            NewPercent = stage.PercentComplete,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };
    }

    /// <summary>How a history row reads in plain language.</summary>
    public static string Describe(ProjectStageHistory h)
        => h.OldStatus == h.NewStatus
            ? $"{Label(h.NewStatus)}: {h.OldPercent:0.##}% -> {h.NewPercent:0.##}%"
            : $"{Label(h.OldStatus)} {h.OldPercent:0.##}% -> {Label(h.NewStatus)} {h.NewPercent:0.##}%";

    /// <summary>What a status is called on a report or with the executive.</summary>
    public static string Label(StageStatus status) => status switch
    {
        StageStatus.NotStarted => "Not started",
        StageStatus.InProgress => "In progress",
        StageStatus.Completed => "Completed",
        _ => "On hold"
    };

    /// <summary>
    /// The stage to show as "current" on the stage-wise quote: the first stage (in
    /// sequence order) whose work has not completed yet - the one being worked on, or
    /// the next to start if nothing is in progress. Null when all stages are completed.
    /// </summary>
    public static ProjectStage? CurrentStage(IEnumerable<ProjectStage> stages)
    {
        var ordered = stages.OrderBy(s => s.Sequence).ToList();

        // An in-progress stage wins even if an earlier stage is still not started or on hold; only
        // without one does the first non-completed stage in sequence order apply.
        return ordered.FirstOrDefault(s => s.Status == StageStatus.InProgress)
            ?? ordered.FirstOrDefault(s => s.Status != StageStatus.Completed);
    }

    /// <summary>
    /// Spend measured against each stage: its fund against the expenses and supplier
    /// bills coded to it. Shared by the Stages tab and the Spent vs. breakdown chart so
    /// they always agree on the numbers.
    /// </summary>
    public static List<StageSpend> Spend(IEnumerable<ProjectStage> stages, IReadOnlyDictionary<int, decimal> expensesByStage, IReadOnlyDictionary<int, decimal> billsByStage)
        => stages.OrderBy(s => s.Sequence).Select(s => new StageSpend(
            s.Id,
            s.Name,
            s.AllocatedAmount,
            expensesByStage.GetValueOrDefault(s.Id),
            billsByStage.GetValueOrDefault(s.Id))).ToList();
}
