using Best.ContractingAccounting;
using Best.EducationAccounting;
using Best.EducationStaff;
using Best.PointOfSaleAccounting;
using Best.Core.Entry;
using Best.Core.Models;
using Best.Core.Modules;
using Contracting.Data;
using Contracting.Models;
using Education;
using Education.Data;
using Education.Models;
using Education.Services;
using HumanResource.Data;
using PointOfSale;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
using Accounting;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Best.Demo;

/// <summary>
/// Loads a small invented firm into an empty database so the client can show
/// someone the system without putting real figures in front of a stranger.
///
/// Everything goes through the same services the application itself uses -
/// every pass asks the company's own rules before it adds a cash drawing, a
/// cheque, an advance or a budget. That keeps the demonstration honest: it
/// creates nothing the real screens could not have created, and it exercises
/// every module the client has switched on.
///
/// Most days are posted to the books. The most recent days are LEFT UNPOSTED,
/// so the client arrives at something they can press Post on and immediately
/// see - which is what a screenshot cannot show, and a demo can.
/// </summary>
public sealed partial class DemoDataSeeder
{
    private readonly IServiceProvider services;
    private readonly TimeProvider time;
    public DemoDataSeeder(IServiceProvider services, ILogger<DemoDataSeeder> logger, TimeProvider? clock = null)
    {
        this.services = services;
        this.logger = logger;
        time = clock ?? TimeProvider.System;
    }

    private readonly ILogger<DemoDataSeeder> logger;

    /// <summary>Configuration setting: seed the demo at start-up.</summary>
    public const string Setting = "Demo:SeedOnStart";

    /// <summary>The user the demo's records are entered by.</summary>
    public const string User = "superadmin@company.example";

