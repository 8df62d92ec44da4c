/*
 * Provides Entity Framework Core data access for a project's stages: loading them, working out the
 * project budget, syncing the stored stages to a planner's list, applying progress updates with
 * history rows, and adding up percent complete and spending. Checks, update logic, history rows,
 * weighting and spend pairing are handed to StageRules; these methods do the querying and change
 * tracking. Read-only queries use AsNoTracking. SaveAsync and UpdateStatusesAsync instead load
 * tracked entities, change them, and commit with one SaveChangesAsync. SaveAsync calls BudgetAsync
 * first, and the allocation check it returns uses that figure.
 */
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>Database access for project stages, their edit checks and their progress history, over
/// <see cref="ContractingDbContext"/>.</summary>
public static class StageService
{
    /// <summary>The project's stages in sequence order.</summary>
    public static Task<List<ProjectStage>> LoadAsync(ContractingDbContext context, int projectId) =>
        context.ProjectStages.AsNoTracking().Where(s => s.ProjectId == projectId).OrderBy(s => s.Sequence).ThenBy(s => s.Id).ToListAsync();

    /// <summary>The project's budget figure: the total of the latest confirmed proposal, else an estimate of cost per
    /// square foot times area, else the total of the latest unconfirmed proposal, else (nothing yet) zero.</summary>
    public static async Task<ProjectBudget> BudgetAsync(ContractingDbContext context, int projectId)
    {
        // The highest Id counts as the latest. If that proposal's Total is zero or less, the
        // method moves on to the estimate.
        var proposal = await context.Proposals.AsNoTracking().Where(p => p.ProjectId == projectId && p.Status == ProposalStatus.Confirmed).OrderByDescending(p => p.Id)
            .Select(p => new { p.Total, p.SerialNumber }).FirstOrDefaultAsync();
        if (proposal != null && proposal.Total > 0)
        {
            return new ProjectBudget(proposal.Total, $"confirmed proposal {proposal.SerialNumber}");
        }

        var project = await context.Projects.AsNoTracking().Where(p => p.Id == projectId).Select(p => new { p.CostPerSquareFoot, p.AreaSquareFeet }).FirstOrDefaultAsync();
        // Both inputs are nullable, and both must be positive. For example, 125.50 per square foot
        // times 1,200 square feet gives 150,600.00, rounded to two decimals.
        if (project != null && project.CostPerSquareFoot is > 0 && project.AreaSquareFeet is > 0)
        {
            return new ProjectBudget(decimal.Round(project.CostPerSquareFoot.Value * project.AreaSquareFeet.Value, 2), "estimate (cost per sq. ft. x area)");
        }

        // This query filters only on Total > 0 and ignores status, and it takes the row with the
        // highest Id.
        var draft = await context.Proposals.AsNoTracking().Where(p => p.ProjectId == projectId && p.Total > 0).OrderByDescending(p => p.Id)
            .Select(p => new { p.Total, p.SerialNumber }).FirstOrDefaultAsync();
        return draft == null ? new ProjectBudget(0, "none yet") : new ProjectBudget(draft.Total, $"proposal {draft.SerialNumber} (not confirmed)");
    }

