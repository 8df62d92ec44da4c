/*
 * Registers the contracting module: its identity, its grouped page list, two home sections and its
 * services. ConfigureServices delegates data registration to the public static RegisterData, which
 * can be called without a module instance, and then adds the receivables source. RegisterData
 * resolves a connection, registers the context factory in the "contracting" schema, and adds the
 * stores and services used with it. The Company Setup route is kept in one constant, shared by the
 * page entry and the admin link.
 */
using Best.Components.Pages.ContractingModule;
using Best.Core.Modules;
using Best.Core.Tenancy;
using Best.Data;
using Best.Licensing;
using Best.Receivables;
using Contracting.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Modules;

/// <summary>
/// Infrastructure Contracting: customers, projects, estimates and invoices.
/// </summary>
/// <remarks>
/// Nothing in Human Resource changes for this to exist: its own context, its own data,
/// its own code.
/// </remarks>
public sealed class ContractingModule : IAppModule
{
    /// <summary>
    /// The route of Contracting's Company Setup page.
    /// </summary>
    public const string CompanySetupRoute = "/contracting/company-setup";

    /// <summary>
    /// Contracting's Company Setup, published as an admin link so Admin does not carry the
    /// module's own screen's name.
    /// </summary>
    public static AdminLink CompanySetupAdminLink { get; } = new(
        "Company Setup", CompanySetupRoute.TrimStart('/'), "organization", "SuperAdmin,Admin",
        "Company name, address, GSTIN and bank details printed on the documents.");

    /// <summary>
    /// The fallback connection name in RegisterData is the literal "Contracting", not Key, so
    /// changing Key does not change that lookup.
    /// </summary>
    public string Key => "Contracting";
    public string Caption => "Contracting";
    public string Description => "Customers, projects, estimates, purchase orders, invoices.";
    public string Route => "/contracting";
    public string Icon => "contract";
    /// <summary>
    /// Lowest here; Accounting uses 3.
    /// </summary>
    public int SortOrder => 1;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Kept static and separate so callers that register only the data can do it without the
        // module.
        RegisterData(services, configuration);
        services.AddScoped<IReceivableSource, ContractingReceivables>();
    }

    /// <summary>
    /// Registers the module's data: the context factory and the stores beside it.
    /// </summary>
    public static void RegisterData(IServiceCollection services, IConfiguration configuration)
    {
        // ContractingConnection first, then "Contracting"; under single database or tenancy,
        // DefaultConnection. It throws when nothing is found.
        string connection = BestDatabase.Connection(configuration, "ContractingConnection", "Contracting");
        // AddModuleDbContextFactory invokes the extra callback only on the non-tenancy path.
        // UseTrialCounting is therefore applied there, while under tenancy the factory adds the
        // server copy guard interceptor for this schema.
        services.AddModuleDbContextFactory<ContractingDbContext>(configuration, connection, BestDatabase.ContractingSchema,
            options => new ContractingDbContext(options),
            (sp, options) => options.UseTrialCounting(sp));
        // Singleton, unlike the scoped services that follow.
        services.AddSingleton<PurchaseBillDocumentStore>();
        services.AddScoped<DayEndSettingsService>();
        // Registered by its fully qualified interface name.
        services.AddScoped<Best.Core.Tenancy.ITenantCompanyStore, TenantCompanyStore>();
    }

    public IReadOnlyList<Type> DbContextTypes => [typeof(ContractingDbContext)];

    /// <summary>
    /// The Company Setup entry uses CompanySetupRoute, which the admin link also uses with its
    /// leading slash trimmed, so changing the constant moves both. The report pages sit under
    /// /reports, not /contracting. Renumber Invoices is the only legacy, SuperAdmin-only entry.
    /// </summary>
    public IReadOnlyList<ModulePage> Pages { get; } = [
        ModulePage.Group("Customers and projects"),
        new("Customers", "Customers with location and GSTIN - C0001-style serials.", "/contracting/customers", "customer", "SuperAdmin,Admin"),
        new("Projects", "One per job: customer, Construction / Interior / Exterior, site and schedule.", "/contracting/projects", "project", "SuperAdmin,Admin"),
        new("Stage Status", "Update each project stage's status, percent and dates; see its history.", "/contracting/stage-status", "audit_changehistory", "SuperAdmin,Admin", search: "stage progress status"),
        ModulePage.Group("Billing and money"),
        new("Proposals", "Itemised estimates with payment milestones; Draft, Sent, then Confirmed.", "/contracting/proposals", "quote", "SuperAdmin,Admin"),
        new("Invoices", "Bills to the customer with CGST/SGST - lines can be copied from the proposal.", "/contracting/invoices", "invoice", "SuperAdmin,Admin"),
        new("Receipts", "Money received against a project - advances or invoice payments.", "/contracting/receipts", "sale", "SuperAdmin,Admin", search: "payment advance"),
        new("Expenses", "Labour, transport, loading and other costs paid out against a project.", "/contracting/expenses", "price", "SuperAdmin,Admin", search: "payment supplier paid"),
        ModulePage.Group("Purchases"),
        new("Suppliers", "Material and service suppliers - each gets an S0001-style serial on save.", "/contracting/suppliers", "vendor", "SuperAdmin,Admin"),
        new("Purchase Bills", "Supplier bills for a project's materials, with the scanned copy attached.", "/contracting/purchase-bills", "order_item", "SuperAdmin,Admin", search: "payment bill"),
        ModulePage.Group("Reports"),
        new("Day Book", "Every day that had anything processed on it: purchases, sales, receipts and expenses, with the day's net cash flow.", "/reports/day-book", "list", "SuperAdmin,Admin"),
        new("Project Profit/Loss", "Every project's quoted, invoiced, received and cost figures with profit, margin and cash position.", "/reports/project-profit", "kpi_scorecard", "SuperAdmin,Admin"),
        new("Receivables", "Outstanding and aging of what customers owe, finished projects first.", "/contracting/receivables", "money_in", "SuperAdmin,Admin", search: "outstanding aging receivable due"),
        new("Auditor Extract", "Every invoice, purchase bill and receipt in a period, with totals, Excel export and the bill scans zipped.", "/contracting/auditor-extract", "report", "SuperAdmin,Admin"),
        ModulePage.Group("Setup"),
        new("Company Setup", "Company name, address, GSTIN and bank details printed on the documents.", CompanySetupRoute, "organization", "SuperAdmin,Admin"),
        new("Stage Templates", "Fill a list of stages once and pull it into any project's Stages panel.", "/contracting/stage-templates", "list", "SuperAdmin,Admin", search: "stage template standard stages"),
        new("Renumber Invoices", "Put a period's invoice numbers back in date order when invoices were entered newest first.", "/contracting/renumber-invoices", "invoice", "SuperAdmin", legacy: true, search: "invoice number sequence order renumber correct"),
    ];

    /// <summary>
    /// Management summary is shown to SuperAdmin and Admin, while ongoing projects is shown to
    /// SuperAdmin only.
    /// </summary>
    public IReadOnlyList<HomeSection> HomeSections { get; } = [
        new("management-summary", typeof(ManagementSummarySection), "SuperAdmin,Admin", 5),
        new("ongoing-projects", typeof(OngoingProjectsSection), "SuperAdmin", 10),
    ];
}