    /// <summary>Seeds an empty database; returns false when there is nothing to do.</summary>
    public async Task<bool> SeedIfEmptyAsync(CancellationToken cancellationToken = default)
    {
        // The Point Of Sale back office's own demo data, kept with the module
        // so it exists only when Point Of Sale is switched on. It runs first so
        // that the empty-database check below still decides the rest.
        PointOfSaleFeature? posFeature = services.GetService<PointOfSaleFeature>();
        if (posFeature is not null && posFeature.Enabled)
        {
            IDbContextFactory<PointOfSaleDbContext>? posFactory = services.GetService<IDbContextFactory<PointOfSaleDbContext>>();
            if (posFactory is not null)
            {
                DateTime posToday = DateOnly.FromDateTime(time.GetLocalNow().DateTime).ToDateTime(TimeOnly.MinValue);
                if (await PointOfSaleDemoSeeder.SeedIfEmptyAsync(posFactory, posToday, User))
                {
                    logger.LogInformation("Point Of Sale demo data seeded.");
                }
                // A database seeded before the canteen kind was added still gets
                // one - keyed by a charge no reseed can produce, so restarting
                // never doubles it.
                if (await PointOfSaleDemoSeeder.SeedCanteenIfMissingAsync(posFactory, posToday, User))
                {
                    logger.LogInformation("Point Of Sale canteen added to the demo.");
                }
            }
        }

        // This block builds the Education demo itself, keeping the whole of it
        // with the module: deleting Education removes both the screens and
        // this, and nothing in the host is left holding education-only code.
        EducationFeature? eduFeature = services.GetService<EducationFeature>();
        if (eduFeature is not null && eduFeature.Enabled)
        {
            IDbContextFactory<EducationDbContext>? eduFactory = services.GetService<IDbContextFactory<EducationDbContext>>();
            if (eduFactory is not null)
            {
                DateTime posToday = DateOnly.FromDateTime(time.GetLocalNow().DateTime).ToDateTime(TimeOnly.MinValue);
                // The school itself (EducationDemoSeeder.School.cs) is written for another version of the
                // Education model and stays out of the build (see README); the hostels go in only over
                // a school that already has students.
                // A database seeded before hostels existed still gets them -
                // keyed by the hostel codes, so restarting never doubles them.
                if (await EducationDemoSeeder.SeedHostelsIfEmptyAsync(eduFactory, posToday, User))
                {
                    logger.LogInformation("Education hostels added to the demo.");
                }
            }
        }

        IDbContextFactory<ContractingDbContext>? contractingFactory = services.GetService<IDbContextFactory<ContractingDbContext>>();
        IDbContextFactory<HumanResourceDbContext>? hrFactory = services.GetService<IDbContextFactory<HumanResourceDbContext>>();
        FinancialYearService? years = services.GetService<FinancialYearService>();
        IFinancialYearContext? yearContext = services.GetService<IFinancialYearContext>();
        DayEndPostingService? dayEnd = services.GetService<DayEndPostingService>();
        DayEndSettingsService? dayEndSettings = services.GetService<DayEndSettingsService>();

        // All six services are needed together. If any one is missing, the rest is skipped, while
        // the Point Of Sale and Education seeding above has already run.
        if (contractingFactory is null || hrFactory is null || years is null || yearContext is null
            || dayEnd is null || dayEndSettings is null)
        {
            logger.LogWarning("Demo data needs Contracting, Human Resource and Accounting switched on - not seeded.");
            return false;
        }

        // Data hanging off a firm - a transaction against a pooled account, a
        // payslip, a lease - would have nothing to stand on, so a database with
        // any of it is left alone.
        await using (ContractingDbContext check = await contractingFactory.CreateDbContextAsync(cancellationToken))
        {
            // The customer list stands for the whole contracting data set. With any customer
            // present, the rest of the seeding is skipped and the call returns false.
            if (await check.Customers.AnyAsync(cancellationToken)) return false;
        }

        logger.LogInformation("Seeding the demo data ...");

        DateTime today = DateOnly.FromDateTime(time.GetLocalNow().DateTime).ToDateTime(TimeOnly.MinValue);
        // DemoCalendar derives every seeded date from today's local date at midnight, so a run on
        // a different day shifts the whole demo with it.
        DemoCalendar plan = new(today);

        // The year the dates above fall in, so every voucher lands in an
        // editable year and the day-end pass can post them.
        List<FinancialYear> all = await years.ListAsync(cancellationToken);
        // An existing year that covers today is reused, and one is created from the plan's dates
        // only when none does. Either way the seeded dates land in a year the day-end pass can
        // post to.
        FinancialYear? year = all.FirstOrDefault(y => y.Contains(plan.Today))
            ?? await years.CreateAsync(plan.YearName, plan.YearStart, plan.YearEnd, userName: User, cancellationToken: cancellationToken);

        // The day-end and voucher screens work against the current year, so the seeded year is
        // made current.
        if (!year.IsCurrent) await years.SetCurrentAsync(year.Id, cancellationToken);

        // The firm, the master lists, the two years of bills.
        await CompanySettings.ApplyClientDefaultsAsync(contractingFactory, DemoCompany);

        Random rng = new(2026);   // fixed, so the same data comes out every time

        await SeedBooksAsync(yearContext, year, plan, rng, cancellationToken);
        // The books come before contracting, so the year's account heads exist before contracting
        // bills need them.
        await SeedContractingAsync(contractingFactory, plan, rng, cancellationToken);

        // Where the bank and UPI take-up post, and the cheques branch.
        await dayEndSettings.SaveAsync(new DayEndSettings
        {
            BankHeadCode = "1201",
            UpiHeadCode = "1201",
            ChequeHeadCode = "1202",
        }, User, cancellationToken);

        // Human resources runs after the day-end settings are saved, and before posting, so its
        // vouchers are among the pending days below.
        await SeedHumanResourceAsync(hrFactory, contractingFactory, plan, rng, cancellationToken);

        // Business trails the days, so several are left waiting - the client
        // sees a live Post button rather than an empty one.
        int posted = 0;
        // The 1000 caps how many pending days are fetched. Older pending days past that cap would
        // not be posted here.
        List<DateTime> pending = await dayEnd.PendingDaysAsync(1000, cancellationToken);
        // Only days up to the plan's posted cutoff, and inside the chosen year, are posted. Later
        // pending days stay open for the viewer to post.
        foreach (DateTime day in pending.Where(d => d <= plan.PostedUpTo && year.Contains(d)))
        {
            await dayEnd.PostAsync(day, User, cancellationToken);
            posted++;
        }

        // Point Of Sale's own books: its settings name the bank account
        // its UPI and card takings go to.
        Best.PointOfSaleAccounting.PosAccountingService? posBooks = services.GetService<Best.PointOfSaleAccounting.PosAccountingService>();
        if (posBooks is not null)
        {
            IDbContextFactory<PointOfSaleDbContext>? posFactory = services.GetService<IDbContextFactory<PointOfSaleDbContext>>();
            if (posFactory is not null)
            {
                await using (PointOfSaleDbContext pos = await posFactory.CreateDbContextAsync(cancellationToken))
                {
                    // The bank head code set here matches the one the day-end settings use above,
                    // so Point Of Sale's UPI and card takings post to the same account.
                    PosSettings settings = await PosBooks.SettingsAsync(pos, cancellationToken);
                    settings.BankHeadCode = "1201";
                    await PosBooks.SaveSettingsAsync(pos, settings, cancellationToken);
                }
                // Only the first five refusals are logged. The count in the summary line gives the
                // full number.
                PosSyncResult result = await posBooks.PostPendingAsync(User, cancellationToken);
                logger.LogInformation("Point Of Sale demo posted to the books: {Posted} vouchers, {Problems} refused.",
                    result.Posted.Count, result.Problems.Count);
                foreach (string problem in result.Problems.Take(5))
                {
                    logger.LogWarning("Point Of Sale demo posting: {Problem}", problem);
                }
            }
        }

        // Education's own books, as with Point Of Sale above: its settings
        // name the bank account its UPI and card fees go to, and its fee
        // collections become receipt vouchers.
        IDbContextFactory<EducationDbContext>? eduDb = services.GetService<IDbContextFactory<EducationDbContext>>();
        if (eduDb is not null)
        {
            // The feature is looked up again because it is only reached here once the shared
            // services above are present.
            eduFeature = services.GetService<EducationFeature>();
            if (eduFeature is not null && eduFeature.Enabled)
            {
                Best.EducationStaff.EduStaffLink? staffLink = services.GetService<Best.EducationStaff.EduStaffLink>();
                if (staffLink is not null)
                {
                    List<int> staffIds;
                    await using (EducationDbContext edu = await eduDb.CreateDbContextAsync(cancellationToken))
                    {
                        // Only teachers with no employee yet are linked, in id order, so a rerun
                        // skips those already linked.
                        staffIds = await edu.Teachers.Where(t => t.EmployeeId == null).OrderBy(t => t.Id).Select(t => t.Id).ToListAsync(cancellationToken);
                    }
                    foreach (int teacherId in staffIds)
                    {
                        // Teachers are linked to employees before fee posting, so Education's
                        // staff appear in the human resource data as of today.
                        await staffLink.EnsureEmployeeAsync(teacherId, User, plan.Today, cancellationToken);
                    }
                }

                Best.EducationAccounting.EduAccountingService? eduBooks = services.GetService<Best.EducationAccounting.EduAccountingService>();
                if (eduBooks is not null)
                {
                    await using (EducationDbContext edu = await eduDb.CreateDbContextAsync(cancellationToken))
                    {
                        EduSettings settings = await FeeRules.SettingsAsync(edu, cancellationToken);
                        settings.BankHeadCode = "1201";
                        await FeeRules.SaveSettingsAsync(edu, settings, cancellationToken);
                    }
                    EduSyncResult result = await eduBooks.PostPendingAsync(User, cancellationToken);
                    logger.LogInformation("Education demo posted to the books: {Posted} vouchers, {Problems} refused.",
                        result.Posted.Count, result.Problems.Count);
                    foreach (string problem in result.Problems.Take(5))
                    {
                        logger.LogWarning("Education demo posting: {Problem}", problem);
                    }
                }
            }
        }

        // Budgets, after the postings so the comparison reads against real
        // figures - last year's actuals, nudged.
        await SeedBudgetsAsync(yearContext, year, plan.Today, cancellationToken);

        // Every module the demo switched on needs people who can reach its
        // screens: the Super Administrator deliberately has no access to any
        // page, so without this a logged-in client would see nothing.
        await OpenAllModulesAsync(cancellationToken);

        logger.LogInformation("Demo data seeded: {Days} days posted to the books, the last days left to post.", posted);
        return true;
    }

