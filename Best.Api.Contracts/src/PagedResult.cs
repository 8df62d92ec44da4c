namespace Best.Api.Contracts;

/// <summary>A page of results plus the totals needed for paging UI.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int Total, DateTime? ServerTimeUtc = null);
