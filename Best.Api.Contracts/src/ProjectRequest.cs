/*
 * Project input record that needs only the customer id and name; when omitted, the category is
 * Construction, the unit Days, the status Active, the duration zero and the rest null.
 */
namespace Best.Api.Contracts;

public sealed record ProjectRequest(
    int CustomerId,
    string Name,
    string Category = "Construction",
    string? SiteAddress = null,
    decimal? CostPerSquareFoot = null,
    decimal? AreaSquareFeet = null,
    DateTime? ExpectedStartDate = null,
    int DurationValue = 0,
    string DurationUnit = "Days",
    string Status = "Active");