    private static async Task SeedBudgetsAsync(IFinancialYearContext yearContext, FinancialYear year, DateTime today,
        CancellationToken cancellationToken)
    {
        await using AccountingDbContext acct = await yearContext.CreateDbContextForAsync(year, cancellationToken);
        // Any existing budget line means this year was already budgeted, so a second run adds
        // nothing.
        if (await acct.BudgetLines.AnyAsync(cancellationToken)) return;

        FiscalYearInfo? book = await acct.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        // Actuals are read from the books' own fiscal start when the year database records one,
        // and from the financial year's start otherwise, up to today.
        List<ModuleAccountRow> rows = await Budgets.ModuleAccountsAsync(acct, book?.StartDate ?? year.StartDate, today, cancellationToken);

        // A target and an allocation per income and expense head, scaled by
        // a rotating factor - so vs-actual reads as a healthy mix of under
        // and over rather than all of one.
        Dictionary<string, (decimal Actual, AccountType Type)> used = rows
            .GroupBy(a => a.Code)
            .ToDictionary(g => g.Key, g => (g.Sum(a => a.Amount), g.First().Type));

        Dictionary<string, AccountHead> heads = await acct.AccountHeads.AsNoTracking()
            .ToDictionaryAsync(h => h.Code, cancellationToken);

        // A varied spread - some under, some over - and a floor of 1000,
        // so nothing is set to zero.
        decimal[] expenseFactors = { 2.2m, 1.25m, 0.8m };
        decimal[] incomeFactors = { 1.3m, 2.4m, 0.9m };
        int expenses = 0, incomes = 0;
        // Only heads with at least 1000 of actual movement count, and of those only the nine
        // largest by amount get a budget line, so small or empty heads are never budgeted.
        foreach ((string code, (decimal actual, AccountType type)) in used.Where(u => u.Value.Actual >= 1000m).OrderByDescending(u => u.Value.Actual).Take(9))
        {
            if (!heads.TryGetValue(code, out AccountHead? head)) continue;
            bool isIncome = type == AccountType.Income;
            // Income and expense keep separate counters, so each kind cycles through its own three
            // factors in order of size: the largest expense gets 2.2, the next 1.25, the next 0.8,
            // then 2.2 again.
            decimal factor = isIncome ? incomeFactors[incomes++ % 3] : expenseFactors[expenses++ % 3];
            // The amount is actual times factor, rounded to the nearest thousand and never below
            // 1000. For example, an expense of 48,300 at 1.25 gives 60,375, which becomes 60,000.
            BudgetLine line = new() { AccountHeadId = head.Id, Amount = Math.Max(1000m, Math.Round(actual * factor / 1000m, 0) * 1000m), CreatedUtc = DateTime.UtcNow, CreatedBy = User, Notes = isIncome ? "Target for the year." : "Allocated for the year." };
            // Each line takes its serial number and is saved before the next one is built, so
            // every later NextAsync call sees the lines already stored.
            line.SerialNumber = await SerialNumbers.NextAsync(acct, "Budget", "BG");
            acct.BudgetLines.Add(line);
            await acct.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Grants every page of every licensed module to every role, via the
    /// switches the client would otherwise flip themselves on the Access
    /// control page. Without it the demo's administrator - no matter which
    /// module they are looking at - finds no menu item and an empty search,
    /// because the permission check, by design, allows the
    /// Super Administrator nothing at all.
    /// </summary>
    private async Task OpenAllModulesAsync(CancellationToken cancellationToken)
    {
        PageAccessService? access = services.GetService<PageAccessService>();
        if (access is null) return;
        ModuleRegistry? registry = services.GetService<ModuleRegistry>();
        if (registry is null) return;

        // The access table is loaded before RoleAllows is asked, so existing grants are seen and
        // not written twice.
        await access.EnsureLoadedAsync();
        // Super Administrator is left out because the permission check grants that role nothing,
        // and switching pages on for it would have no effect.
        List<string> roles = AppRoles.All.Where(r => !string.Equals(r, "SuperAdmin", StringComparison.OrdinalIgnoreCase)).ToList();

        // Locked pages keep their fixed access and are never switched here.
        foreach ((_, ModulePage page) in registry.AllPages().Where(p => !p.Item2.Locked))
        {
            foreach (string role in roles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only missing grants are written, so a rerun changes nothing already allowed.
                if (!access.RoleAllows(role, page))
                {
                    await access.SetAsync(page, role, true);
                }
            }
        }
    }

    /// <summary>
    /// This rounds to the nearest multiple of step. For example, value 1,234 with step 100 gives
    /// 1,200.
    /// </summary>
    private static decimal Nearest(decimal value, decimal step) => Math.Round(value / step, 0) * step;
}
