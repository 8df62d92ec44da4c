namespace Best.Api.Contracts;

/// <summary>
/// One row of a document.
/// </summary>
public sealed record DocumentLineRequest(
    int SortOrder,
    bool IsSectionHeader,
    string Description,
    decimal Quantity = 0m,
    string? Unit = null,
    decimal Rate = 0m,
    decimal GstPercent = 0m);
