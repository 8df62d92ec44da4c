using System.Runtime.CompilerServices;
using Best.Core.Tenancy;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Contracting.Data;

/// <summary>
/// The single-screen summary of what is live right now: every <b>Active</b> project as a tile carrying
/// its current stage (weighted %, stage trail, allocated total, cost drawn) plus the cross-project
/// outstanding bill, which sits on a 5-minute cache.
/// </summary>
public static class OngoingProjects
{
    /// <summary>One tile for each of the first <c>take</c> Active projects (newest created first); each loads its ordered
    /// stage rail for the trail, current-stage chip and weighted percent, plus its project expenses and
    /// supplier bills as the project's draw.</summary>
    public static async Task<OngoingProjectsSummary> LoadAsync(ContractingDbContext context, DateTime asOn, int take = 8)
    {
        // Counted separately because the tiles below stop at take; with 30 Active projects and
        // take 8 this is still 30.
        int active = await context.Projects.CountAsync(p => p.Status == ProjectStatus.Active);

        // The Id tie-break keeps the order stable when two projects share a CreatedUtc, so the
        // same tiles appear on every load.
        List<Project> projects = await context.Projects.AsNoTracking().Include(p => p.Customer)
            .Where(p => p.Status == ProjectStatus.Active)
            .OrderByDescending(p => p.CreatedUtc).ThenByDescending(p => p.Id)
            .Take(take)
            .ToListAsync();

        List<int> ids = [.. projects.Select(p => p.Id)];
        // Stages, expenses and bills are each read in one query for all shown ids and grouped in
        // memory, instead of one query per tile.
        List<ProjectStage> stages = await context.ProjectStages.AsNoTracking().Where(s => ids.Contains(s.ProjectId)).ToListAsync();
        ILookup<int, ProjectStage> stageIndex = stages.ToLookup(s => s.ProjectId);
        Dictionary<int, decimal> drawn = (await context.ProjectExpenses.AsNoTracking()
            .Where(e => e.ProjectId != null && ids.Contains(e.ProjectId!.Value))
            .Select(e => new { ProjectId = e.ProjectId!.Value, e.Amount })
            .ToListAsync())
            .GroupBy(e => e.ProjectId)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        // Supplier bills add to the project they are booked against.
        Dictionary<int, decimal> purchase = (await context.PurchaseBills.AsNoTracking()
            .Where(b => ids.Contains(b.ProjectId))
            .Select(b => new { b.ProjectId, b.Amount })
            .ToListAsync())
            .GroupBy(b => b.ProjectId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Amount));

        var rows = new List<OngoingProjectRow>();
        foreach (var project in projects)
        {
            // Stages are sorted by Sequence here because the trail, current chip and weighted
            // percent read them in that order.
            List<ProjectStage> ordered = stageIndex[project.Id].OrderBy(s => s.Sequence).ToList();
            ProjectStage? current = StageRules.CurrentStage(ordered);
            // The draw sums expenses and supplier bills, with a missing side counted as zero; e.g.
            // 1,200 of expenses and no bills gives 1,200.
            rows.Add(new OngoingProjectRow(project.Id, project.SerialNumber, project.Name,
                project.Customer?.Name ?? string.Empty,
                StageRules.WeightedPercent(ordered),
                ordered.Select(s => new StageChip(s.Id, s.Name, s.Status, s.PercentComplete, current?.Id == s.Id)).ToList(),
                StageRules.TotalAllocated(ordered),
                drawn.GetValueOrDefault(project.Id) + purchase.GetValueOrDefault(project.Id)));
        }

        // The outstanding-bill hub: the shared receivables calculation, cached for 5 minutes.
        FinishedOutstanding due = await FinishedOutstandingAsync(context, asOn);

        return new OngoingProjectsSummary(active, rows, due.Amount, due.Projects);
    }

    /// <summary>How long the figure is reused.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);

    private static readonly MemoryCache cache = new(new MemoryCacheOptions());
    /// <summary>
    /// A weak table lets the GUID live only as long as its options object, so discarded options do
    /// not keep their key ids alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IDbContextOptions, string> optionIds = new();

    /// <summary>
    /// The outstanding-bill hub: the sum of every receivables row's outstanding amount and how many
    /// rows carry anything left to collect, cached per database and day. Dropped by
    /// <see cref="Invalidate"/>.
    /// </summary>
    public static async Task<FinishedOutstanding> FinishedOutstandingAsync(ContractingDbContext context, DateTime asOn)
    {
        // The key is per options instance (a fresh GUID attached to each IDbContextOptions the
        // first time it is seen) and per calendar day of asOn, so two databases or two business
        // dates never share a figure.
        string key = CacheKey(context, asOn);
        // A miss, or a null entry, falls through and recomputes; concurrent misses may each load
        // the report and the last Set wins.
        if (cache.TryGetValue(key, out FinishedOutstanding? cached) && cached is not null)
            return cached;

        List<ReceivableRow> finished = await ReceivablesReport.LoadAsync(context, asOn);
        var figure = new FinishedOutstanding(
            finished.Sum(r => r.Outstanding),
            finished.Count(r => r.Outstanding > 0));
        cache.Set(key, figure, CacheFor);
        return figure;
    }

    /// <summary>True when <see cref="FinishedOutstandingAsync"/> would be served from cache.</summary>
    public static bool IsCached(ContractingDbContext context, DateTime asOn)
        => cache.TryGetValue(CacheKey(context, asOn), out _);

    /// <summary>Drop the ledger figures after a project's stages move.</summary>
    public static void Invalidate()
    {
        // Clear drops every database's and day's figure, not just the one that changed.
        cache.Clear();
        ManagementSummary.Invalidate();
    }

    /// Keyed per database, as the other caches are, and per day for the business-date figures.
    private static string CacheKey(ContractingDbContext context, DateTime asOn)
        => TenantCache.Key($"{optionIds.GetValue(context.GetService<IDbContextOptions>(), _ => Guid.NewGuid().ToString("N"))}|{asOn.Date:yyyy-MM-dd}");
}
