/*
 * Plugs the HR feature into the host application: it registers its database, document store and
 * services, maps three authorised file downloads, and builds its menu. The accounting flag passed
 * to the constructor is read twice, once to decide whether the payroll accounting service is
 * registered and once to decide whether the Settings menu group exists. The three download
 * handlers take the context factory and the document store as parameters, so those are resolved
 * from the container that ConfigureServices fills. Each handler reads its row, checks it has a
 * file, opens that file from the shared store and streams it back; anything missing along the way
 * answers 404.
 */
using Best.Core.Modules;
using Best.Payroll;
using HumanResource;
using HumanResource.Data;
using HumanResource.Services;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Modules;

/// <summary>
/// The Human Resource module - employees, their documents, ID cards,
/// attendance and payroll. Accounting's payroll entry is registered only
/// when accounting is installed too.
/// </summary>
public sealed class HumanResourceModule(bool accounting = false) : IAppModule
{
    /// <summary>
    /// Kept for ConfigureServices, which runs after construction. The Pages initializer reads the
    /// constructor parameter directly, so both views of the flag are fixed once the object is
    /// built.
    /// </summary>
    private readonly bool accounting = accounting;

    /// <summary>
    /// Also passed to BestDatabase.Connection as its third argument when the connection string is
    /// resolved.
    /// </summary>
    public string Key => "HumanResource";
    public string Caption => "Human Resource";
    public string Description => "Employees, attendance, payroll.";
    public string Route => "/human-resource";
    public string Icon => "employee";
    public int SortOrder => 2;

    /// <summary>
    /// HR-owned home sections: progress-report due dates for the trainees the
    /// person supervises, and the leave / pay snapshot.
    /// </summary>
    public IReadOnlyList<HomeSection> HomeSections { get; } =
    [
        new HomeSection(
            "progress-due",
            typeof(Best.Components.Pages.HumanResourceModule.StaffDevelopment.ProgressDueSection),
            "SuperAdmin,Admin",
            20),

        new HomeSection(
            "snapshot",
            typeof(Best.Components.Pages.Dashboard.HrSnapshotSection),
            "SuperAdmin,Admin",
            25)
    ];

    /// <summary>
    /// Built once per instance from the flag. With accounting off the list holds 47 entries, group
    /// headings included (24 fixed plus the 23 staff development entries); with it on it holds 49.
    /// </summary>
    public IReadOnlyList<ModulePage> Pages { get; } = BuildPages(accounting);

    /// <summary>
    /// Registers everything the HR screens and the download endpoints below resolve from the
    /// container.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Looks up the "HumanResourceConnection" entry together with the module key; the result
        // feeds the context factory below.
        var connectionString = BestDatabase.Connection(configuration, "HumanResourceConnection", Key);
        // Added unconditionally, whenever this module configures its services.
        services.AddSingleton(new HumanResourceFeature(true));

        // A factory rather than a single context, so each caller creates and disposes its own
        // short-lived context, as the endpoints do per request.
        services.AddModuleDbContextFactory<HumanResourceDbContext>(
            configuration,
            connectionString,
            "hr",
            options => new HumanResourceDbContext(options));

        // One store, so the files live in one place whichever screen added them.
        services.AddSingleton(sp => EmployeeDocumentStore.For(
            configuration["HumanResource:DocumentsRootPath"],
            sp.GetRequiredService<Best.Core.Branding.AppBranding>().DataFolderName));

        // Any service that asks for the clock gets the real one.
        services.AddSingleton(TimeProvider.System);

        // Scoped, so each container scope gets its own instance of these services.
        services.AddScoped<EmployeeDocumentService>();
        services.AddScoped<IdCardService>();
        services.AddScoped<PayrollService>();
        services.AddScoped<HrSettingsService>();
        services.AddScoped<HrAccess>();
        services.AddScoped<TraineeScope>();

