/*
 * Registers the accounting module with the host and supplies the helper that reports who acted on
 * accounting records. The constructor's contracting flag is read twice: once to build the page
 * list, and again in ConfigureServices, where it decides whether the contracting day-end posting
 * service is registered. Because of that, the instance built with the flag must be the one whose
 * ConfigureServices runs. ConfigureServices resolves the connection through BestDatabase,
 * registers the import log store and the accounting services, and binds IAccountingUser to
 * AccountingSignedInUser. That class reads the user name from the authentication state without
 * waiting for it.
 */
using Accounting;
using Accounting.Data;
using Accounting.Import;
using Accounting.Services;
using Best.Components.Pages.Dashboard;
using Best.Core.Hosting;
using Best.Core.Modules;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Modules;

/// <summary>
/// Accounting: receipt, payment, contra and journal vouchers, with cash book, bank book,
/// ledger and day book - each under the year the voucher date falls in.
/// </summary>
public sealed class AccountingModule : IAppModule
{
    /// <summary>
    /// Key is also passed to BestDatabase.Connection as the fallback connection string name, so
    /// renaming it changes which connection string an install falls back to.
    /// </summary>
    public string Key => "Accounting";
    public string Caption => "Accounting";
    public string Description => "Cash and bank books, year by year.";
    public string Route => "/accounting";
    public string Icon => "calculator";
    /// <summary>
    /// Contracting's SortOrder is 1, against 3 here.
    /// </summary>
    public int SortOrder => 3;
    /// <summary>
    /// A single home section, the snapshot, shown to the SuperAdmin and Admin roles.
    /// </summary>
    public IReadOnlyList<HomeSection> HomeSections { get; } = [
        new("snapshot", typeof(AccountingSnapshotSection), "SuperAdmin,Admin", 30)];

    /// <summary>When Contracting is present, Contracting's own day end posting is offered.</summary>
    private readonly bool hasContracting;

    /// <summary>
    /// The flag defaults to false, which gives the core pages only and no day-end posting service.
    /// </summary>
    public AccountingModule(bool contracting = false)
    {
        hasContracting = contracting;
        // With contracting on, the spread builds a new list: the core groups in order from
        // Vouchers to Data import, then the Contracting day end group last. With it off, Pages is
        // the same CorePages instance.
        Pages = contracting ? [.. CorePages, .. ContractingPages] : CorePages;
    }

    /// <summary>
    /// Pages that post Contracting's day end to the books, offered only when Contracting is present.
    /// </summary>
    public static IReadOnlyList<ModulePage> ContractingPages { get; } = [
        ModulePage.Group("Contracting day end"),
        new("Contracting Day End", "Post a day's receipts and expenses to the books.",
            "/accounting/contracting-day-end", "journal", "SuperAdmin,Admin", search: "day end closing posting contracting"),
        new("Day-End Accounts", "Which account each kind of Contracting money goes to.",
            "/accounting/day-end-accounts", "list", "SuperAdmin", legacy: true, search: "day end mapping contracting accounts")];

