using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Best.Core.Entry;
using Best.Payroll;
using Contracting.Models;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale;
using PointOfSale.Data;

namespace Best.Demo;

/// <summary>Stage 1: the staff, their leave, rosters, attendance, savings, pay documents and a payslip.</summary>
public sealed partial class DemoDataSeeder
{
    /// <summary>The staff and their attendance, plus an advance salary and the paid months' payroll.</summary>
    async Task SeedHumanResourceAsync(IDbContextFactory<HumanResourceDbContext> hrFactory,
        IDbContextFactory<Contracting.Data.ContractingDbContext> contractingFactory, DemoCalendar plan, Random rng, CancellationToken cancellationToken)
    {
        // Each record is numbered and saved on its own, through the module's counters.
        async Task<T> CreateAsync<T>(T entity, string key, string prefix, Action<T, string> setSerial) where T : class
        {
            await hrFactory.AddAsync(entity, key, prefix, setSerial, cancellationToken: cancellationToken);
            return entity;
        }

        // The departments: the office, and the site.
        var office = await CreateAsync(new Department { Code = "OFF", Name = "Office" }, "Department", "D", (Department d, string s) => d.SerialNumber = s);

        var site = await CreateAsync(new Department { Code = "SITE", Name = "Site supervision" }, "Department", "D", (Department d, string s) => d.SerialNumber = s);

        // The staff. The driver and the store keeper are on the daily wage basis, everyone else is paid monthly.
        List<Employee> employees = [];

        (string Name, string Designation, Department Where, PayPeriod Basis, decimal WageRate)[] roster =
        [
            ("Er. V. Karthikeyan", "Site Engineer", site, PayPeriod.Monthly, 38_000m),
            ("Er. S. Divya", "Site Engineer", site, PayPeriod.Monthly, 34_000m),
            ("M. Rajendran", "Supervisor", site, PayPeriod.Monthly, 24_000m),
            ("P. Selvam", "Driver", site, PayPeriod.Daily, 850m),
            ("R. Anitha", "Accountant", office, PayPeriod.Monthly, 26_000m),
            ("K. Meena", "Office Assistant", office, PayPeriod.Monthly, 15_000m),
            ("G. Balu", "Store Keeper", site, PayPeriod.Daily, 700m),
        ];

        foreach ((string name, string role, Department where, PayPeriod basis, decimal rate) in roster)
        {
            var person = await CreateAsync(new Employee
            {
                Name = name,
                Designation = role,
                DepartmentId = where.Id,
                PayPeriod = basis,
                PayRate = rate,

                // They joined a few years back - staff are kept, not rotated.
                JoinedDate = plan.YearStart.AddYears(-rng.Next(1, 5)),
                Phone = $"+91 98765 4322{employees.Count}",
                EmploymentType = EmploymentType.RegularEmployee,

                // The monthly staff are on the provident fund.
                PfApplicable = basis == PayPeriod.Monthly,
                Uan = basis == PayPeriod.Monthly ? $"10002026{employees.Count + 1:0000}" : null,
                PfNumber = basis == PayPeriod.Monthly ? $"TN/DEMO/{employees.Count + 1:000}" : null,

                // The insurance scheme applies to the waged staff and those whose wage sits under the ceiling.
                EsiApplicable = basis == PayPeriod.Daily || rate <= 21_000,
                EsiNumber = basis == PayPeriod.Daily || rate <= 21_000 ? $"510000{employees.Count + 1:0000}" : null,
                FestivalFundAmount = 200m,

                // Three of the staff pay into an in-house savings club.
                KittySavingsAmount = name switch { "R. Anitha" => 1000m, "K. Meena" => 500m, "G. Balu" => 300m, _ => 0m },

                TaxRegime = TaxRegime.New,
            }, "Employee", "E", (Employee e, string s) => e.SerialNumber = s);

            employees.Add(person);
        }

        // The active projects, which the site staff's attendance is booked against.
        var site2 = await contractingFactory.CreateDbContextAsync(cancellationToken);
        List<int> activeProjects;
        try
        {
            // Ordering by Id keeps the project list in a fixed order from one seeding to the next.
            activeProjects = await site2.Projects.Where(p => p.Status == ProjectStatus.Active).OrderBy(p => p.Id)
                .Select(p => p.Id).ToListAsync(cancellationToken);
        }
        finally
        {
            // The contracting context is disposed in finally so the connection is released even
            // when the query throws.
            await site2.DisposeAsync();
        }

        // The site staff are picked out here, by department, ahead of the attendance loop.
        List<Employee> siteStaff = employees.Where(e => e.DepartmentId == site.Id).ToList();

        // The site staff's days are booked against the active projects in turn; the office's against none.
        int? SiteFor(Employee person) => person.DepartmentId == site.Id && activeProjects.Count > 0
            ? activeProjects[siteStaff.IndexOf(person) % activeProjects.Count]
            : null;

        // The two months before this one are the paid history.
        DateTime thisMonth = new(plan.Today.Year, plan.Today.Month, 1);
        // Only the months the calendar counts as paid history are kept, so this list may hold two,
        // one or no months, and the pay runs below follow it.
        List<DateTime> workedMonths = new[] { thisMonth.AddMonths(-2), thisMonth.AddMonths(-1) }
            .Where(plan.InPaidHistory).ToList();

        // Attendance runs from the first paid month, or from the start of the year when there is none.
        DateTime firstOpenMonth = workedMonths.Count > 0 ? workedMonths[0] : plan.YearStart;

        // Every day from the first paid month through the calendar's last day gets a row, so a
        // month with no paid history still starts attendance at the year start rather than leaving
        // the year empty.
        for (DateTime day = firstOpenMonth; day <= plan.LastDay; day = day.AddDays(1))
        {
            // Sunday gets no attendance row at all, rather than an absent one, so it never counts
            // against anyone.
            if (day.DayOfWeek == DayOfWeek.Sunday)
            {
                continue; // the weekly off
            }

            foreach (Employee person in employees)
            {
                // One draw in 0..29 settles both the status and the overtime: 0 is absent and 1 a
                // half day, so roughly one day in fifteen is not a full day.
                int dice = rng.Next(0, 30);

                Attendance row = new()
                {
                    EmployeeId = person.Id,
                    Date = day,
                    ProjectId = SiteFor(person),
                    Status = dice switch { 0 => AttendanceStatus.Absent, 1 => AttendanceStatus.HalfDay, _ => AttendanceStatus.Present },
                };

                // When someone was at the site they sometimes stayed for the evening pour - two or three hours'
                // overtime.
                if (row.Status == AttendanceStatus.Present && person.DepartmentId == site.Id && dice % 9 == 4)
                {
                    // Overtime is only given when dice % 9 == 4, i.e. dice 4, 13 or 22; 4 and 22
                    // give two hours and 13 gives three.
                    row.OvertimeHours = 2 + dice % 2;
                    row.Note = "Stayed for the concrete pour.";
                }

                // The session fields follow the day status.
                row.SyncSessions();

                // Each row is created as soon as it is built, so the serial numbers follow the
                // order of day, then employee.
                await CreateAsync(row, "Attendance", "AT", (Attendance a, string s) => a.SerialNumber = s);
            }
        }

        // Leave.
        await SeedLeaveAsync(hrFactory, plan, employees, firstOpenMonth);

        // Rosters.
        await SeedRostersAsync(hrFactory, plan, employees, office);

        // Savings, and the year's tax declarations.
        await SeedAsync(employees, plan);

        // The staff's documents and identity cards.
        await SeedDocumentsAndCardsAsync(hrFactory, plan, employees);

        // Training and development for the site and office staff.
        await SeedStaffDevelopmentAsync(hrFactory, plan.Today, employees, site, office);

        // An advance salary paid to Balu five days ago, to be recovered from this month's pay.
        Employee balu = employees.First(e => e.Name == "G. Balu");
        // The advance belongs to the current month, which has no pay run here, so it stays open
        // for that month's payroll to recover.
        DateTime open = new(plan.Today.Year, plan.Today.Month, 1);

        await CreateAsync(new SalaryPayment
        {
            EmployeeId = balu.Id,
            Kind = SalaryPaymentKind.Advance,
            Amount = 2000,
            PaymentMethod = SalaryPaymentMethod.Cashier,
            PaidDate = plan.Ago(5),
            PeriodStart = open,
            PeriodEnd = open.AddMonths(1).AddDays(-1),
            Note = "Advance - to be recovered from this month's pay.",
        }, "SalaryPayment", "SP", (SalaryPayment p, string s) => p.SerialNumber = s);

        // The statutory rules get the professional tax slabs when none are configured yet.
        await using (var hrSetup = await hrFactory.CreateDbContextAsync(cancellationToken))
        {
            StatutorySettings settings = await StatutoryRules.GetAsync(hrSetup, cancellationToken);

            // Slabs already configured are left alone; they are only written when the list is
            // empty, so a second run does not overwrite them.
            if (settings.ProfessionalTaxSlabs.Count == 0)
            {
                settings.ProfessionalTaxSlabs = new List<ProfessionalTaxSlab>(3)
                {
                    new() { FromGross = 12_001m, MonthlyTax = 100m },
                    new() { FromGross = 20_001m, MonthlyTax = 150m },
                    new() { FromGross = 30_001m, MonthlyTax = 200m },
                };

                // The save goes through the statutory rules with the user and a UTC time stamp
                // rather than straight onto the context.
                await StatutoryRules.SaveAsync(hrSetup, settings, User, DateTime.UtcNow, cancellationToken);
            }
        }

        // The staff are linked to the shop module when it is on, then the pay runs follow.
        if (services.GetService<PointOfSaleFeature>() is { Enabled: true } &&
            services.GetService<IDbContextFactory<PointOfSaleDbContext>>() is { } pos)
        {
            // Linking happens only when the shop feature is registered and enabled and its context
            // factory is available; otherwise the staff simply stay unlinked.
            await PointOfSaleDemoSeeder.LinkStaffAsync(pos, employees.Select(e => (e.Id, e.Name)).ToList(), plan.Today, User);
        }

        PayrollService payroll = services.GetRequiredService<PayrollService>();

        // Each paid month is run, finalised and posted, and its net pay paid out.
        foreach (DateTime period in workedMonths)
        {
            // The run covers the whole calendar month, from the 1st to the day before the next
            // month's 1st.
            PayrollRun run = await payroll.CreateRunAsync(
                period, period.AddMonths(1).AddDays(-1), 6, false,
                $"{period:MMMM yyyy} salaries", User, true, cancellationToken);

            // A run is finalised before it is posted and before any payment is made against its
            // lines.
            await payroll.FinaliseAsync(run.Id, User, cancellationToken);

            PayrollAccountingService? accounting = services.GetService<PayrollAccountingService>();
            // Posting to the accounts is skipped when no accounting service is registered; the run
            // is still finalised and paid.
            if (accounting is not null) await accounting.PostAsync(run.Id, User, cancellationToken);

            List<PayrollLine> lines;
            string reference;
            await using (HumanResourceDbContext db6 = await hrFactory.CreateDbContextAsync(cancellationToken))
            {
                // The lines and the run's serial number are read back on a fresh context, after
                // finalising has saved them.
                lines = await db6.PayrollLines.Where(l => l.PayrollRunId == run.Id).ToListAsync(cancellationToken);
                PayrollRun saved = await db6.PayrollRuns.FirstAsync(r => r.Id == run.Id, cancellationToken);
                // A run with no serial number yet gives an empty reference instead of a null one.
                reference = saved.SerialNumber ?? string.Empty;
            }

            // Net pay is handed over early in the following month.
            DateTime paid = plan.Clamp(period.AddMonths(1).AddDays(4));

            // Lines with no net pay, or a negative one, get no payment row.
            foreach (PayrollLine line in lines.Where(l => l.NetPay > 0))
            {
                await CreateAsync(new SalaryPayment
                {
                    EmployeeId = line.EmployeeId,
                    Kind = SalaryPaymentKind.Salary,
                    Amount = line.NetPay,
                    PaidDate = paid,
                    PaymentMethod = line.PayPeriod == PayPeriod.Monthly ? SalaryPaymentMethod.BankTransfer : SalaryPaymentMethod.Cashier,
                    PeriodStart = period,
                    PeriodEnd = period.AddMonths(1).AddDays(-1),
                    Reference = reference,
                    Note = $"{period:MMMM yyyy} net pay",
                }, "SalaryPayment", "SP", (SalaryPayment p, string s) => p.SerialNumber = s);
            }
        }
    }

    /// <summary>Training and development: the site engineers learn under the site supervisor, the office
    /// assistant under the accountant.</summary>
    private static async Task SeedStaffDevelopmentAsync(IDbContextFactory<HumanResourceDbContext> hrFactory, DateTime today,
        List<Employee> employees, Department site, Department office)
    {
        Employee supervisor = employees.First(e => e.DepartmentId == site.Id && e.Designation == "Supervisor");
        Employee accountant = employees.First(e => e.DepartmentId == office.Id && e.Designation == "Accountant");
        foreach (Employee person in employees.Where(e => e.Designation is "Site Engineer" or "Office Assistant"))
            await hrFactory.AddAsync(new Trainee
            {
                EmployeeId = person.Id,
                SupervisorId = person.DepartmentId == site.Id ? supervisor.Id : accountant.Id,
                CreatedUtc = today.ToUniversalTime(),
                CreatedBy = User,
            }, DevelopmentSerials.TraineeKey, DevelopmentSerials.TraineePrefix, (t, serial) => t.SerialNumber = serial);
    }
}
