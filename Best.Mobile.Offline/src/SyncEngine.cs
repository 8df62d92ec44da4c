using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Best.Api.Contracts;
using Best.ApiClient;

namespace Best.Mobile.Offline;

/// <summary>
/// The two-way heart of the offline story: what this device has changed
/// (pending changes, pushed in order) and what the company has changed
/// (pulled by "everything after the last timestamp I saw"), reconciled
/// intact by the server's optimistic concurrency.
///
/// It is a sealed run of steps over the existing client's methods:
///
/// <code>
/// await sync.SyncAsync();
/// await sync.SyncAsync(cancellationToken: token); // from a pull-to-refresh
/// </code>
///
/// <para>It is owned by the host (auth state, device state, the store's
/// lifetime), so it is constructed there and handed over.</para>
/// </summary>
public sealed class SyncEngine(BestApi api, LocalStore store, SyncModel model)
{
    private readonly BestApi api = api;
    private readonly LocalStore store = store;
    private readonly SyncModel model = model;

    /// <summary>One run at a time: a second <c>SyncAsync</c> returns
    /// <see cref="SyncReport.BusyNow"/> instead of racing the first.</summary>
    private readonly SemaphoreSlim running = new(1, 1);

    /// <summary>How wide the pull asks each page — a middle ground between
    /// round trips and payload size; the loop pages until the server's
    /// Total is reached.</summary>
    private const int PullPageSize = 100;

    /// <summary>Raised when a run finished, and after each pulled resource,
    /// whether it ran on the caller's thread (<see cref="SyncAsync"/>) or in
    /// the background (<see cref="SyncInBackground"/>).</summary>
    public event EventHandler? Changed;

    /// <summary>True while a run holds the engine — for a busy indicator
    /// on a manual sync button.</summary>
    public bool IsRunning => running.CurrentCount == 0;

