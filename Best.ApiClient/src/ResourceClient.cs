/*
 * Builds request paths, query strings and headers for one route and passes them to the shared
 * BestApi instance, which performs the calls. Listing, fetching and updating target the route or
 * "route/id", and creating posts to the route itself; optional headers go on the write calls only.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;

using Best.Api.Contracts;

namespace Best.ApiClient;

public sealed class ResourceClient<TRequest, TDto>(BestApi api, string route)
{
    public string Route { get; } = route;

    public Task<PagedResult<TDto>> ListAsync(
        int page = 1,
        int pageSize = 25,
        string? search = null,
        string? serial = null,
        IEnumerable<KeyValuePair<string, string>>? filters = null,
        DateTime? updatedSince = null,
        CancellationToken cancellationToken = default)
    {
        // Paging values are written as given, unchecked; for example route "items" with defaults
        // gives "items?page=1&pageSize=25".
        StringBuilder query = new($"{Route}?page={page}&pageSize={pageSize}");
        Append(query, "search", search);
        Append(query, "serial", serial);
        // Local and unspecified times are converted to UTC, written in round-trip "O" format, then
        // escaped.
        if (updatedSince is { } timestamp)
            query.Append("&updatedSince=")
                .Append(Uri.EscapeDataString(timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
        // A null filter list adds nothing, blank values are dropped, and repeated keys are all
        // appended.
        foreach (KeyValuePair<string, string> kvp in filters ?? [])
            Append(query, kvp.Key, kvp.Value);
        return api.GetAsync<PagedResult<TDto>>(query.ToString(), cancellationToken);
    }

    public Task<TDto> GetAsync(int id, CancellationToken cancellationToken = default) =>
        api.GetAsync<TDto>($"{Route}/{id}", cancellationToken);

    public Task<TDto> CreateAsync(TRequest request, string? idempotencyKey = null, CancellationToken cancellationToken = default)
    {
        // Blank keys send no header; other keys are trimmed first.
        Dictionary<string, string>? headers = string.IsNullOrWhiteSpace(idempotencyKey) ? null : new() { ["Idempotency-Key"] = idempotencyKey.Trim() };
        return api.SendAsync<TRequest, TDto>(HttpMethod.Post, Route, request, cancellationToken, headers);
    }

    public Task<TDto> UpdateAsync(int id, TRequest request, long? version = null, CancellationToken cancellationToken = default)
    {
        // If-Match is sent only when a version is supplied.
        Dictionary<string, string>? headers = version is { } value ? new() { ["If-Match"] = RecordVersion.Header(value) } : null;
        return api.SendAsync<TRequest, TDto>(HttpMethod.Put, $"{Route}/{id}", request, cancellationToken, headers);
    }

    private static void Append(StringBuilder query, string name, string? value)
    {
        // The value is trimmed and escaped but the name is written as is.
        if (!string.IsNullOrWhiteSpace(value)) query.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value.Trim()));
    }
}
