using System;

namespace Best.Api.Contracts;

/// <summary>
/// Payload for a stage create/update. Cash and committed costs are not
/// enterable; they are derived from tagged transactions, so they never
/// appear on write. An Id of 0 marks a new stage.
/// </summary>
public sealed record StageInput(
    int Id,
    string Name,
    string? Description = null,
    decimal Allocated = 0m,
    DateTime? PlannedStart = null,
    DateTime? PlannedEnd = null);
