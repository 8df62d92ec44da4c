/*
 * Checks, on the shared test server, that startup migrates and seeds the databases and that a
 * signed-in account can read its session endpoints and sign out. It also checks password change,
 * sign-in refusals, role-based access, and the lookup and choice endpoints. All tests share one
 * server and its seed accounts, so a test that alters an account uses its own: the cashier for the
 * password change and the sales representative for the lockout.
 */
namespace Server.Tests;

[Collection("server")]
public sealed class StartAndSessionTests(ServerFixture fixture)
{
    private Server Server => fixture.Server;

    [Fact]
    public async Task Start_migrates_every_database_and_seeds_the_roles_and_accounts()
    {
        // A database counts as migrated when its EF Core migrations history has at least one row,
        // and the database name is the failure message.
        foreach (var database in new[] { "best_core", "best_contracting", "best_hr", "best_accounting", "best_pos", "best_edu" })
            Assert.True(Convert.ToInt64(await Server.SqlAsync(database, "select count(*) from __EFMigrationsHistory")) > 0, database);
        // Exactly one accounting database file must match the pattern in the databases folder.
        Assert.Single(Directory.GetFiles(Server.Databases, "Best_Accounting_*.sqlite"));
        // The roles are joined in the order of user rowid, so the expected list also fixes the
        // order in which the four seed accounts were created.
        Assert.Equal("SuperAdmin,Admin,SalesRepresentative,Cashier", await Server.SqlAsync("best_core",
            "select group_concat(r.Name) from (select r.Name from AspNetUsers u join AspNetUserRoles ur on ur.UserId = u.Id join AspNetRoles r on r.Id = ur.RoleId order by u.rowid) r"));
        // A count of 2 means both module rows, ids 1 and 2, exist.
        Assert.Equal(2L, await Server.SqlAsync("best_core", "select count(*) from Modules where Id in (1, 2)"));
    }

    [Fact]
    public async Task A_signed_in_account_reads_its_session_pages_menu_formats_notices_about_and_licence_then_signs_out()
    {
        var client = await Server.SignedInAsync();
        // With no account given, SignedInAsync signs in as the super admin, whose first role is
        // SuperAdmin.
        Assert.Equal("SuperAdmin", (string)(await client.GetJsonAsync("/api/v1/auth/me"))["roles"]![0]!);
        Assert.Contains("/human-resource/employees", (await client.GetJsonAsync("/api/v1/auth/pages")).AsArray().Select(p => (string)p!));
        Assert.Contains("Contracting", (await client.GetJsonAsync("/api/v1/auth/menu")).AsArray().Select(m => (string)m!["key"]!));
        Assert.Equal("₹", (string)(await client.GetJsonAsync("/api/v1/auth/formats"))["currencySymbol"]!);
        Assert.NotNull((await client.GetJsonAsync("/api/v1/auth/notices")).AsArray());
        Assert.Equal("Best", (string)(await client.GetJsonAsync("/api/v1/auth/about"))["productName"]!);
        // No key is activated: the server runs as a trial.
        Assert.False((bool)(await client.GetJsonAsync("/api/v1/auth/license"))["licensed"]!);

        // Logout answers 204, and the same client then gets 401 from the me endpoint, showing the
        // session has ended.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/v1/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task A_changed_password_replaces_the_old_one()
    {
        var client = await Server.SignedInAsync("cashier@company.example");
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/v1/auth/change-password",
            new { currentPassword = Server.Password, newPassword = "Changed#2027" })).StatusCode);
        // A fresh client tries the old password without the cashier's existing session.
        var login = Server.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await login.PostAsJsonAsync("/api/v1/auth/login",
            new { email = "cashier@company.example", password = Server.Password })).StatusCode);
        await Server.SignedInAsync("cashier@company.example", "Changed#2027");
    }

    [Fact]
    public async Task Sign_in_refuses_a_wrong_password_a_password_to_change_and_a_locked_account()
    {
        const string email = "sales@company.example";
        var client = Server.Client();
        async Task<HttpStatusCode> LoginAsync(string password) =>
            (await client.PostAsJsonAsync("/api/v1/auth/login", new { email, password })).StatusCode;

        // The flag is set straight in the database, and with it even the correct password is
        // refused with 403.
        await Server.SqlAsync("best_core", $"update AspNetUsers set MustChangePassword = 1 where Email = '{email}'");
        Assert.Equal(HttpStatusCode.Forbidden, await LoginAsync(Server.Password));
        // Two wrong passwords answer 401. The third answers 423 Locked, and after that the correct
        // password is also refused with 423.
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginAsync("wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginAsync("wrong"));
        Assert.Equal((HttpStatusCode)423, await LoginAsync("wrong"));
        Assert.Equal((HttpStatusCode)423, await LoginAsync(Server.Password));
    }

    [Fact]
    public async Task The_business_api_needs_an_admin_role_and_each_screen_its_page()
    {
        // Without sign-in the business API answers 401. The admin reads customers but gets 403 on
        // departments, while the default super admin reads departments.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Server.Client().GetAsync("/api/v1/customers")).StatusCode);
        var admin = await Server.SignedInAsync("admin@company.example");
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/v1/customers")).StatusCode);
        // The Human Resource screens are the Super Admin's.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync("/api/v1/departments")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await Server.SignedInAsync()).GetAsync("/api/v1/departments")).StatusCode);
    }

    [Fact]
    public async Task Lookups_and_choices_answer()
    {
        var client = await Server.SignedInAsync();
        // Each lookup endpoint must answer with a JSON array, whether or not it has items.
        foreach (var url in new[] { "lookups/customers", "lookups/suppliers", "lookups/projects", "lookups/invoices", "hr/lookups/employees", "hr/lookups/departments" })
            Assert.NotNull((await client.GetJsonAsync("/api/v1/" + url)).AsArray());
        Assert.Contains("Construction", (await client.GetJsonAsync("/api/v1/lookups/choices"))["projectCategories"]!.AsArray().Select(c => (string)c!));
        Assert.Contains("RegularEmployee", (await client.GetJsonAsync("/api/v1/hr/choices"))["employmentTypes"]!.AsArray().Select(c => (string)c!));
        Assert.Contains("Income", (await client.GetJsonAsync("/api/v1/accounting/choices"))["accountTypes"]!.AsArray().Select(c => (string)c!));
        // On a freshly started server the accounting year endpoint reports its status as Open.
        Assert.Equal("Open", (string)(await client.GetJsonAsync("/api/v1/accounting/year"))["status"]!);
    }
}
