using System.Globalization;
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.ApiClient;

namespace Best.Mobile.Offline;

/// <summary>
/// Offline-first data access every list and office screen goes through: it reads the local
/// replica, saves records locally and queues them for upload, and silently pushes the queue
/// home whenever the office can be reached. A save never fails because there is no signal.
///
/// Reads merge the two sides: a record waiting to go up comes back flagged <c>_sync =
/// "pending"</c> and one the office refused as <c>"rejected"</c>, so screens show the truth
/// about a record instead of only the copy already saved.
/// </summary>
public sealed class OfflineData
{
    public const string SyncField = "_sync";
    public const string OperationField = "_op";
    public const string ErrorField = "_error";
    public const string ReferenceField = "clientReference";

    private readonly BestApi api;
    private readonly LocalStore store;
    private readonly SyncEngine engine;
    private readonly SyncModel model;
    private readonly Func<bool> isOnline;
    private readonly Func<string>? localAddress;

    public OfflineData(BestApi api, LocalStore store, SyncEngine engine, SyncModel model,
        Func<bool> isOnline, Func<string>? localAddress = null)
    {
        this.api = api;
        this.store = store;
        this.engine = engine;
        this.model = model;
        this.isOnline = isOnline;
        this.localAddress = localAddress;
    }

    public LocalStore Store => store;
    public SyncEngine Engine => engine;

    public async Task<(IReadOnlyList<JsonObject> Items, int Total)> ListAsync(
        string resource, int page, int pageSize, string? search)
    {
        // The store takes search before page, the reverse of this method's own parameter order.
        var (items, total) = await store.ListAsync(resource, search, page, pageSize);
        await AnnotateAsync(resource, items);
        return (items, total);
    }

    public async Task<IReadOnlyList<JsonObject>> AllAsync(string resource) =>
        await store.AllAsync(resource);

    /// <summary>
    /// The office's full view of a record, fetched when the resource asks for detail and the
    /// local copy carries no lines. Offline — or when the queue still holds a change for it,
    /// which must not be studied against the copy that lacks it — the local replica is used,
    /// so any record that is on the device can still be opened.
    /// </summary>
    public async Task<JsonObject?> GetAsync(string resource, int id)
    {
        var local = await store.GetAsync(resource, id);
        if (local is null)
            return null;

        // Positive ids only: a negative id is a record made on the phone that the office has never
        // seen, so there is nothing to fetch.
        if (model[resource].FetchDetail && id > 0
            && ((local["lines"] as JsonArray)?.Count ?? 0) == 0
            && isOnline() && await store.ChangeForAsync(resource, id) is null)
        {
            try
            {
                var whole = await model[resource].Remote.GetAsync(api, id);
                await store.UpsertServerAsync(resource, whole, model[resource].SearchText(whole));
                // The fetched copy replaces the local one, so the annotations below land on the
                // office's version.
                local = whole;
            }
            catch (ApiException ex) when (ex.IsOffline || ex.IsSignedOut)
            {
                // The office is out of reach: the local copy is shown instead.
            }
        }

        await AnnotateAsync(resource, new[] { local });
        return local;
    }

    /// <summary>
    /// Sets <c>_sync</c>, <c>_op</c> and, for rejected ones, <c>_error</c> on each
    /// record from the queue, so any screen can mark them.
    /// </summary>
    private async Task AnnotateAsync(string resource, IEnumerable<JsonObject> records)
    {
        // ToDictionary throws on a duplicate RecordId, so the queue is expected to hold at most
        // one change per record of a resource.
        var pending = (await store.ChangesAsync(resource))
            .ToDictionary(c => c.RecordId);

        foreach (var record in records)
        {
            // Every record must carry an integer "id"; a missing one throws here.
            if (pending.TryGetValue(record["id"]!.GetValue<int>(), out var change))
            {
                record[SyncField] = change.Status;
                record[OperationField] = change.Op;
                // LastError is written even when null, which clears any earlier error on this
                // object.
                record[ErrorField] = change.LastError;
            }
        }
    }