    /// <summary>
    /// Static, so it is built before any constructor reads it. Entries between two Group markers
    /// fall under the first marker. The import page is the only one here marked legacy, and like
    /// the mapping page it is SuperAdmin only.
    /// </summary>
    private static IReadOnlyList<ModulePage> CorePages { get; } = [
        ModulePage.Group("Vouchers"),
        new("Receipt Voucher", "Money received into cash or a bank account.", "/accounting/receipts", "money_in", "SuperAdmin,Admin"),
        new("Payment Voucher", "Money paid out of cash or a bank account.", "/accounting/payments", "money_out", "SuperAdmin,Admin"),
        new("Contra Voucher", "Cash to bank, bank to cash, or bank to bank.", "/accounting/contra", "transfer", "SuperAdmin,Admin"),
        new("Journal Voucher", "Adjustments between accounts, no cash or bank.", "/accounting/journal", "journal", "SuperAdmin,Admin"),
        ModulePage.Group("Reports"),
        new("Day Book", "Each day's receipts and payments, side by side.", "/accounting/reports/day-book", "report", "SuperAdmin,Admin", search: "daybook cash book"),
        new("General Ledger", "Every account's entries with a running balance.", "/accounting/reports/general-ledger", "report", "SuperAdmin,Admin", search: "ledger"),
        new("Bank Ledger", "A bank account's entries and running balance.", "/accounting/reports/bank-ledger", "bank", "SuperAdmin,Admin", search: "ledger bank statement"),
        new("Receipts and Payments", "What came in and went out, with opening and closing.", "/accounting/reports/receipts-payments", "report", "SuperAdmin,Admin", search: "trial balance cash"),
        new("Trial Balance", "Every account: opening, movement and closing.", "/accounting/reports/trial-balance", "report", "SuperAdmin,Admin"),
        new("Bank Balances", "What each bank account stands at on a day.", "/accounting/reports/bank-balances", "bank", "SuperAdmin,Admin"),
        new("Deficit Days", "Days when cash or bank ended below zero.", "/accounting/reports/deficit-days", "report", "SuperAdmin,Admin", search: "negative overdrawn"),
        new("Account Head List", "The chart of accounts, by class.", "/accounting/reports/account-heads", "list", "SuperAdmin,Admin", search: "chart accounts"),
        ModulePage.Group("Management"),
        new("Module Summary", "Income and expenses, module by module.", "/accounting/module-summary", "kpi_scorecard", "SuperAdmin,Admin", search: "module wise summary income expense surplus deficit direct indirect"),
        new("Budgets", "Funds allocated to accounts for the year.", "/accounting/budgets", "calculator", "SuperAdmin,Admin", search: "budget fund allocation target limit"),
        new("Budget Review", "Funds used and left; surplus or deficit.", "/accounting/budget-review", "kpi_scorecard", "SuperAdmin,Admin", search: "budget utilisation utilization fund use surplus deficit variance"),
        new("Accounts Receivable", "Who owes what, in every module, aged.", "/accounting/receivables", "money_in", "SuperAdmin,Admin", search: "receivable debtors outstanding owed ageing aging dues"),
        ModulePage.Group("Setup"),
        new("Cost Centres", "Departments the entries are charged to.", "/accounting/cost-centres", "cost_centre", "SuperAdmin,Admin"),
        new("Account Groups", "The chart of accounts: groups and sub-groups.", "/accounting/account-groups", "category", "SuperAdmin,Admin"),
        new("Ledger Accounts", "The accounts that vouchers debit and credit.", "/accounting/accounts", "list", "SuperAdmin,Admin"),
        new("Bank Accounts", "The organisation's bank accounts.", "/accounting/bank-accounts", "bank", "SuperAdmin,Admin"),
        new("Opening Balances", "What each account stood at when the year began.", "/accounting/opening-balances", "kpi_scorecard", "SuperAdmin,Admin"),
        ModulePage.Group("Data import"),
        new("Import Legacy Data", "Bring in a year from the old accounts program.", "/accounting/import-legacy", "folder", "SuperAdmin", legacy: true),
    ];

    public IReadOnlyList<ModulePage> Pages { get; }

    /// <summary>
    /// Connection lookup throws InvalidOperationException when no string is found, so a missing
    /// setting stops startup at registration, not at first use.
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // The lookup tries AccountingConnection first, then the string named by Key. Under a
        // single database or tenancy, DefaultConnection is used instead.
        string accounting = BestDatabase.Connection(configuration, "AccountingConnection", Key);

        // The factory runs on first resolution. When no AppBranding is registered, GetService
        // returns null and the folder name falls back to "Best".
        services.AddSingleton(_ => new ImportLogStore(AppDataPaths.CombineForTenant(
            _.GetService<Best.Core.Branding.AppBranding>()?.DataFolderName ?? "Best",
            "Accounting", "ImportLogs")));
        // The prefix is null when unset, and AdoptEmptyYearDatabases reads false when missing.
        // Tenancy makes IsSingle true, so with tenancy on the schema is "acct" and the last
        // argument is true. With neither single database nor tenancy set, the schema is null.
        services.AddAccountingServices(accounting, configuration["Accounting:DatabasePrefix"],
            configuration.GetValue<bool>("Accounting:AdoptEmptyYearDatabases"),
            BestDatabase.IsSingle(configuration) ? BestDatabase.AccountingSchema : null,
            BestDatabase.IsTenancy(configuration));

        // Scoped because it depends on AuthenticationStateProvider, which Blazor registers per
        // scope.
        services.AddScoped<IAccountingUser, AccountingSignedInUser>();
        // The same flag that added the Contracting day end pages, so those pages have their
        // service.
        if (hasContracting)
            services.AddScoped<Best.ContractingAccounting.DayEndPostingService>();
    }

    public IReadOnlyList<Type> DbContextTypes => [typeof(AccountingRegistryDbContext)];
}

/// <summary>Who acted on accounting records, shown alongside their dates.</summary>
public sealed class AccountingSignedInUser(AuthenticationStateProvider authentication) : IAccountingUser
{
    /// <summary>
    /// This never awaits. The name is returned only when the authentication task has already
    /// completed successfully. A pending, faulted or cancelled state gives null instead of blocking
    /// the caller. Outside a component's scope (an API request) the provider refuses, which also gives null.
    /// </summary>
    public string? UserName
    {
        get
        {
            try
            {
                // Result is read only after IsCompletedSuccessfully is true, so it never blocks. A
                // user with no Identity gives null as well.
                return authentication.GetAuthenticationStateAsync() is { IsCompletedSuccessfully: true } state
                    ? state.Result.User.Identity?.Name
                    : null;
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught; any other exception from the provider
                // reaches the caller.
                return null;
            }
        }
    }
}
