using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// One line of the stage template library, as the project-detail Stages card
/// applies it.
/// </summary>
public sealed record StageTemplateLineDto(string Name, string? Description, decimal Percent);

/// <summary>
/// One template plus its lines.
/// </summary>
public sealed record StageTemplateDto(
    int Id,
    string Name,
    string? Category,
    IReadOnlyList<StageTemplateLineDto> Lines);
