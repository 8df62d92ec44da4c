using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Best.Api.Contracts;
using Best.ApiClient;

namespace Best.Mobile.Offline;

/// <summary>
/// Nodes-level access to one resource for the sync engine — the server
/// changes come through here as <see cref="JsonObject"/>, because the engine
/// is generic over resources whose wire contracts it cannot know. Typed in
/// one place per resource (<see cref="RemoteResource{TRequest, TDto}"/>): a
/// new resource is an adapter line, not an engine change.
/// </summary>
public interface IRemoteResource
{
    string Key { get; }

    /// <summary>The temp-id prefix for rows created offline.</summary>
    string SerialPrefix { get; }

    /// <summary>
    /// Implementations return rows as JSON objects in the same page/total shape the engine pages
    /// by.
    /// </summary>
    Task<PagedResult<JsonObject>> ListAsync(
        BestApi api, int page, int pageSize, string? search,
        DateTime? updatedSince, CancellationToken cancellationToken = default);

    Task<JsonObject> GetAsync(BestApi api, int id, CancellationToken cancellationToken = default);

    Task<JsonObject> CreateAsync(
        BestApi api, JsonObject values, string? idempotencyKey, CancellationToken cancellationToken = default);

    Task<JsonObject> UpdateAsync(
        BestApi api, int id, JsonObject values, long? version, CancellationToken cancellationToken = default);
}

/// <summary>
/// The adapter: the read DTO is serialized to a node, and a node is
/// deserialized into the request shape for writes.
/// </summary>
public sealed class RemoteResource<TRequest, TDto>(
    string key, string serialPrefix,
    Func<BestApi, ResourceClient<TRequest, TDto>> pick) : IRemoteResource
{
    public string Key { get; } = key;
    public string SerialPrefix { get; } = serialPrefix;

    private static JsonObject ToObject(TDto dto)
        => JsonSerializer.SerializeToNode(dto, BestApi.Json)!.AsObject();

    // A null value reads as one left out, so the request's own default stands (a bank account's
    // AccountHeadId 0: the server makes its ledger).
    private static TRequest ToRequest(JsonObject values) => JsonSerializer.Deserialize<TRequest>(
        new JsonObject(values.Where(p => p.Value is not null).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))), BestApi.Json)!;

    public async Task<PagedResult<JsonObject>> ListAsync(BestApi api, int page, int pageSize, string? search, DateTime? updatedSince, CancellationToken cancellationToken = default)
    {
        var result = await pick(api).ListAsync(page, pageSize, search, updatedSince: updatedSince, cancellationToken: cancellationToken);
        // Page, page size, total and server time pass through unchanged; only the items are
        // converted.
        return new PagedResult<JsonObject>([.. result.Items.Select(ToObject)], result.Page, result.PageSize, result.Total, result.ServerTimeUtc);
    }

    public async Task<JsonObject> GetAsync(BestApi api, int id, CancellationToken cancellationToken = default)
        => ToObject(await pick(api).GetAsync(id, cancellationToken));

    public async Task<JsonObject> CreateAsync(BestApi api, JsonObject values, string? idempotencyKey, CancellationToken cancellationToken = default)
        => ToObject(await pick(api).CreateAsync(ToRequest(values), idempotencyKey, cancellationToken));

    public async Task<JsonObject> UpdateAsync(BestApi api, int id, JsonObject values, long? version, CancellationToken cancellationToken = default)
        => ToObject(await pick(api).UpdateAsync(id, ToRequest(values), version, cancellationToken));
}

/// <summary>Everything the engine needs to know about one synced resource,
/// added at app composition: its remote adapter, the search text of a row
/// and how to expand a server row for the local database.</summary>
public sealed class SyncResource
{
    public required IRemoteResource Remote { get; init; }
    public string Key => Remote.Key;

    /// <summary>The searchable display text of a row.</summary>
    public required Func<JsonObject, string> SearchText { get; init; }

    /// <summary>Expands a server row for the local database. The second
    /// argument resolves a foreign key (resource key and id) to a row, or
    /// null.</summary>
    public Action<JsonObject, Func<string, int, JsonObject?>>? Enrich { get; init; }

    /// <summary>When the list row omits detail-only fields, a pull fetches
    /// each changed row's detail.</summary>
    public bool FetchDetail { get; init; }
}

/// <summary>The sync configuration of a deployment — one entry per synced
/// resource. The engine pulls them all; the indexer finds a resource by its
/// key, <see cref="ForeignKeys"/> lists what the temp-id remap rewrites.</summary>
public sealed class SyncModel(IEnumerable<SyncResource> resources, IReadOnlyDictionary<string, string> foreignKeys)
{
    public IReadOnlyList<SyncResource> Resources { get; } = [.. resources];
    /// <summary>
    /// The keys are field names checked for negative temp ids before a push; the values are not
    /// read by the engine itself.
    /// </summary>
    public IReadOnlyDictionary<string, string> ForeignKeys { get; } = foreignKeys;

    public SyncResource this[string key]
        => Resources.First(r => r.Key == key);

    public bool Has(string key) => Resources.Any(r => r.Key == key);
}