    /// <summary>
    /// Saves online when the office is reachable, otherwise (or if the office cannot be
    /// reached) records it on the phone for the next sync. The local record pins the server
    /// version it last saw, so an offline edit cannot overwrite what the office changed
    /// meanwhile — that becomes a conflict instead.
    ///
    /// A save whose foreign-key fields point at records created on the phone (negative
    /// temporary ids) is queued instead: the office cannot resolve those ids, so it has to
    /// follow whatever creates its target.
    /// </summary>
    public async Task<SaveResult> SaveAsync(string resource, int? id, JsonObject values,
        CancellationToken cancellationToken = default)
    {
        var sync = model[resource];
        var existing = id is { } existingId ? await store.GetAsync(resource, existingId) : null;
        var waiting = id is { } waitingId ? await store.ChangeForAsync(resource, waitingId) : null;
        // Only new records need a reference; it is made before any network call so an online
        // create and a queued one can share it.
        var reference = id is null ? await NewReferenceAsync(model[resource].Remote.SerialPrefix) : null;

        // Only fields named in the model's foreign keys are checked; a negative integer there is a
        // temporary id made on the phone.
        var dependsOnLocal = model.ForeignKeys.Keys.Any(field =>
            values[field] is JsonValue v && v.TryGetValue<int>(out var referenced) && referenced < 0);

        if (isOnline() && !dependsOnLocal && waiting is null && api.Session is not null)
        {
            // Put the phone and the office back in agreement first: anything still queued
            // needs to be settled before a direct save.
            if (await WaitingAsync() > 0)
                await engine.PushAsync(cancellationToken);

            // Counted again because the push can leave changes behind (refused, conflicting or
            // offline); then this save is queued too.
            if (await WaitingAsync() == 0)
            {
                try
                {
                    var saved = id is { } remoteId
                        ? await sync.Remote.UpdateAsync(api, remoteId, values,
                            existing is { } found ? VersionOf(found) : null, cancellationToken)
                        : await sync.Remote.CreateAsync(api, values, reference!, cancellationToken);

                    await store.UpsertServerAsync(resource, saved, sync.SearchText(saved));
                    return new SaveResult(saved, false);
                }
                catch (ApiException ex) when (ex.IsOffline || ex.IsSignedOut)
                {
                    // Lost the connection mid-save — exactly the case offline support exists for.
                }
            }
        }

        // Reached when offline, signed out, depending on a temporary id, with a change already
        // queued for this record, or after a failed direct save.
        return await QueueAsync(resource, id, values, existing, reference, cancellationToken);
    }

    /// <summary>Every change still in the queue: pending, refused or in conflict.</summary>
    private async Task<int> WaitingAsync()
    {
        var (pending, failed, conflicts) = await store.CountsAsync();
        return pending + failed + conflicts;
    }

    private async Task<SaveResult> QueueAsync(string resource, int? id, JsonObject values,
        JsonObject? existing, string? reference, CancellationToken cancellationToken)
    {
        var sync = model[resource];

        JsonObject record;
        if (id is { } existingId)
        {
            // An update keeps the record's existing serial; a missing local copy yields an empty
            // one.
            record = Build(sync, values, existing, existingId,
                existing?["serialNumber"]?.GetValue<string>() ?? string.Empty);

            await store.PutLocalAsync(resource, record, sync.SearchText(record));
            await store.EnqueueAsync(resource, "update", existingId,
                existing?[ReferenceField]?.GetValue<string>() ?? string.Empty, values,
                existing is { } found ? VersionOf(found) : null);
        }
        else
        {
            // Null only when QueueAsync is reached with no id but without a reference from
            // SaveAsync; a fresh one is made then.
            reference ??= await NewReferenceAsync(model[resource].Remote.SerialPrefix);
            // Temporary ids come from the store; the negative-id checks above rely on them being
            // negative.
            var tempId = await store.NextTempIdAsync();

            record = Build(sync, values, null, tempId, reference);
            record[ReferenceField] = reference;
            await store.PutLocalAsync(resource, record, sync.SearchText(record));
            await store.EnqueueAsync(resource, "create", tempId, reference, values);
        }
        // Set after storing, so the flag lives only on the returned object, not in the local
        // replica.
        record[SyncField] = "pending";

        // Starts a sync without awaiting it, so the save returns at once whatever the signal.
        engine.SyncInBackground(cancellationToken);
        return new SaveResult(record, true);
    }

