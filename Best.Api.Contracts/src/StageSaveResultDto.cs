namespace Best.Api.Contracts;

/// <summary>
/// Result of one committed stage save: the counts of added, updated, removed
/// and untagged items, plus the project's stage summary after the save.
/// </summary>
public sealed record StageSaveResultDto(
    int Added,
    int Updated,
    int Removed,
    int Untagged,
    ProjectStagesDto Stages);