    /// <summary>The counters the dashboard shows, re-read fresh — they
    /// change between runs (pushed, edited again, resolved a conflict).</summary>
    public async Task<SyncStatus> StatusAsync()
    {
        // The three counters and the last-sync mark are read in separate calls, so a run finishing
        // between them can leave the status slightly mixed.
        var (pending, failed, conflicts) = await store.CountsAsync();
        var value = await store.GetMetaAsync("lastSync");
        // A missing or unparsable mark gives null rather than throwing, so a device that never
        // synced shows no last-sync time.
        DateTime? last = DateTime.TryParse(
            value, null, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;
        return new SyncStatus(pending, failed, conflicts, last);
    }

    /// <summary>
    /// Run a sync: push the queue first (so the server is whole before the
    /// pull reads it), then pull. Never throws for offline, signed-out or
    /// server errors — those land in the report — so a background sync
    /// call needs no try/catch; a cancelled one throws, and a second call
    /// while one is running returns <see cref="SyncReport.BusyNow"/>.
    /// </summary>
    public async Task<SyncReport> SyncAsync(CancellationToken cancellationToken = default)
    {
        // Non-blocking — the first caller syncs, a concurrent one is told.
        if (!await running.WaitAsync(0, cancellationToken))
        {
            // The token is only observed while waiting; a cancelled token throws here instead of
            // returning BusyNow.
            return SyncReport.BusyNow;
        }
        return await SyncHeldAsync(cancellationToken);
    }

    /// <summary>
    /// Start a sync without waiting for it — <see cref="Changed"/> reports
    /// when it has done something. A call while one is running does
    /// nothing. A synchronous method on purpose: a background task is not
    /// a reason to make every caller <c>async</c>.
    /// </summary>
    public void SyncInBackground(CancellationToken cancellationToken = default)
    {
        // Takes the guard synchronously and before the task starts, so two quick calls cannot both
        // start a run; the caller's token is deliberately kept out of the wait.
        if (!running.Wait(0, CancellationToken.None))
        {
            return;
        }
        // Detached — no report needed; failures are the report's contract,
        // not exceptions (cancellation aside, which then just ends the run).
        _ = Task.Run(() => SyncHeldAsync(cancellationToken), CancellationToken.None);
    }

    /// <summary>
    /// The run itself, under whoever acquired <see cref="running"/> — the
    /// release and notification sit in a finally block so every path
    /// (including a cancelled exception) releases and notifies. The shared
    /// tail of <see cref="SyncAsync"/> and <see cref="SyncInBackground"/>.
    /// </summary>
    private async Task<SyncReport> SyncHeldAsync(CancellationToken cancellationToken)
    {
        try
        {
            var pushed = await PushCoreAsync(cancellationToken);
            // A failed push due to a server error still pulls; only offline or signed-out stops
            // here, since the pull would fail the same way.
            if (pushed.Offline || pushed.SignedOut)
            {
                return pushed;
            }
            var report = await PullCoreAsync(pushed, cancellationToken);

            // Only a run without offline, signed-out or server error moves
            // the last-sync mark.
            if (!report.Offline && !report.SignedOut && report.Error is null)
            {
                // Written in round-trip "O" format so StatusAsync can parse it back as UTC with
                // RoundtripKind.
                await store.SetMetaAsync(
                    "lastSync", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }
            return report;
        }
        finally
        {
            // Released before raising Changed, so a handler that reads IsRunning sees false or can
            // start the next run.
            running.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Just the outbox — for a "sync now after connection restored" path
    /// that doesn't want a full pull. The same busy guard as
    /// <see cref="SyncAsync"/>.
    /// </summary>
    public async Task<SyncReport> PushAsync(CancellationToken cancellationToken = default)
    {
        // The same guard as SyncAsync; the run here never touches the lastSync mark, since only a
        // full sync moves it.
        if (!await running.WaitAsync(0, cancellationToken))
        {
            return SyncReport.BusyNow;
        }
        try
        {
            return await PushCoreAsync(cancellationToken);
        }
        finally
        {
            running.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>True when the row points at a parent created offline that
    /// hasn't synced yet (a negative temp id) — pushed only on a later pass,
    /// once the parent's id has been mapped.</summary>
    private bool WaitsForParent(JsonObject payload)
        => model.ForeignKeys.Keys.Any(field =>
            (payload[field] as JsonValue)?.TryGetValue<int>(out var value) == true && value < 0);

    /// <summary>Push loop; one pass is not enough — remapping parents in
    /// one pass unblocks their children, so passes repeat while they make
    /// progress, and whatever is still blocked keeps its earlier status.</summary>
    private async Task<SyncReport> PushCoreAsync(CancellationToken cancellationToken)
    {
        var pushed = 0;
        var failed = 0;
        var conflicts = 0;
        string? error = null;
        var offline = false;
        var signedOut = false;
        var progressed = true;
        // Stops after a pass that settled nothing, so rows still waiting on a parent that failed
        // or conflicted never loop forever.
        while (progressed && !offline && !signedOut && error is null)
        {
            progressed = false;
            // Snapshot of the totals so far; the pass made progress only if this grows.
            var settled = failed + conflicts + pushed;
            // Re-reads the queue each pass, so rows completed earlier drop out and remapped
            // children now show positive parent ids.
            foreach (var change in await store.PendingAsync())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skipped rows stay pending untouched and are retried on the next pass or the next
                // run.
                if (WaitsForParent(change.Payload))
                {
                    continue;
                }
                var resource = model[change.Resource];
                try
                {
                    if (change.Op == "create")
                    {
                        // The outbox's client key is the idempotency key:
                        // a resend after a lost response finds the original
                        // record instead of making a second one.
                        var created = await resource.Remote.CreateAsync(
                            api, change.Payload, change.ClientKey, cancellationToken);
                        // Replacing the temp record with the created one also rewrites children's
                        // foreign keys through model.ForeignKeys, which is what unblocks them next
                        // pass.
                        await store.ReplaceRecordAsync(
                            change.Resource, change.RecordId, created,
                            resource.SearchText(created), model.ForeignKeys);
                    }
                    else
                    {
                        var updated = await resource.Remote.UpdateAsync(
                            api, change.RecordId, change.Payload, change.BaseVersion, cancellationToken);
                        await store.ReplaceRecordAsync(
                            change.Resource, change.RecordId, updated,
                            resource.SearchText(updated), model.ForeignKeys);
                    }
                    // Completed only after the local replace, so a crash in between leaves the
                    // change queued and the resend relies on the idempotency key or version check.
                    await store.CompleteAsync(change.Seq);
                    pushed++;
                }
                catch (ApiException e) when (e.IsConflict)
                {
                    await store.ConflictAsync(change.Seq, e.Body);
                    conflicts++;
                }
                catch (ApiException e) when (e.IsSignedOut)
                {
                    signedOut = true;
                    // Signed-out, offline and server errors stop the whole push; the current
                    // change stays pending for the next run.
                    break;
                }
                catch (ApiException e) when (e.IsOffline)
                {
                    offline = true;
                    break;
                }
                catch (ApiException e) when ((int)e.Status >= 500)
                {
                    error = e.Message;
                    break;
                }
                catch (ApiException e)
                {
                    // A permission or validation failure is this change's
                    // problem, not the device's — record it and move on.
                    await store.FailAsync(change.Seq, e.FullMessage);
                    failed++;
                }
            }
            // Compared after the loop, so a break still ends the while through its flags.
            progressed = failed + conflicts + pushed > settled;
        }
        // Pulled is 0 here; PullCoreAsync fills it in with a copy of this report.
        return new SyncReport(pushed, failed, conflicts, 0, offline, signedOut, false, error);
    }

    /// <summary>The pull pass — everything the server changed since each
    /// resource's watermark, resource by resource. Pages until the server's
    /// Total is reached. A forbidden or missing (403/404) resource is
    /// skipped rather than failing the run. Raises <see cref="Changed"/>
    /// after each resource, so screens refresh progressively instead of
    /// once at the end.</summary>
    private async Task<SyncReport> PullCoreAsync(SyncReport so, CancellationToken cancellationToken)
    {
        var pulled = 0;
        try
        {
            foreach (var resource in model.Resources)
            {
                var since = await store.SinceAsync(resource.Key);
                // The first page's server time is kept for the whole resource, so later pages
                // cannot push the watermark past rows changed while paging.
                DateTime? serverTime = null;
                var page = 1;
                while (true)
                {
                    PagedResult<JsonObject> result;
                    try
                    {
                        // A null search pulls everything changed since the watermark; a null since
                        // on first run pulls the whole resource.
                        result = await resource.Remote.ListAsync(api, page, PullPageSize, null, since, cancellationToken);
                    }
                    catch (ApiException e) when (e.Status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                    {
                        break; // Nothing readable here — but other resources may be.
                    }
                    serverTime ??= result.ServerTimeUtc;
                    // Materialized so index access works inside the parallel detail reads.
                    var rows = result.Items.ToList();
                    if (resource.FetchDetail)
                    {
                        // Up to four detail reads in flight at once — a sync
                        // with hundreds of changed entities is otherwise one
                        // request per row. Order holds: each task writes its
                        // slot, and the list is rebuilt from the slots.
                        var detailed = new JsonObject[rows.Count];
                        await Parallel.ForEachAsync(
                            Enumerable.Range(0, rows.Count),
                            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
                            async (index, token) =>
                                detailed[index] = await resource.Remote.GetAsync(
                                    api, rows[index]["id"]!.GetValue<int>(), token));
                        rows = detailed.ToList();
                    }
                    foreach (var row in rows)
                    {
                        // Only a record the store reports as changed counts
                        // as pulled.
                        if (await store.UpsertServerAsync(
                                resource.Key, row, resource.SearchText(row), keepIfDirty: true))
                        {
                            pulled++;
                        }
                    }
                    // Example: Total 250 with page size 100 stops after page 3 (300 >= 250); Total
                    // 0 stops after page 1.
                    if (page * PullPageSize >= result.Total)
                    {
                        break;
                    }
                    page++;
                }
                // A resource skipped on its first page as 403/404 has no server time and keeps its
                // old watermark.
                if (serverTime is DateTime stamp)
                {
                    // One second of overlap: a change landing mid-run with a
                    // timestamp between the query and this mark is re-read
                    // next time rather than slipping into the gap.
                    await store.SetSinceAsync(resource.Key, stamp.AddSeconds(-1));
                }
                // Raised only for resources that finished; an exception ends the loop before this
                // for the rest.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (ApiException e) when (e.IsSignedOut)
        {
            // Resources already pulled keep their new watermarks; the rest retry from their old
            // ones next run.
            return so with { Pulled = pulled, SignedOut = true };
        }
        catch (ApiException e) when (e.IsOffline)
        {
            return so with { Pulled = pulled, Offline = true };
        }
        catch (ApiException e)
        {
            // Any other API failure, including 5xx, stops the remaining resources; this path also
            // prevents the lastSync mark from moving.
            return so with { Pulled = pulled, Error = e.Message };
        }
        return so with { Pulled = pulled };
    }
}
