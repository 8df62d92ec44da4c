using Contracting.Models;

namespace Contracting.Data;

/// <summary>One OngoingProjects checkpoint box.</summary>
public sealed record StageChip(
    int StageId, string Name, StageStatus Status, decimal Percent, bool IsCurrent);

/// <summary>One card — a project that is still running.</summary>
public sealed record OngoingProjectRow(
    int ProjectId, string ProjectNo, string Project, string Customer,
    decimal? OverallPercent, IReadOnlyList<StageChip> Stages,
    decimal Allocated, decimal Spent)
{
    /// <summary>Costs have passed the project's allocation — the only budget
    /// condition worth drawing attention to.</summary>
    public bool IsOverBudget => Allocated > 0 && Spent > Allocated;
}

/// <summary>Everything the page shows: the running projects plus the
/// finished ones still waiting on their last payment.</summary>
public sealed record OngoingProjectsSummary(
    int ActiveProjects,
    IReadOnlyList<OngoingProjectRow> Projects,
    decimal FinishedOutstanding,
    int FinishedWithOutstanding)
{
    /// <summary>How many active projects are not in <see cref="Projects"/>.
    /// Zero when everything fits on screen.</summary>
    public int Hidden => Math.Max(0, ActiveProjects - Projects.Count);
}

/// <summary>The amount still owed on finished projects and how many
/// projects it spans.</summary>
public sealed record FinishedOutstanding(decimal Amount, int Projects);
