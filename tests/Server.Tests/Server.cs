/*
 * Starts the server program as its own dotnet process on a free loopback port, with its database
 * and data folders under a fresh temporary directory, and waits until it answers HTTP before
 * handing it to tests. ServerFixture starts one such server for the whole "server" xUnit
 * collection and disposes it at the end, and ServerCollection ties that collection name to the
 * fixture. Api holds extension methods the tests share for JSON calls, status checks, creates and
 * If-Match versions. RestartAsync kills the process and starts another over the same folders and
 * settings, so stored data survives the restart.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace Server.Tests;

/// <summary>
/// The server program (004's Main) started as its own process on a free loopback port, over a
/// temporary stand-in database folder and data folder, with the settings it ships with.
/// </summary>
public sealed class Server : IAsyncDisposable
{
    /// <summary>
    /// Default sign-in password and address that SignedInAsync uses.
    /// </summary>
    public const string Password = "Best@2026!";
    public const string SuperAdmin = "superadmin@company.example";

    private readonly Process process;
    private readonly string root;
    /// <summary>
    /// Extra environment variables, kept so that RestartAsync can start the program with the same
    /// settings.
    /// </summary>
    private readonly (string Name, string Value)[] settings;

    private Server(Process process, string root, Uri address, (string Name, string Value)[] settings)
    {
        this.process = process;
        this.root = root;
        this.settings = settings;
        Address = address;
    }

    public Uri Address { get; }

    /// <summary>
    /// The folder passed to the program as BEST_SQLITE_FOLDER; SqlAsync opens its files here.
    /// </summary>
    public string Databases => Path.Combine(root, "db");

    /// <summary>
    /// Each start gets a new temporary root, which DisposeAsync deletes.
    /// </summary>
    public static Task<Server> StartAsync(params (string Name, string Value)[] settings) =>
        StartAsync(Directory.CreateTempSubdirectory("best-server-").FullName, settings);

    /// <summary>Stops the program and starts it again over the same folders and settings.</summary>
    public async Task<Server> RestartAsync()
    {
        // The old process is killed and waited on before a new one starts over the same root; the
        // returned Server replaces this one.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
        return await StartAsync(root, settings);
    }

    private static async Task<Server> StartAsync(string root, (string Name, string Value)[] settings)
    {
        Directory.CreateDirectory(Path.Combine(root, "db"));
        // .NET takes XDG_DATA_HOME for the data folder only when the folder exists.
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // Binding a listener to port 0 lets the operating system pick an unused port, which is
        // then passed through --urls.
        var port = FreePort();
        var bin = AppContext.BaseDirectory;
        // The test binary's folder sits under the build configuration folder (bin/Debug/net10.0
        // gives Debug), and the program is looked for under that same configuration.
        var configuration = new DirectoryInfo(bin).Parent!.Name;
        var program = Path.GetFullPath(Path.Combine(bin, "../../../../../Best/bin", configuration, "net10.0/Best.dll"));
        // Output is redirected so that a failed start can report the last lines the program wrote.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
        start.ArgumentList.Add(program);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        start.Environment["BEST_SQLITE_FOLDER"] = Path.Combine(root, "db");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        start.Environment["BROWSER"] = "true";
        // The settings given to StartAsync are applied last, so they override the defaults set
        // above.
        foreach (var (name, value) in settings) start.Environment[name] = value;
        var process = Process.Start(start)!;
        // Both streams feed one concurrent queue because the handlers run on other threads; a null
        // Data value becomes an empty line.
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        process.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        process.ErrorDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var server = new Server(process, root, new Uri($"http://127.0.0.1:{port}"), settings);
        using var probe = new HttpClient { BaseAddress = server.Address };
        // Polls every 500 ms for up to four minutes and stops early if the process exits; any HTTP
        // response, whatever its status, counts as started.
        for (var until = DateTime.UtcNow.AddMinutes(4); DateTime.UtcNow < until && !process.HasExited; await Task.Delay(500))
        {
            try
            {
                // The site answers only once its databases are prepared.
                await probe.GetAsync("/api/v1/auth/about");
                return server;
            }
            catch (HttpRequestException) { }
        }
        // On timeout or exit, the process is stopped and the root removed before the last 40
        // output lines go into the exception message.
        await server.DisposeAsync();
        throw new InvalidOperationException("The server did not start:\n" + string.Join("\n", output.TakeLast(40)));
    }

    /// <summary>A client with its own cookie session, on the given host name.</summary>
    public HttpClient Client(string? host = null)
    {
        // Each client gets its own CookieContainer, so sign-ins on different clients never share a
        // session.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Address };
        // A host name replaces the Host header on every request from this client.
        if (host is not null) client.DefaultRequestHeaders.Host = host;
        return client;
    }

    public async Task<HttpClient> SignedInAsync(string email = SuperAdmin, string password = Password, string? host = null)
    {
        var client = Client(host);
        var response = await client.PostAsJsonAsync("/api/v1/auth/login", new { email, password });
        // Login must answer 200; the session cookie it sets stays in this client's container for
        // later calls.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return client;
    }

    /// <summary>Runs SQL on one of the stand-in's database files.</summary>
    public async Task<object?> SqlAsync(string database, string sql)
    {
        // The database name is given without the .sqlite extension, and pooling is off so the file
        // is not held open after the call; the result is the first column of the first row.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(Databases, database + ".sqlite")};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // The process is killed only if it is still running, and IO errors while deleting the root
        // are ignored, leaving the folder behind.
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>One server for the test run.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Server is assigned in InitializeAsync before any test runs.
    /// </summary>
    public Server Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await Server.StartAsync();

    /// <summary>
    /// The null check covers a start that failed before Server was set.
    /// </summary>
    public async Task DisposeAsync() { if (Server is not null) await Server.DisposeAsync(); }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>Calls and checks the tests share.</summary>
public static class Api
{
    public static async Task<JsonNode> JsonAsync(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries status, URL and body, so a wrong status shows what the
        // server returned.
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        return JsonNode.Parse(text)!;
    }

    public static async Task<JsonNode> GetJsonAsync(this HttpClient client, string url) =>
        await (await client.GetAsync(url)).JsonAsync();

    public static async Task<JsonNode> CreateAsync(this HttpClient client, string url, object body, string? key = null)
    {
        // With a key, the Idempotency-Key header lets the server recognise a repeated create; a
        // create must answer 201.
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (key is not null) request.Headers.Add("Idempotency-Key", key);
        return await (await client.SendAsync(request)).JsonAsync(HttpStatusCode.Created);
    }

    /// <summary>The version a PUT's If-Match carries: the record's last change (or creation) in ticks.</summary>
    public static string Version(JsonNode record) =>
        $"\"{((DateTime)(record["updatedUtc"] ?? record["createdUtc"])!).ToUniversalTime().Ticks}\"";

    /// <summary>
    /// A null ifMatch sends no header; otherwise the quoted ticks from Version are sent
    /// unvalidated, using createdUtc when the record has no updatedUtc.
    /// </summary>
    public static Task<HttpResponseMessage> UpdateAsync(this HttpClient client, string url, object body, string? ifMatch)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = JsonContent.Create(body) };
        if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        return client.SendAsync(request);
    }

    /// <summary>
    /// Reads the integer id that create and read responses carry.
    /// </summary>
    public static int Id(this JsonNode node) => (int)node["id"]!;
}
