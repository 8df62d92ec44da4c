/*
 * Immutable cost centre record with status flags; UpdatedUtc may be null.
 */
using System;

namespace Best.Api.Contracts;

public sealed record CostCentreDto(
    int Id,
    string SerialNumber,
    string Code,
    string Name,
    bool IsSystem,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc
);
