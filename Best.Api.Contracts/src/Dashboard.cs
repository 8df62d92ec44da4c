namespace Best.Api.Contracts;

/// <summary>One process stage on the home dashboard's progress strip.</summary>
public sealed record StageChipDto(string Name, string Status, decimal Percent, bool IsCurrent);

/// <summary>An active project row for the home dashboard's ongoing-projects list.</summary>
public sealed record OngoingProjectDto(
    int ProjectId,
    string ProjectNo,
    string Project,
    string Customer,
    decimal? OverallPercent,
    IReadOnlyList<StageChipDto> Stages,
    decimal Allocated,
    decimal Spent,
    bool IsOverBudget);

/// <summary>The home dashboard's ongoing-projects block: a capped list plus counts.</summary>
public sealed record OngoingProjectsDto(
    int ActiveProjects,
    IReadOnlyList<OngoingProjectDto> Projects,
    decimal FinishedOutstanding,
    int Hidden);

/// <summary>The whole home dashboard in one snapshot.</summary>
public sealed record HomeDashboardDto(ManagementSummaryDto Summary, OngoingProjectsDto Ongoing);