    /// <summary>Creates, updates and removes a project's stages so the project matches the planner's list exactly,
    /// returning what changed. A stage deleted here keeps its expenses and bills but they lose the link to the stage.</summary>
    public static async Task<StageSaveResult> SaveAsync(ContractingDbContext context, int projectId, IReadOnlyList<ProjectStage> desired, string user, DateTime nowUtc)
    {
        var budget = await BudgetAsync(context, projectId);
        // Every stage is checked before anything is changed. The first problem returns zero counts
        // and saves nothing, but the allocation check is still reported.
        foreach (var stage in desired)
        {
            if (StageRules.Problem(stage) is { } problem)
            {
                return new StageSaveResult(problem, 0, 0, 0, 0, StageRules.CheckAllocation(budget.Value, desired));
            }
        }

        // These rows are tracked, so edits to them and removals are written by the single
        // SaveChangesAsync below.
        var existing = await context.ProjectStages.Where(s => s.ProjectId == projectId).ToListAsync();
        var byId = existing.ToDictionary(s => s.Id);
        var added = 0;
        var updated = 0;
        // A stage's position in the desired list becomes its Sequence, starting at 1. For example,
        // the third entry is saved with Sequence 3 whatever it held before.
        for (var i = 0; i < desired.Count; i++)
        {
            var draft = desired[i];
            var sequence = i + 1;
            var name = draft.Name.Trim();
            // A blank description is stored as null. The comparison below then uses the same
            // normalized values that would be written.
            var description = string.IsNullOrWhiteSpace(draft.Description) ? null : draft.Description.Trim();
            // An Id of 0, or an Id that is not among this project's stages, creates a new row.
            if (draft.Id != 0 && byId.TryGetValue(draft.Id, out var stage))
            {
                // Trimmed text and dates cut to midnight are compared. An unchanged stage
                // therefore keeps its UpdatedUtc and UpdatedBy and is not counted.
                if (stage.Sequence != sequence || stage.Name != name || stage.Description != description || stage.AllocatedAmount != draft.AllocatedAmount || stage.PlannedStart != draft.PlannedStart?.Date || stage.PlannedEnd != draft.PlannedEnd?.Date)
                {
                    stage.Sequence = sequence;
                    stage.Name = name;
                    stage.Description = description;
                    stage.AllocatedAmount = draft.AllocatedAmount;
                    stage.PlannedStart = draft.PlannedStart?.Date;
                    stage.PlannedEnd = draft.PlannedEnd?.Date;
                    stage.UpdatedUtc = nowUtc;
                    stage.UpdatedBy = user;
                    updated++;
                }
            }
            else
            {
                // A new stage starts as NotStarted, and the database assigns its Id on save.
                context.ProjectStages.Add(new ProjectStage { ProjectId = projectId, Sequence = sequence, Name = name, Description = description, AllocatedAmount = draft.AllocatedAmount, PlannedStart = draft.PlannedStart?.Date, PlannedEnd = draft.PlannedEnd?.Date, Status = StageStatus.NotStarted, CreatedUtc = nowUtc, CreatedBy = user });
                added++;
            }
        }

        // Any existing stage whose Id does not appear in the desired list is deleted.
        var keep = desired.Where(d => d.Id != 0).Select(d => d.Id).ToHashSet();
        var removed = existing.Where(s => !keep.Contains(s.Id)).ToList();
        var untagged = 0;
        if (removed.Count > 0)
        {
            var removedIds = removed.Select(s => s.Id).ToList();
            // StageId is cleared on expenses and bills that point at a removed stage, so those
            // rows survive without a stage. Untagged counts both kinds together.
            foreach (var expense in await context.ProjectExpenses.Where(e => e.StageId != null && removedIds.Contains(e.StageId.Value)).ToListAsync())
            {
                expense.StageId = null;
                untagged++;
            }

            foreach (var bill in await context.PurchaseBills.Where(b => b.StageId != null && removedIds.Contains(b.StageId.Value)).ToListAsync())
            {
                bill.StageId = null;
                untagged++;
            }

            context.ProjectStages.RemoveRange(removed);
        }

        // One save commits the adds, updates, unlinks and deletes together.
        await context.SaveChangesAsync();
        return new StageSaveResult(null, added, updated, removed.Count, untagged, StageRules.CheckAllocation(budget.Value, desired));
    }

    /// <summary>Applies status, percent and actual dates to the given stages, writing a history row where one is due.
    /// Returns the number changed.</summary>
    public static async Task<int> UpdateStatusesAsync(ContractingDbContext context, IReadOnlyList<StageUpdate> updates, string user, DateTime nowUtc, DateTime today)
    {
        // Stage Ids that are not found are skipped. Repeated Ids are applied in order to the same
        // tracked stage.
        var ids = updates.Select(u => u.StageId).ToList();
        var byId = await context.ProjectStages.Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
        var changedCount = 0;
        foreach (var update in updates)
        {
            if (!byId.TryGetValue(update.StageId, out var stage))
            {
                continue;
            }

            // These before values feed HistoryFor and the check below for whether anything
            // changed.
            var before = stage.Status;
            var beforePercent = stage.PercentComplete;
            var beforeStart = stage.ActualStart;
            var beforeEnd = stage.ActualEnd;
            var beforeRemarks = stage.Remarks;
            StageRules.ApplyUpdate(stage, update.Status, update.Percent, update.ActualStart, update.ActualEnd, update.Remarks, today);
            // HistoryFor receives the previous status and percent and decides whether a history
            // row is due.
            var history = StageRules.HistoryFor(stage, before, beforePercent, user, nowUtc, null);
            if (history != null)
            {
                context.ProjectStageHistory.Add(history);
            }

            // If all five values still match the snapshot, the stage is neither stamped nor
            // counted.
            if (before == stage.Status && beforePercent == stage.PercentComplete && beforeStart == stage.ActualStart && beforeEnd == stage.ActualEnd && beforeRemarks == stage.Remarks)
            {
                continue;
            }

            stage.UpdatedUtc = nowUtc;
            stage.UpdatedBy = user;
            changedCount++;
        }

        // The save runs even when nothing changed.
        await context.SaveChangesAsync();
        return changedCount;
    }

