/*
 * Runs an in-process ASP.NET Core server on a loopback port chosen at start. It offers a cookie
 * login that signs in any email as Admin, and a supplier API group open only to signed-in Admin or
 * SuperAdmin roles. Supplier records sit in a dictionary keyed by id, and a second dictionary maps
 * idempotency keys to the ids they created. Both are guarded by locking the records dictionary,
 * whether the HTTP handlers or the test-side Add, Change and Find touch them. The constructor is
 * private, so StartAsync is the way to get a running server whose Url is known.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using Best.Api.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Offline.Tests;

/// <summary>
/// The office side for the tests: a cookie sign-in at <c>/api/v1/auth/login</c> and the supplier
/// routes answering as the API's do (a paged list filtered by updatedSince, Idempotency-Key on
/// create, If-Match on update with 412 and the current record, 400 with field errors).
/// </summary>
public sealed class OfficeServer : IAsyncDisposable
{
    private readonly WebApplication app;
    /// <summary>
    /// Ids are issued as Count + 1. This stays unique only because no code here removes a record.
    /// </summary>
    private readonly Dictionary<int, SupplierDto> records = [];
    /// <summary>
    /// Maps each Idempotency-Key seen on a create to the id that create produced, so a repeated key
    /// returns the same record.
    /// </summary>
    private readonly Dictionary<string, int> keys = [];

    private OfficeServer()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system choose a free port. The real address is read from Url
        // after starting.
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        builder.Services.AddAuthorization();
        app = builder.Build();

        // Accepts any credentials. It issues a cookie carrying the email as name and the Admin
        // role that the supplier group requires.
        app.MapPost("/api/v1/auth/login", async (LoginRequest r, HttpContext http) =>
        {
            await http.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.Name, r.Email), new Claim(ClaimTypes.Role, "Admin")], CookieAuthenticationDefaults.AuthenticationScheme)));
            return Results.Ok(new SessionDto(r.Email, ["Admin"]));
        });

        // Requests without the sign-in cookie, or without one of these roles, never reach the
        // handlers below.
        var suppliers = app.MapGroup("/api/v1/suppliers").RequireAuthorization(p => p.RequireRole("SuperAdmin", "Admin"));
        suppliers.MapGet("/", (int? page, int? pageSize, string? updatedSince) =>
        {
            // A missing or unparsable updatedSince gives null, which means no filter. A time
            // without a zone is read as UTC.
            DateTime? since = DateTime.TryParse(updatedSince, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : null;
            // Defaults to page 1 of 25. For example, page 2 skips the first 25 matching rows.
            int p = page ?? 1, size = pageSize ?? 25;
            lock (records)
            {
                // A record counts as changed since the cutoff by its UpdatedUtc, or by CreatedUtc
                // if it was never updated. Ordering by id keeps pages stable between calls.
                var rows = records.Values.Where(r => since is null || (r.UpdatedUtc ?? r.CreatedUtc) >= since).OrderBy(r => r.Id).ToList();
                // The total is the filtered count before paging, and the page carries the server's
                // current UTC time.
                return Results.Ok(new PagedResult<SupplierDto>([.. rows.Skip((p - 1) * size).Take(size)], p, size, rows.Count, DateTime.UtcNow));
            }
        });
        suppliers.MapGet("/{id:int}", (int id) => Find(id) is { } r ? Results.Ok(r) : Results.NotFound());
        suppliers.MapPost("/", (SupplierRequest r, [FromHeader(Name = "Idempotency-Key")] string? key) =>
        {
            // A blank or whitespace name is refused with a 400 carrying a "name" field error. The
            // offline tests expect this exact message.
            if (string.IsNullOrWhiteSpace(r.Name))
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["Name is required."] });
            lock (records)
            {
                // A repeated key finds the record the first call made.
                if (key is not null && keys.TryGetValue(key, out var made))
                    return Results.Created($"/api/v1/suppliers/{made}", records[made]);
                // With two records already stored, the new one gets id 3 and serial "S-3".
                var created = new SupplierDto(records.Count + 1, $"S-{records.Count + 1}", r.Name, r.Phone, r.Email, r.Gstin, r.Address, r.IsActive, DateTime.UtcNow, null);
                records[created.Id] = created;
                if (key is not null) keys[key] = created.Id;
                return Results.Created($"/api/v1/suppliers/{created.Id}", created);
            }
        });
        suppliers.MapPut("/{id:int}", (int id, SupplierRequest r, [FromHeader(Name = "If-Match")] string? ifMatch) =>
        {
            lock (records)
            {
                if (!records.TryGetValue(id, out var current))
                    return Results.NotFound();
                // When Parse yields no version, for example with no If-Match header, the update
                // goes ahead without a check. Otherwise the version must match one derived from
                // the stored timestamps, and a mismatch returns 412 with the current record in the
                // body.
                if (RecordVersion.Parse(ifMatch) is { } version && version != RecordVersion.Of(current.CreatedUtc, current.UpdatedUtc))
                    return Results.Json(current, statusCode: StatusCodes.Status412PreconditionFailed);
                // Only Name is taken from the request. Setting UpdatedUtc changes the record's
                // version and makes the next updatedSince pull include it.
                return Results.Ok(records[id] = current with { Name = r.Name, UpdatedUtc = DateTime.UtcNow });
            }
        });
    }

    /// <summary>
    /// Holds the bound address only after StartAsync has run.
    /// </summary>
    public string Url => app.Urls.First();

    /// <summary>The idempotency keys creates came with.</summary>
    public IReadOnlyCollection<string> Keys { get { lock (records) return [.. keys.Keys]; } }

    public static async Task<OfficeServer> StartAsync()
    {
        var server = new OfficeServer();
        await server.app.StartAsync();
        return server;
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public SupplierDto? Find(int id) { lock (records) return records.GetValueOrDefault(id); }

    /// <summary>
    /// Seeds a record directly, skipping authentication, validation and idempotency, but numbering
    /// it the same way the POST handler does.
    /// </summary>
    public SupplierDto Add(string name)
    {
        lock (records)
            return records[records.Count + 1] = new SupplierDto(records.Count + 1, $"S-{records.Count + 1}", name, null, null, null, null, true, DateTime.UtcNow, null);
    }

    /// <summary>Someone in the office edits a record.</summary>
    public void Change(int id, string name) { lock (records) records[id] = records[id] with { Name = name, UpdatedUtc = DateTime.UtcNow }; }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
