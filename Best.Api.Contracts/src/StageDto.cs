using System;

namespace Best.Api.Contracts;

/// <summary>One project stage with its budget rolled up from real spend.</summary>
public sealed record StageDto(
    int Id,
    int Sequence,
    string Name,
    string? Description,
    decimal Allocated,
    DateTime? PlannedStart,
    DateTime? PlannedEnd,
    string Status,
    decimal Percent,
    decimal Expenses,
    decimal Bills,
    decimal Spent,
    decimal Remaining,
    bool OverBudget);
