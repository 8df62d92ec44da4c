using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core.Model;
using Best.Mobile.Offline;

namespace Best.Mobile.Core.Services;

/// <summary>
///     Couples the signed-in API client with the local offline store. Registered once; pages reuse the same instance so there is one
///     store and one sync loop for this device.
/// </summary>
public sealed class SessionService
{
    private static readonly TimeSpan AutoSyncEvery = TimeSpan.FromMinutes(3);

    public BestApi Api { get; } = new();

    public NoticeBoard Notices { get; } = new();

    // Server notices already shown, so each one appears once.
    private readonly HashSet<Guid> serverNoticesSeen = [];


    private const string ServerKey = "server";
    private const string EmailKey = "email";
    private const string RolesKey = "roles";
    private const string OwnerKey = "owner";
    private const string PagesKey = "pages";
    private const string MenuKey = "menu";

    private SessionDto? offlineSession;
    private Timer? timer;
    private int notifiedAttention;

    public SessionService(IEnumerable<IMobileModule> modules)
    {
        // The date pattern and currency symbol remembered from the last online sign-in, applied before anything shows a value.
        AppFormats.Apply(Preferences.Get("fmt.date", string.Empty), Preferences.Get("fmt.symbol", string.Empty));

        // Every module's entities are gathered once here, and the model, store, engine and data
        // layer are all built on this one list, so a module that is not registered never takes
        // part in offline sync.
        Entities = modules.SelectMany(m => m.Entities).ToList();
        Model = OfflineModels.Build(Entities);
        Store = new LocalStore(Path.Combine(FileSystem.AppDataDirectory, "taltanex-offline.db"));
        Engine = new SyncEngine(Api, Store, Model);
        Data = new OfflineData(Api, Store, Engine, Model, () => HasNetwork, LocalAddress);

        // Every change the sync engine reports leads to a recount of rejected changes and
        // conflicts, but a notice goes out only when that count has grown.
        Engine.Changed += async (_, _) => await CheckAttentionAsync();
        Connectivity.Current.ConnectivityChanged += (_, _) =>
        {
            // Syncing starts the moment a connection comes back, so the next work does not wait
            // for the three-minute timer.
            if (HasNetwork) _ = SyncAsync();
        };
    }

    /// <summary>The company's own record (name, address, and so on), for printed documents. Falls back to the last copy if the network is away.</summary>
    public async Task<System.Text.Json.Nodes.JsonObject?> CompanyAsync()
    {
        // A copy younger than five minutes is reused as it is. When the fetch fails, the older
        // copy is returned, or null if no copy was ever fetched.
        if (company.Json is not null && DateTime.UtcNow - company.At < TimeSpan.FromMinutes(5))
            return company.Json;
        try
        {
            var dto = await Api.GetCompanyAsync();
            company = (DateTime.UtcNow, System.Text.Json.JsonSerializer.SerializeToNode(dto, BestApi.Json)?.AsObject());
        }
        catch (ApiException) { }
        return company.Json;
    }

    private (DateTime At, System.Text.Json.Nodes.JsonObject? Json) company;

    public LocalStore Store { get; }

    /// <summary>The entity rules: each one's keys and its obligations, built once from Entities.</summary>
    public SyncModel Model { get; }

    public SyncEngine Engine { get; }

    public OfflineData Data { get; }

    public IReadOnlyList<EntityDef> Entities { get; }

    /// <summary>Opens the user manual on the server.</summary>
    public Task OpenHelpAsync() =>
        Launcher.Default.OpenAsync(new Uri(new Uri(ServerUrl.Trim().TrimEnd('/') + "/"), "help/user-manual.html"));

