/*
 * Immutable request record for a cost centre, active unless stated otherwise.
 */
namespace Best.Api.Contracts;

public sealed record CostCentreRequest(
    string Code,
    string Name,
    bool IsActive = true);