        // Accounting lends its payroll entry to HR, only when both modules
        // are installed.
        if (accounting)
        {
            // Anything that asks for this service from the container must only run when the flag
            // is on, or resolution fails. The HR Settings page is added under the same flag in
            // BuildPages, so the page and the service appear together.
            services.AddScoped<PayrollAccountingService>();
        }
    }

    /// <summary>
    /// All three routes follow one pattern: they read the row by id, 404 if it is missing or has no
    /// file, 404 if the store cannot open the file, otherwise stream it. Each requires the
    /// "PageAccess" policy.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // Serve a stored employee document file. Check the row exists first.
        endpoints.MapGet(
                "/human-resource/employees/documents/{id:int}/file",
                async (int id, HttpContext http, IDbContextFactory<HumanResourceDbContext> dbFactory, EmployeeDocumentStore store) =>
                {
                    // The context is disposed when the handler returns. The file stream does not
                    // depend on it, so disposing it early is harmless.
                    await using var context = await dbFactory.CreateDbContextAsync();

                    // Read-only lookup, so no change tracking. An unknown id gives null rather
                    // than an exception.
                    var document = await context.EmployeeDocuments
                        .AsNoTracking()
                        .FirstOrDefaultAsync(d => d.Id == id);

                    // A missing row and a row without an attached file both give the same 404, so
                    // the caller cannot tell the two apart.
                    if (document is null || !document.HasFile)
                    {
                        return Results.NotFound();
                    }

                    // A row can name a file the store cannot open; the null check below turns that
                    // into a 404 too.
                    var stream = store.Open(document.StoredFileName);

                    if (stream is null)
                    {
                        return Results.NotFound();
                    }

                    // nosniff makes the browser honour the declared content type instead of
                    // guessing it from the bytes. "private, no-cache" keeps shared caches from
                    // storing the file and makes the browser revalidate it before reuse.
                    http.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    http.Response.Headers["Cache-Control"] = "private, no-cache";

                    // The file result writes the stream to the response and disposes it
                    // afterwards. With no stored content type the file goes out as generic binary,
                    // which browsers usually download rather than render.
                    return Results.File(
                        stream,
                        document.ContentType ?? "application/octet-stream");
                })
            .RequireAuthorization("PageAccess");

        // The declaration's supporting paper, on the same footing as the
        // employee file.
        endpoints.MapGet(
                "/human-resource/tax-declarations/{id:int}/proof",
                async (int id, HttpContext http, IDbContextFactory<HumanResourceDbContext> dbFactory, EmployeeDocumentStore store) =>
                {
                    // Same steps as the employee document route, against tax declarations. The
                    // proof file comes from the same store, so all uploaded files share one root
                    // folder.
                    await using var context = await dbFactory.CreateDbContextAsync();

                    var declaration = await context.TaxDeclarations
                        .AsNoTracking()
                        .FirstOrDefaultAsync(d => d.Id == id);

                    // HasProof plays the part HasFile plays above: a declaration saved without a
                    // proof has no file to serve.
                    if (declaration is null || !declaration.HasProof)
                    {
                        return Results.NotFound();
                    }

                    // Opened by its stored name, in the same way as an employee document.
                    var stream = store.Open(declaration.StoredFileName);

                    if (stream is null)
                    {
                        return Results.NotFound();
                    }

                    // Same headers as the other downloads, so a proof is neither sniffed nor kept
                    // by a shared cache.
                    http.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    http.Response.Headers["Cache-Control"] = "private, no-cache";

                    // Falls back to the generic binary type when the declaration recorded none.
                    return Results.File(
                        stream,
                        declaration.ContentType ?? "application/octet-stream");
                })
            .RequireAuthorization("PageAccess");

        // An allowance bill, same footing as the proof above.
        endpoints.MapGet(
                "/human-resource/allowance-claims/{id:int}/bill",
                async (int id, HttpContext http, IDbContextFactory<HumanResourceDbContext> dbFactory, EmployeeDocumentStore store) =>
                {
                    // Third copy of the pattern, for allowance claim bills; HasBill gates the file
                    // in the same way.
                    await using var context = await dbFactory.CreateDbContextAsync();

                    var claim = await context.AllowanceClaims
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == id);

                    if (claim is null || !claim.HasBill)
                    {
                        return Results.NotFound();
                    }

                    // A claim whose bill is flagged but cannot be opened by the store still ends
                    // in a 404.
                    var stream = store.Open(claim.StoredFileName);

                    if (stream is null)
                    {
                        return Results.NotFound();
                    }

                    // Same response headers as the two routes above.
                    http.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    http.Response.Headers["Cache-Control"] = "private, no-cache";

                    // The bill is streamed with its recorded type, or with the generic binary type
                    // if none was stored.
                    return Results.File(
                        stream,
                        claim.ContentType ?? "application/octet-stream");
                })
            .RequireAuthorization("PageAccess");
    }

    /// <summary>
    /// The Staff development stage's screens.
    /// </summary>
    public static readonly IReadOnlyList<ModulePage> StaffDevelopmentPages =
    [
        ModulePage.Group("Staff development"),
        new("Trainees", "Employees on development and who looks after them.", "/human-resource/trainees", "employee", "SuperAdmin",
            search: "trainee development staff developee"),
        new("Development Plans", "Milestones each trainee works through, target %.", "/human-resource/development-plans", "project", "SuperAdmin",
            search: "plan milestone agreement development"),
        new("Plan Approvals", "Plan document steps up to L&D approval.", "/human-resource/plan-approvals", "contract", "SuperAdmin",
            search: "plan approval signature draft final escalation"),
        new("Progress Reports", "Periodic AE / ME / BE ratings and achieved %.", "/human-resource/progress-reports", "kpi_scorecard", "SuperAdmin",
            search: "progress report rating appraisal"),
        new("Review Meetings", "Development review and coaching meetings.", "/human-resource/review-meetings", "quote", "SuperAdmin",
            search: "review coaching meeting"),
        new("Progress Reminders", "Progress reports due soon or overdue.", "/human-resource/progress-reminders", "audit_changehistory", "SuperAdmin",
            search: "reminder overdue due outstanding"),
        new("Development Reports", "Trainee, plan, progress and committee reports.", "/human-resource/development-reports", "report", "SuperAdmin",
            search: "report print summary development"),

        ModulePage.Group("Development committee"),
        new("BE Cases", "Below-expectation cases for the committee.", "/human-resource/be-cases", "audit_changehistory", "SuperAdmin",
            search: "below expectation committee cases surveillance"),
        new("Committee Meetings", "BE committee meetings and the cases taken up.", "/human-resource/committee-meetings", "organization", "SuperAdmin",
            search: "committee meeting minutes"),
        new("Committee Actions", "Committee actions and decisions, owner, status.", "/human-resource/committee-actions", "list", "SuperAdmin",
            search: "committee action decision follow up"),

        ModulePage.Group("Career moves"),
        new("Promotions", "Interim promotions and confirmations.", "/human-resource/promotions", "sale", "SuperAdmin",
            search: "promotion confirmation interim"),
        new("Redesignations", "Change of position, department or supervisor.", "/human-resource/redesignations", "contract", "SuperAdmin",
            search: "redesignation transfer position change memo"),
        new("Delegations", "A supervisor hands trainees over for a while.", "/human-resource/delegations", "vendor", "SuperAdmin",
            search: "delegation handover leave"),
        new("Qualifications", "Academic qualifications held or in progress.", "/human-resource/qualifications", "category", "SuperAdmin",
            search: "academic qualification degree"),
        new("Internships", "Internships outside the trainee's department.", "/human-resource/internships", "folder", "SuperAdmin",
            search: "internship attachment"),

        ModulePage.Group("Development setup"),
        new("Development Roles", "Supervisors, coaches, L&D, committee members.", "/human-resource/development-roles", "customer", "SuperAdmin",
            search: "role supervisor coach mentor committee"),
        new("Positions", "Positions with grade, department, reporting line.", "/human-resource/positions", "organization", "SuperAdmin",
            search: "position job grade designation"),
        new("Milestones", "The milestones development plans are built from.", "/human-resource/milestones", "kpi_scorecard", "SuperAdmin",
            search: "milestone catalogue"),
        new("Development Lookups", "Tracks, grades, divisions and other code lists.", "/human-resource/development-lookups", "list", "SuperAdmin",
            search: "lookup code list track grade division")
    ];

    /// <summary>
    /// The HR context is the only one this module declares, the same type the factory in
    /// ConfigureServices is registered for.
    /// </summary>
    public IReadOnlyList<Type> DbContextTypes => [typeof(HumanResourceDbContext)];

    /// <summary>
    /// Which menu each screen sits under.
    ///
    /// Pages are grouped by purpose rather than left in one long list of the
    /// database table each happens to read, under the group heading given here.
    /// </summary>
    private static List<ModulePage> BuildPages(bool accounting)
    {
        // Entry order is menu order. Each Group entry acts as a heading for the pages after it, up
        // to the next Group, so a new page must go after the right heading.
        var pages = new List<ModulePage>
        {
            ModulePage.Group("Employees"),
            new("Departments", "Departments employees belong to.", "/human-resource/departments", "organization", "SuperAdmin"),
            new("Employees", "Employees with documents and ID cards.", "/human-resource/employees", "employee", "SuperAdmin"),
            new("Documents Expiring", "Documents past or near their valid-until date.", "/human-resource/documents-expiring", "document", "SuperAdmin"),

            new(
                "Document Numbers",
                "Full Aadhaar and PAN numbers, for those allowed.",
                "/human-resource/document-numbers",
                "id_card",
                "SuperAdmin"),

            ModulePage.Group("Attendance and leave"),
            new("Attendance", "Present, absent or half day, per employee.", "/human-resource/attendance", "attendance", "SuperAdmin"),
            new("Leave", "Leave applied and approved; marks attendance.", "/human-resource/leave", "attendance", "SuperAdmin",
                search: "leave holiday absence sick casual earned"),
            new("Holidays", "The company's holidays, year by year.", "/human-resource/holidays", "attendance", "SuperAdmin",
                search: "holiday calendar festival yearly list"),
            new("Comp-off", "Days earned by working on a holiday, and taken.", "/human-resource/comp-off", "attendance", "SuperAdmin",
                search: "comp off compensatory holiday worked balance"),
            new("Weekly Roster", "Who works which shift each day of a week.", "/human-resource/weekly-roster", "attendance", "SuperAdmin",
                search: "roster rota shift schedule duty week hours timetable"),

            ModulePage.Group("Payroll"),
            new("Payroll", "Monthly pay runs: earnings, deductions, net.", "/human-resource/payroll", "payroll", "SuperAdmin"),
            new("Salary Payments", "Salary paid and advances given.", "/human-resource/salary-payments", "money_out", "SuperAdmin"),

            new("Pay Heads",
                "Your own allowances and deductions, set up once.",
                "/human-resource/pay-heads", "category", "SuperAdmin",
                search: "pay head allowance deduction setup configure mobile limit conveyance uniform union monthly"),

            new("Allowance Claims",
                "Mobile and other bills claimed, paid with salary.",
                "/human-resource/allowance-claims", "money_in", "SuperAdmin",
                search: "claim reimbursement mobile bill allowance internet fuel travel medical upload"),
            new("PF, ESI and Savings",
                "Monthly PF / ESI statement, savings held, rates.",
                "/human-resource/pf-esi-savings", "calculator", "SuperAdmin",
                search: "pf esi provident fund uan statutory festival fund kitty savings tds rates challan"),
            new("Savings Withdrawals",
                "Savings asked back - paid with the next payroll.",
                "/human-resource/savings-withdrawals", "money_out", "SuperAdmin",
                search: "kitty savings festival fund withdrawal payout request"),

            ModulePage.Group("Tax"),
            new("Tax Declarations",
                "Tax benefits claimed, proofs, the TDS estimate.",
                "/human-resource/tax-declarations", "document", "SuperAdmin",
                search: "income tax tds 80c 80d hra declaration proof investment benefit regime"),
            new("Annual Tax Statement",
                "A year's salary and tax per employee, to print.",
                "/human-resource/tax-statement", "report", "SuperAdmin",
                search: "annual salary tax statement tds deducted year form 16 working professional tax estimate"),

            ModulePage.Group("Assets and exit"),
            new("Employee Assets",
                "Laptop, mobile, vehicle held - issue and return.",
                "/human-resource/employee-assets", "order_item", "SuperAdmin",
                search: "asset laptop mobile bike car sim tools issue return handover"),
            new("Relieving",
                "Notice period, assets back, No Due Certificate.",
                "/human-resource/relieving", "contract", "SuperAdmin",
                search: "relieving resignation exit notice period no due certificate final settlement last salary"),

        };

        // Appended after "Assets and exit" and before any Settings group. The static list is
        // shared, so every module instance adds the same page objects.
        pages.AddRange(StaffDevelopmentPages);

        // When accounting is off, neither the heading nor the page is added, so the menu never
        // links to a screen whose accounting service was not registered.
        if (accounting)
        {
            // Added last, so Settings is always the final group when it is present.
            pages.Add(ModulePage.Group("Settings"));
            pages.Add(new(
                "HR Settings",
                "Cost centres and ledger accounts for payroll.",
                "/human-resource/settings",
                "category",
                "SuperAdmin"));
        }

        // A new list is returned each time; only the appended entries are shared with the static
        // staff development list.
        return pages;
    }
}