    /// <summary>The history of one stage, newest first.</summary>
    public static Task<List<ProjectStageHistory>> HistoryAsync(ContractingDbContext context, int stageId) =>
        context.ProjectStageHistory.AsNoTracking().Where(h => h.StageId == stageId).OrderByDescending(h => h.ChangedUtc).ThenByDescending(h => h.Id).ToListAsync();

    /// <summary>The overall percent of the given projects, keyed by project id; a project with no stages has no entry.</summary>
    public static async Task<Dictionary<int, decimal>> OverallPercentsAsync(ContractingDbContext context, IEnumerable<int> projectIds)
    {
        // Duplicate project ids are merged. An empty input returns an empty dictionary without
        // querying.
        var ids = projectIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, decimal>();
        }

        // Only the project id, allocation and percent are read, into untracked partial
        // ProjectStage objects used just for weighting.
        var stages = await context.ProjectStages.AsNoTracking().Where(s => ids.Contains(s.ProjectId)).Select(s => new ProjectStage { ProjectId = s.ProjectId, AllocatedAmount = s.AllocatedAmount, PercentComplete = s.PercentComplete }).ToListAsync();
        var result = new Dictionary<int, decimal>();
        foreach (var group in stages.GroupBy(s => s.ProjectId))
        {
            // A group for which WeightedPercent returns null gets no entry. A project with no
            // stages has no group, so it also gets no entry.
            if (StageRules.WeightedPercent(group) is { } percent)
            {
                result[group.Key] = percent;
            }
        }

        return result;
    }

    /// <summary>The project's stages paired with the expenses and bills tagged to them, plus the totals of the untagged rest.</summary>
    public static async Task<ProjectSpend> SpendAsync(ContractingDbContext context, int projectId)
    {
        var stages = await LoadAsync(context, projectId);
        // Only StageId and Amount are fetched, because only these are summed.
        var expenses = await context.ProjectExpenses.AsNoTracking().Where(e => e.ProjectId == projectId).Select(e => new { e.StageId, e.Amount }).ToListAsync();
        var bills = await context.PurchaseBills.AsNoTracking().Where(b => b.ProjectId == projectId).Select(b => new { b.StageId, b.Amount }).ToListAsync();
        var stageIds = stages.Select(s => s.Id).ToHashSet();
        var expensesByStage = expenses.Where(e => e.StageId is { } id && stageIds.Contains(id)).GroupBy(e => e.StageId!.Value).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        var billsByStage = bills.Where(b => b.StageId is { } id && stageIds.Contains(id)).GroupBy(b => b.StageId!.Value).ToDictionary(g => g.Key, g => g.Sum(b => b.Amount));
        // A row counts as untagged if its StageId is null or names a stage outside this project,
        // so each row falls in exactly one bucket. For example, expenses of 100 on stage 5, 40
        // with no stage and 25 on stage 9 (not in this project) give 100 to stage 5 and 65
        // untagged.
        var untaggedExpenses = expenses.Where(e => e.StageId is not { } id || !stageIds.Contains(id)).Sum(e => e.Amount);
        var untaggedBills = bills.Where(b => b.StageId is not { } id || !stageIds.Contains(id)).Sum(b => b.Amount);
        return new ProjectSpend(StageRules.Spend(stages, expensesByStage, billsByStage), untaggedExpenses, untaggedBills);
    }
}