    private JsonObject Build(SyncResource sync, JsonObject values, JsonObject? existing, int id,
        string serial)
    {
        // The existing record is cloned so the caller's copy and the store's are not changed in
        // place.
        var record = existing?.DeepClone().AsObject()
            ?? new JsonObject
            {
                ["id"] = id,
                ["serialNumber"] = serial,
                ["createdUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["updatedUtc"] = null,
            };

        foreach (var (key, value) in values)
            record[key] = value?.DeepClone();

        // Enrich may fill display fields from other local records, found by their possibly
        // temporary ids.
        sync.Enrich?.Invoke(record, (resource, localId) => store.Find(resource, localId));
        return record;
    }

    /// <summary>A new client reference for a record created on the phone.</summary>
    public async Task<string> NewReferenceAsync(string prefix)
    {
        return ClientReference.Create(prefix, DateTime.UtcNow, await store.DeviceIdAsync(),
            localAddress?.Invoke(), await store.NextCounterAsync());
    }

    /// <summary>
    /// The version of a record that the phone is editing, or zero for a brand new one,
    /// used to stop a stale offline edit overwriting newer server data.
    /// </summary>
    public static long VersionOf(JsonObject record)
    {
        static DateTime Read(JsonObject r, string name) =>
            r[name] is JsonValue v && v.TryGetValue<DateTime>(out var d) ? d : default;

        return RecordVersion.Of(
            Read(record, "createdUtc"),
            record["updatedUtc"] is JsonValue v && v.TryGetValue<DateTime>(out var u) ? u : null);
    }

    /// <summary>
    /// Resolves a conflict on a record. Keeping mine resends the local version with the
    /// server's current version, which overwrites the server copy; taking theirs simply
    /// drops the local change and refreshes the record.
    /// </summary>
    public async Task ResolveConflictAsync(string resource, int id, bool keepMine)
    {
        var change = await store.ChangeForAsync(resource, id)
            ?? throw new InvalidOperationException("There is no change waiting for that record.");
        var server = change.ConflictJson is null ? null : JsonNode.Parse(change.ConflictJson)?.AsObject();

        if (keepMine)
        {
            // The server's version is handed over so the resend no longer conflicts; with no
            // stored server copy null is passed.
            await store.RetryAsync(change.Seq, server is null ? null : VersionOf(server));
            engine.SyncInBackground();
        }
        else
        {
            await store.DiscardAsync(change.Seq);
            // With no stored server copy the local record keeps the discarded edit until a later
            // pull.
            if (server is not null)
                await store.UpsertServerAsync(resource, server, model[resource].SearchText(server));
        }
    }

    /// <summary>
    /// Gives up on a queued change: drops it and, for an edit, brings the local record back
    /// to what the office has.
    /// </summary>
    public async Task DiscardAsync(string resource, int id)
    {
        var change = await store.ChangeForAsync(resource, id);
        if (change is null)
            return;

        await store.DiscardAsync(change.Seq);

        // A discarded create needs no refresh: the office never had that record.
        if (change.Op == "update")
        {
            try
            {
                var refreshed = await model[resource].Remote.GetAsync(api, id);
                await store.UpsertServerAsync(resource, refreshed, model[resource].SearchText(refreshed));
            }
            catch (ApiException)
            {
                // Resetting the resource's since mark to the epoch, when the office cannot be
                // asked, makes the next pull fetch everything and restore this record.
                await store.SetSinceAsync(resource, DateTime.UnixEpoch);
            }
        }
    }

}
