/*
 * Wires one BestApi client, an in-memory LocalStore, a SyncEngine and OfflineData over a single
 * supplier resource, with a fresh OfficeServer for each test. OfflineData is given a connectivity
 * check that always answers false, so saves queue in the store's outbox. A save can start a sync
 * in the background, so tests call Settled before asserting. The tests cover a queued create
 * pushed after sign-in, pulls of server edits, a stale edit parked as a conflict and resolved
 * either way, a sync with no session, and a change the server refuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Offline;
using Xunit;

namespace Offline.Tests;

/// <summary>The offline store's jobs, composed as the app's session does: store, engine and data over one API client.</summary>
public sealed class OfflineStoreTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, since starting the server is asynchronous.
    /// </summary>
    private OfficeServer server = null!;
    private readonly BestApi api = new();
    private readonly LocalStore store = new(":memory:");
    private SyncEngine engine = null!;
    private OfflineData data = null!;

    public async Task InitializeAsync()
    {
        server = await OfficeServer.StartAsync();
        // One resource, "suppliers" with prefix "S", reaches the API through the client's
        // Suppliers member and is searched by its name, or by an empty string when the name is
        // missing.
        var model = new SyncModel(
            [new SyncResource { Remote = new RemoteResource<SupplierRequest, SupplierDto>("suppliers", "S", a => a.Suppliers), SearchText = r => (string?)r["name"] ?? "" }],
            new Dictionary<string, string>());
        engine = new SyncEngine(api, store, model);
        // The device reports no network, so every save goes through the outbox.
        data = new OfflineData(api, store, engine, model, () => false);
    }

    public async Task DisposeAsync()
    {
        // Waits for any background sync first, so it doesn't run against a disposed store or a
        // stopped server.
        await Settled();
        store.Dispose();
        await server.DisposeAsync();
    }

    private async Task SignInAsync()
    {
        // The server address must be set before LoginAsync, so the sign-in cookie belongs to that
        // server.
        api.SetServer(server.Url);
        await api.LoginAsync("clerk@example.com", "secret", true);
    }

    /// <summary>Waits for a sync started in the background to finish.</summary>
    private async Task Settled()
    {
        // Polls every 10 ms, up to 500 times, which is about five seconds. If the engine is still
        // running after that, it returns without failing.
        for (var i = 0; engine.IsRunning && i < 500; i++) await Task.Delay(10);
    }

    private static string NobodyListening()
    {
        // Binding to port 0 gets a free port. Stopping the listener straight away leaves a URL
        // where connections are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://localhost:{port}";
    }

    [Fact]
    public async Task SavedOfflineWaitsInOutboxThenReachesServerOnSync()
    {
        api.SetServer(NobodyListening());
        var saved = await data.SaveAsync("suppliers", null, new JsonObject { ["name"] = "Acme Traders" });
        await Settled();

        // The save reports it was queued, not sent.
        Assert.True(saved.Queued);
        var waiting = Assert.Single(await store.PendingAsync());
        Assert.Equal("create", waiting.Op);
        // While the server can't be reached, a sync reports Offline and the queued create stays in
        // place.
        Assert.True((await engine.SyncAsync()).Offline);

        await SignInAsync();
        var report = await engine.SyncAsync();

        // After sign-in, the one queued create is pushed and the change queue is emptied.
        Assert.Equal(1, report.Pushed);
        Assert.Empty(await store.ChangesAsync());
        Assert.Equal("Acme Traders", server.Find(1)?.Name);
        // The outbox's ClientKey went out as the Idempotency-Key, so a retried push could not
        // create a second record.
        Assert.Equal(waiting.ClientKey, Assert.Single(server.Keys));
        Assert.Equal("Acme Traders", (string?)(await store.GetAsync("suppliers", 1))?["name"]);
        // The local copy is now stored under the server's id 1, and the temporary local id no
        // longer holds a record.
        Assert.Null(await store.GetAsync("suppliers", waiting.RecordId));
    }

    [Fact]
    public async Task ServerChangeIsPulledIntoLocalCopy()
    {
        server.Add("Old Name");
        await SignInAsync();
        // The first sync pulls the single seeded record.
        Assert.Equal(1, (await engine.SyncAsync()).Pulled);

        // Change sets UpdatedUtc, so the next sync's updatedSince filter pulls exactly that one
        // record again.
        server.Change(1, "New Name");
        var report = await engine.SyncAsync();

        Assert.Equal(1, report.Pulled);
        Assert.Equal("New Name", (string?)(await store.GetAsync("suppliers", 1))?["name"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StaleEditIsParkedAsConflictAndResolved(bool keepMine)
    {
        server.Add("First");
        await SignInAsync();
        await engine.SyncAsync();

        // The server copy changes after the local copy was pulled, so the local edit carries a
        // stale version. The PUT gets a 412, and the server's copy lands in ConflictJson while the
        // local record keeps "Mine".
        server.Change(1, "Theirs");
        await data.SaveAsync("suppliers", 1, new JsonObject { ["name"] = "Mine" });
        await Settled();

        var parked = await store.ChangeForAsync("suppliers", 1);
        Assert.Equal(PendingChange.Conflict, parked?.Status);
        Assert.Equal("Theirs", (string?)JsonNode.Parse(parked!.ConflictJson!)?["name"]);
        Assert.Equal("Mine", (string?)(await store.GetAsync("suppliers", 1))?["name"]);

        // Keeping mine pushes "Mine" over the server's copy. Otherwise the server's "Theirs"
        // replaces the local copy. Either way the queue ends empty.
        await data.ResolveConflictAsync("suppliers", 1, keepMine);
        await Settled();

        var expected = keepMine ? "Mine" : "Theirs";
        Assert.Empty(await store.ChangesAsync());
        Assert.Equal(expected, server.Find(1)?.Name);
        Assert.Equal(expected, (string?)(await store.GetAsync("suppliers", 1))?["name"]);
    }

    [Fact]
    public async Task SyncWithoutSessionReportsSignedOut()
    {
        server.Add("Acme Traders");
        // The address is set but no login happens, so the supplier routes refuse the sync, which
        // reports SignedOut and pulls nothing.
        api.SetServer(server.Url);

        var report = await engine.SyncAsync();

        Assert.True(report.SignedOut);
        Assert.Null(await store.GetAsync("suppliers", 1));
    }

    [Fact]
    public async Task RefusedChangeIsMarkedFailedWithServersMessage()
    {
        await SignInAsync();
        // A whitespace name passes locally but fails the server's IsNullOrWhiteSpace check. The
        // change is kept as Failed, with the server's field error as LastError.
        await data.SaveAsync("suppliers", null, new JsonObject { ["name"] = " " });
        await Settled();

        var failed = Assert.Single(await store.ChangesAsync());
        Assert.Equal(PendingChange.Failed, failed.Status);
        Assert.Equal("Name is required.", failed.LastError);
    }
}
