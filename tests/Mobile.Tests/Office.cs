/*
 * Hosts a minimal ASP.NET Core server on a free loopback port that plays the API for mobile-app
 * tests, using in-memory lists that the tests fill and inspect. StartAsync is the only way to get
 * an instance. It builds the server through the private constructor, maps every route there, and
 * then starts listening, so Url is only meaningful after it returns. Cookie sign-in decides the
 * role, supplier routes demand Admin, and the public lists and switches (Invoices, Advances, Menu,
 * the Down flags) shape what the other routes answer while the server runs.
 */
using System.Net;
using System.Security.Claims;
using Best.Api.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Mobile.Tests;

/// <summary>The office for the tests: cookie sign-in (a "clerk" address gets no admin role), the
/// sign-in extras the app asks for, and the supplier, invoice and bank account routes as the API answers them.</summary>
public sealed class Office : IAsyncDisposable
{
    private readonly WebApplication app;
    /// <summary>
    /// Request handlers and the test thread both use this list, so every read and write of it locks
    /// on the list itself.
    /// </summary>
    private readonly List<SupplierDto> suppliers = [];

    /// <summary>
    /// Counts each call to the logout route, signed in or not, because that route is not behind
    /// authorization.
    /// </summary>
    public int SignOuts { get; private set; }

    private Office()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system pick a free port, which Url reports once the server has
        // started.
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        builder.Services.AddAuthorization();
        app = builder.Build();

        var auth = app.MapGroup("/api/v1/auth");
        auth.MapPost("/login", async (LoginRequest r, HttpContext http) =>
        {
            // The check is ordinal and case-sensitive, so "clerk@x" signs in as Viewer while
            // "Clerk@x" gets Admin.
            string[] roles = r.Email.StartsWith("clerk", StringComparison.Ordinal) ? ["Viewer"] : ["Admin"];
            await http.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.Name, r.Email), .. roles.Select(role => new Claim(ClaimTypes.Role, role))], CookieAuthenticationDefaults.AuthenticationScheme)));
            return Results.Ok(new SessionDto(r.Email, roles));
        });
        auth.MapPost("/logout", async (HttpContext http) => { SignOuts++; await http.SignOutAsync(); return Results.NoContent(); });
        auth.MapGet("/formats", () => new FormatSettingsDto("dd/MM/yyyy", "Rs.")).RequireAuthorization();
        auth.MapGet("/pages", () => new[] { "/contracting/suppliers" }).RequireAuthorization();
        // Leaving Menu null makes this route answer 404 to a signed-in caller.
        auth.MapGet("/menu", () => Menu is { } menu ? Results.Ok(menu) : Results.NotFound()).RequireAuthorization();

        // Every supplier route needs the Admin role, so a session signed in with a "clerk" address
        // is refused here.
        var group = app.MapGroup("/api/v1/suppliers").RequireAuthorization(p => p.RequireRole("Admin"));
        // Missing page or pageSize fall back to 1 and 25; page 3 with pageSize 10 skips 20
        // suppliers and takes the next 10.
        group.MapGet("/", (int? page, int? pageSize) =>
        {
            lock (suppliers)
                return new PagedResult<SupplierDto>([.. suppliers.Skip(((page ?? 1) - 1) * (pageSize ?? 25)).Take(pageSize ?? 25)],
                    page ?? 1, pageSize ?? 25, suppliers.Count, DateTime.UtcNow);
        });
        group.MapGet("/{id:int}", (int id) => Find(id) is { } s ? Results.Ok(s) : Results.NotFound());
        // The Created location is the collection path, not the new supplier's own path.
        group.MapPost("/", (SupplierRequest r) => Results.Created("/api/v1/suppliers", Add(r.Name, r.Phone)));

        // The invoices with the advances they may adjust, and the bank account create, which makes the
        // ledger account when none is given.
        var invoices = app.MapGroup("/api/v1/invoices").RequireAuthorization();
        // Everything comes back as one page whose size is the whole count; unlike suppliers, these
        // lists are read without a lock.
        invoices.MapGet("/", () => new PagedResult<InvoiceDto>([.. Invoices], 1, Invoices.Count, Invoices.Count, DateTime.UtcNow));
        // InvoicesDown only affects this detail route; the list above keeps answering.
        invoices.MapGet("/{id:int}", (int id) => InvoicesDown ? Results.StatusCode(500)
            : Invoices.FirstOrDefault(i => i.Id == id) is { } found ? Results.Ok(found) : Results.NotFound());
        // customerId is bound but unused, so every customer sees the same Advances list.
        invoices.MapGet("/advances", (int customerId) => AdvancesDown ? Results.StatusCode(503) : Results.Ok(Advances));
        // The preview works the sheet out as a new invoice without GST, which nothing was received against.
        invoices.MapPost("/preview", (System.Text.Json.Nodes.JsonObject sheet) =>
        {
            // A sheet with lines of 2 × 100 and 1 × 50 gives 250, which fills the three total
            // positions of the DTO below.
            var total = sheet["lines"]!.AsArray().Sum(l => (decimal)l!["quantity"]! * (decimal)l["rate"]!);
            return new InvoiceDto(0, "", 0, "", 0, "", null, DateTime.Today, false, 0, 0, total, 0, 0, total, 0, total, null, true, [], DateTime.UtcNow, null);
        });
        app.MapPost("/api/v1/accounting/bank-accounts", (BankAccountRequest r) =>
        {
            BankCreated = r;
            // An AccountHeadId of 0 comes back as 1201, and any other value is echoed; the request
            // is kept in BankCreated for the test to check.
            return Results.Created("/api/v1/accounting/bank-accounts", new BankAccountDto(1, "BA0001", r.BankName, r.Branch,
                r.AccountNumber, r.IfscCode, r.AccountHeadId is 0 ? 1201 : r.AccountHeadId, r.BankName, r.IsActive, DateTime.UtcNow, null));
        }).RequireAuthorization();
    }

    public List<InvoiceDto> Invoices { get; } = [];
    public List<AdvanceReceiptDto> Advances { get; } = [];
    public bool AdvancesDown { get; set; }
    public bool InvoicesDown { get; set; }
    public List<MenuModuleDto>? Menu { get; set; }
    public BankAccountRequest? BankCreated { get; private set; }

    public string Url => app.Urls.First();

    public static async Task<Office> StartAsync()
    {
        var office = new Office();
        await office.app.StartAsync();
        return office;
    }

    public SupplierDto Add(string name, string? phone = null)
    {
        lock (suppliers)
        {
            // Ids follow the list count, so the third supplier added gets id 3 and code "S0003";
            // names may repeat.
            var made = new SupplierDto(suppliers.Count + 1, $"S{suppliers.Count + 1:D4}", name, phone, null, null, null, true, DateTime.UtcNow, null);
            suppliers.Add(made);
            return made;
        }
    }

    public SupplierDto? Find(int id) { lock (suppliers) return suppliers.FirstOrDefault(s => s.Id == id); }

    /// <summary>
    /// Stops the server and releases its port.
    /// </summary>
    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
