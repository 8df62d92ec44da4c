/*
 * Immutable record with value equality holding one project's customer, site, costing, schedule and
 * status; the site, cost rate, area and update time may be null.
 */
namespace Best.Api.Contracts;

public sealed record ProjectDto(
    int Id,
    string SerialNumber,
    int CustomerId,
    string CustomerName,
    string Name,
    string Category,
    string? SiteAddress,
    decimal? CostPerSquareFoot,
    decimal? AreaSquareFeet,
    DateTime ExpectedStartDate,
    int DurationValue,
    string DurationUnit,
    string Status,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