    /// <summary>The menu the server sent at the last sign-in, or null if none was saved, so the menu can be built offline too.</summary>
    public IReadOnlyList<MenuModuleDto>? Menu
    {
        get
        {
            var json = Preferences.Get(MenuKey, string.Empty);
            if (json.Length == 0)
                return null;
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<MenuModuleDto>>(json, BestApi.Json);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>The pages this person may open, remembered at the last sign-in, so a phone that starts with no signal still knows what it may open.</summary>
    public IReadOnlyList<string>? AllowedRoutes
    {
        get
        {
            var packed = Preferences.Get(PagesKey, string.Empty);
            // The pages are saved as one string joined with '|'. An empty string means nothing was
            // remembered, and that is reported as null, which lets every page through.
            return packed.Length == 0 ? null : packed.Split('|', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>Whether a path may be opened. With nothing remembered everything is let through.</summary>
    public bool CanOpen(string route)
    {
        var allowed = AllowedRoutes;
        // Routes are compared without regard to case, so "Orders" and "orders" count as the same
        // page.
        return allowed is null || allowed.Contains(route, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether there is a usable link at all. Does not say the server is reachable, only that this phone has a connection worth trying.</summary>
    public bool HasNetwork => Connectivity.Current.NetworkAccess != NetworkAccess.None;

    /// <summary>Raised when the server ends the session, so every page can fall back to the sign-in screen.</summary>
    public event EventHandler? SignedOut;

    /// <summary>Raised when the number of rejected changes and conflicts on this phone has grown.</summary>
    public event EventHandler<(int Errors, int Conflicts)>? AttentionNeeded;

    /// <summary>Raised at the end of every sync, with what came back. Pages that listed
    /// entities at startup - offline drafts included - watch this to refresh when the
    /// sync has changed what is on the phone.</summary>
    public event EventHandler<SyncReport>? Synced;

    /// <summary>Where the server is when nobody has chosen one: the demo server on Windows, nothing on Android so it has to be entered,
    /// and a local development server anywhere else.</summary>
    public static string DefaultServer => DeviceInfo.Platform == DevicePlatform.WinUI ? "https://demo.server.example" : DeviceInfo.Platform == DevicePlatform.Android ? string.Empty : "http://localhost:5000";

    public string ServerUrl
    {
        get => Preferences.Get(ServerKey, DefaultServer);
        set => Preferences.Set(ServerKey, value);
    }

    public string LastEmail
    {
        get => Preferences.Get(EmailKey, string.Empty);
        set => Preferences.Set(EmailKey, value);
    }

    public SessionDto? Current => Api.Session ?? offlineSession;

    /// <summary>Set when the session was built from remembered values rather than from the server's answer, so the
    /// app is running entirely from this phone.</summary>
    public bool IsWorkingOffline => Api.Session is null && offlineSession is not null;

    public bool IsSuperAdmin => Current?.Roles.Contains(Roles.SuperAdmin) == true;

    /// <summary>Working offline is only allowed for the server and account this phone last signed in to, with roles remembered from
    /// that sign-in, so a different address or account cannot reach what is kept here.</summary>
    public bool CanWorkOffline(string email) => Preferences.Get(OwnerKey, string.Empty) == OwnerOf(ServerUrl, email)
        && Preferences.Get(RolesKey, string.Empty).Length > 0;

    private static string OwnerOf(string server, string email) => server.Trim().TrimEnd('/').ToLowerInvariant() + "|" + email.Trim().ToLowerInvariant();

    public Task<string?> AccountDomainAsync(string server) => BestApi.GetAccountDomainAsync(server);

    public async Task SignInAsync(string server, string email, string password, bool rememberMe)
    {
        server = CompanyAddress.Resolve(server);

        // Pointed somewhere new, the offline copy still on this phone belongs to who was using it before and must not be handed to the next.
        // Held until the sign-in has gone through, so a wrong password does not wipe what the same person still has to send.
        Api.SetServer(server);
        var owner = OwnerOf(server, email);
        var held = Preferences.Get(OwnerKey, string.Empty);
        // Changes still waiting here belong to whoever made them; signing in as somebody else would clear them unsent.
        var (outbox, rejected, conflicts) = await Store.CountsAsync();
        // A different owner with nothing waiting (0 + 0 + 0) is let through. Any pending change,
        // rejected change or conflict stops the sign-in before a password is sent. The message
        // names the email taken from after the last '|'.
        if (held.Length > 0 && held != owner && outbox + rejected + conflicts > 0)
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "This phone still has changes for " + held.Split('|')[^1] + " waiting to be sent. Sign in as that person first, so they reach the server.");
        await AppTrial.CheckAsync(server);
        var session = await Api.LoginAsync(email, password, rememberMe);

        // Only a Super Admin or an Admin may use this app. Anyone else is stopped here and signed straight back out.
        if (!session.Roles.Contains(Roles.SuperAdmin) && !session.Roles.Contains(Roles.Admin))
        {
            // The server has already opened a session by this point, so it is ended there too, not
            // just dropped on the phone.
            await Api.LogoutAsync();
            throw new ApiException(System.Net.HttpStatusCode.Forbidden, "This app is for Super Admin and Admin accounts. Your account does not have one of those roles.");
        }

        // The store is cleared only after the sign-in has succeeded and the roles have been
        // checked. A failed attempt by another person therefore leaves the previous owner's data
        // in place.
        if (held != owner)
        {
            await Store.ClearAllAsync();
            Preferences.Set(OwnerKey, owner);
        }

        // Taken from the server's settings, so amounts and dates show the same as on the rest of the system, and remembered for offline starts;
        // a failure here just leaves the formatting the phone already had rather than refusing the sign-in.
        try
        {
            var remote = await Api.GetFormatsAsync();
            AppFormats.Apply(remote.DatePattern, remote.CurrencySymbol);
            Preferences.Set("fmt.date", AppFormats.DatePattern);
            Preferences.Set("fmt.symbol", AppFormats.Symbol);
        }
        catch (ApiException) { }

        // What this person may open, remembered now they are signed in, so the same set applies offline too. A failure here forgets the
        // remembered set, so everything is let through, rather than refusing the sign-in.
        try
        {
            var pages = await Api.GetAllowedPagesAsync();
            Preferences.Set(PagesKey, string.Join('|', pages));
        }
        catch (ApiException) { Preferences.Remove(PagesKey); }

        // Remembered as the full tree, not just the list of paths, so the menu can be rebuilt offline as it is online.
        try
        {
            var menu = await Api.GetMenuAsync();
            Preferences.Set(MenuKey, System.Text.Json.JsonSerializer.Serialize(menu, BestApi.Json));
        }
        catch (ApiException) { Preferences.Remove(MenuKey); }

        offlineSession = null;
        // Roles are saved as a comma-separated list. CanWorkOffline needs this to be non-empty,
        // and WorkOffline splits it back into roles.
        Preferences.Set(RolesKey, string.Join(',', session.Roles));
        ServerUrl = server.Trim();
        LastEmail = email.Trim();
        StartAutoSync();
        // Both are started without waiting, so sign-in returns at once. Their failures are not
        // seen by the caller.
        _ = SyncAsync();
        _ = PullServerNoticesAsync();
    }

    /// <summary>Fetches the server's notices on Windows and shows each one on the notice board once, oldest first. A notice with an http or
    /// https link opens it when tapped. Any failure is ignored.</summary>
    public async Task PullServerNoticesAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI || Api.Session is null)
            return;
        try
        {
            var server = ServerUrl.Trim().TrimEnd('/') + "/";
            foreach (var notice in (await Api.GetNoticesAsync()).OrderBy(n => n.At))
            {
                // Add returns false for an id that has already been seen. The set lives only in
                // memory, so notices can show again after the app restarts.
                if (!serverNoticesSeen.Add(notice.Id))
                    continue; // already shown
                Uri? address = null;
                Func<Task>? open = null;
                // Relative links are resolved against the server address. Anything that does not
                // end up as http or https stays as plain text and cannot be tapped.
                if (!string.IsNullOrWhiteSpace(notice.Link) && Uri.TryCreate(new Uri(server), notice.Link.Trim(), out address) && address.Scheme is "https" or "http")
                    open = () => Launcher.Default.OpenAsync(address!);
                // Notices are fetched off the UI thread, so the board is updated on the main
                // thread.
                MainThread.BeginInvokeOnMainThread(() => Notices.Add(notice.Title + " - " + notice.Text, BestTheme.Primary, open));
            }
        }
        catch (Exception) { } // no connection or no notices: nothing to show
    }

    /// <summary>Lets the phone keep entering and viewing what is already on it while the server cannot be reached.</summary>
    public void WorkOffline(string server, string email)
    {
        server = CompanyAddress.Resolve(server);
        Api.SetServer(server);
        // Roles come only from what the last online sign-in saved. Nothing is checked against the
        // server here.
        offlineSession = new SessionDto(email.Trim(), Preferences.Get(RolesKey, string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries));
        ServerUrl = server.Trim();
        LastEmail = email.Trim();
        StartAutoSync();
    }

    public async Task SignOutAsync()
    {
        timer?.Dispose();
        timer = null;
        offlineSession = null;
        try
        {
            await Api.LogoutAsync();
        }
        catch (ApiException)
        {
            // Already gone server-side (or offline) - locally signed out either way.
        }

        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private async Task CheckAttentionAsync()
    {
        var (_, errors, conflicts) = await Store.CountsAsync();
        var outstanding = errors + conflicts;
        // The saved count follows the current value downward too. A later rise from a lower level
        // therefore raises the notice again.
        var worse = outstanding > notifiedAttention;
        notifiedAttention = outstanding;
        if (worse)
            AttentionNeeded?.Invoke(this, (errors, conflicts));
    }

    private void StartAutoSync()
    {
        timer?.Dispose();
        // The first tick comes one interval after start and then keeps repeating. Any earlier
        // timer is disposed first, so two loops never run side by side.
        timer = new Timer(_ => _ = SyncAsync(), null, AutoSyncEvery, AutoSyncEvery);
    }

    public async Task<SyncReport> SyncAsync()
    {
        if (Current is null)
            return new SyncReport(0, 0, 0, 0, false, false, false, "Not signed in.");

        var r = await Task.Run(() => Engine.SyncAsync());
        // SignedOut is raised only for a live server session. An offline session has no server
        // session to lose.
        if (r.SignedOut && Api.Session is not null)
            SignedOut?.Invoke(this, EventArgs.Empty);
        // A sync that found another one already running raises no Synced event, so pages do not
        // refresh on a report with nothing in it.
        if (!r.Busy)
            Synced?.Invoke(this, r);
        return r;
    }

    /// <summary>Runs an online-only call, raising <see cref="SignedOut"/> if the server has ended the session.</summary>
    public async Task<T> RunAsync<T>(Func<BestApi, Task<T>> call)
    {
        try
        {
            return await call(Api);
        }
        catch (ApiException ex) when (ex.IsSignedOut)
        {
            SignedOut?.Invoke(this, EventArgs.Empty);
            throw;
        }
    }

    private static string? LocalAddress()
    {
        try
        {
            // This returns the first IPv4 address of an interface that is up and is not loopback.
            // The result is null when there is no such address.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                            && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.ToString();
        }
        catch (Exception) // no network adapters available to read, so no address to record - not an error worth surfacing for this
        {
            return null;
        }
    }
}
