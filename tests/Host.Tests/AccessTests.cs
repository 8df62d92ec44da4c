/*
 * Checks page access and sign-in blocking in the host's security layer. A stub module supplies one
 * group and two pages with default roles. A PageAccessService on a migrated core database answers
 * CanOpen and RoleAllows and stores per-role switches through SetAsync; a second instance loaded
 * from the same database shows that they persist. PageAccessHandler then maps request paths to
 * pages through the ModuleRegistry, and a separate test counts failed sign-ins per address in
 * SignInAddressGuard.
 */
using System.Net;
using System.Security.Claims;
using Best.Core.Data;
using Best.Core.Modules;
using Best.Core.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Host.Tests;

public class AccessTests
{
    private sealed class Module : IAppModule
    {
        public string Key => "Books";
        public string Caption => "Books";
        public string Description => "";
        public string Route => "/books";
        public string Icon => "book";
        public int SortOrder => 1;
        /// <summary>
        /// Customers opens by default to SuperAdmin and Admin; Renumber opens to SuperAdmin only
        /// and is marked legacy.
        /// </summary>
        public IReadOnlyList<ModulePage> Pages { get; } =
        [
            ModulePage.Group("Books"),
            new("Customers", "", "/books/customers", "customer", "SuperAdmin,Admin"),
            new("Renumber", "", "/books/renumber", "list", "SuperAdmin", legacy: true),
        ];
        public IReadOnlyList<HomeSection> HomeSections => [];
        public IReadOnlyList<Type> DbContextTypes => [];
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration) { }
    }

    private sealed class Factory(string connection) : IDbContextFactory<CoreDbContext>
    {
        public CoreDbContext CreateDbContext() => new(new DbContextOptionsBuilder<CoreDbContext>().UseSqlServer(connection).Options);
    }

    /// <summary>
    /// Giving the identity an authentication type makes it authenticated; the identity built
    /// without one in the anonymous check is not.
    /// </summary>
    private static ClaimsPrincipal User(params string[] roles) =>
        new(new ClaimsIdentity(roles.Select(r => new Claim(ClaimTypes.Role, r)), "cookie"));

    [Fact]
    public async Task A_page_opens_to_its_roles_until_switched_and_a_legacy_page_keeps_its_own()
    {
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Directory.CreateTempSubdirectory().FullName);
        var factory = new Factory("Server=.;Database=best_core;Trusted_Connection=True");
        await using (var core = factory.CreateDbContext()) await core.Database.MigrateAsync();
        var registry = new ModuleRegistry([new Module()], []);
        var access = new PageAccessService(factory);
        await access.EnsureLoadedAsync();
        var customers = registry.FindPage("/books/customers")!;
        var renumber = registry.FindPage("/books/renumber")!;

        Assert.True(access.CanOpen(User("Admin"), customers));
        Assert.False(access.CanOpen(User("Cashier"), customers));
        Assert.False(access.CanOpen(new ClaimsPrincipal(new ClaimsIdentity()), customers));

        // Switches are stored per page and role: Cashier gains Customers, Admin loses it, and
        // Admin is switched on for the legacy Renumber page.
        await access.SetAsync(customers, "Cashier", true);
        await access.SetAsync(customers, "Admin", false);
        await access.SetAsync(renumber, "Admin", true);
        var reloaded = new PageAccessService(factory);
        await reloaded.EnsureLoadedAsync();
        Assert.True(reloaded.CanOpen(User("Cashier"), customers));
        Assert.False(reloaded.RoleAllows("Admin", customers));
        // The legacy page ignores the stored switch and keeps its own roles, so Admin still cannot
        // open it.
        Assert.False(reloaded.RoleAllows("Admin", renumber));
        Assert.True(reloaded.RoleAllows("SuperAdmin", renumber));

        // The "PageAccess" policy finds the page a path continues; a path no page has opens to SuperAdmin only.
        async Task<bool> Opens(string path, ClaimsPrincipal user)
        {
            var http = new DefaultHttpContext();
            http.Request.Path = path;
            var context = new AuthorizationHandlerContext([new PageAccessRequirement()], user, http);
            await new PageAccessHandler(registry, reloaded).HandleAsync(context);
            return context.HasSucceeded;
        }
        // The path continues the Customers page, so the stored switches decide: Cashier gets in
        // and Admin does not.
        Assert.True(await Opens("/books/customers/5", User("Cashier")));
        Assert.False(await Opens("/books/customers/5", User("Admin")));
        Assert.True(await Opens("/books/unknown", User("SuperAdmin")));
        Assert.False(await Opens("/books/unknown", User("Admin")));
    }

    [Fact]
    public void An_address_is_blocked_after_repeated_failures_and_cleared_by_a_success()
    {
        var guard = new SignInAddressGuard(TimeProvider.System, NullLogger<SignInAddressGuard>.Instance);
        var address = IPAddress.Parse("127.0.0.2");

        // Failures one short of MaxFailures never block; the success clears the count, so a second
        // run of the same length still leaves the address open.
        for (var i = 1; i < SignInAddressGuard.MaxFailures; i++) Assert.False(guard.Failed(address, "a@b.c"));
        guard.Succeeded(address);
        for (var i = 1; i < SignInAddressGuard.MaxFailures; i++) Assert.False(guard.Failed(address, "a@b.c"));
        Assert.Null(guard.BlockedFor(address));

        // The next failure reaches MaxFailures and blocks; the time left lies between 14 minutes
        // and the full Block, and another address is untouched.
        Assert.True(guard.Failed(address, "a@b.c"));
        Assert.InRange(guard.BlockedFor(address)!.Value, TimeSpan.FromMinutes(14), guard.Block);
        Assert.Null(guard.BlockedFor(IPAddress.Parse("127.0.0.3")));
    }
}
