using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Demo;

/// <summary>
/// Demonstration data for HR Hub — a broad, plausible, tidy office scenario.
/// Every person, salary, account and movement is invented.
/// </summary>
public sealed partial class DemoDataSeeder
{
    private IDbContextFactory<HumanResourceDbContext> hrFactory => services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();

    public async Task SeedAsync(
        IReadOnlyList<Employee> employees, DemoCalendar plan)
    {
        // The context is disposed at the end of the method. Everything is written by the two
        // SaveChangesAsync calls, so a failure before the first one leaves nothing saved.
        await using HumanResourceDbContext context = await hrFactory.CreateDbContextAsync();

        // One timestamp is captured here and reused, so every record in this run carries the same
        // CreatedUtc.
        DateTime now = DateTime.UtcNow;

        Employee EmployeeNamed(string name) => employees.First(e => e.Name == name);

        // An asset handed to an employee the given number of days ago, numbered and saved with the rest.
        async Task<EmployeeAsset> IssueAssetAsync(string name, AssetType type, string description, string identifier, int daysAgo, decimal value)
        {
            var asset = new EmployeeAsset
            {
                EmployeeId = EmployeeNamed(name).Id,
                AssetType = type,
                Description = description,
                Identifier = identifier,
                IssuedOn = plan.Today.AddDays(-daysAgo),
                Value = value,
                SerialNumber = await SerialNumbers.NextAsync(context, HumanResourceSerials.AssetKey, HumanResourceSerials.AssetPrefix),
                CreatedUtc = now,
                CreatedBy = User
            };
            context.EmployeeAssets.Add(asset);
            return asset;
        }

        // A monthly pay head by name, made when missing, for everyone or for the employees named.
        async Task EnsurePayHeadAsync(string name, PayHeadKind kind, decimal amount, bool appliesToAll, params string[] names)
        {
            PayHead? head = await context.PayHeads.Include(h => h.Employees).FirstOrDefaultAsync(h => h.Name == name);
            if (head is null)
            {
                head = new PayHead
                {
                    Name = name,
                    SerialNumber = await SerialNumbers.NextAsync(context, "PayHead", "PH"),
                    CreatedUtc = now,
                    CreatedBy = User
                };
                context.PayHeads.Add(head);
            }
            head.Kind = kind;
            head.Amount = amount;
            head.AppliesToAll = appliesToAll;
            foreach (string person in names)
                if (head.Employees.All(e => e.EmployeeId != EmployeeNamed(person).Id))
                    head.Employees.Add(new EmployeePayHead { EmployeeId = EmployeeNamed(person).Id });
        }

        //----------------------------------
        // Savings withdrawal.
        //----------------------------------
        context.SavingsWithdrawals.Add(new SavingsWithdrawal
        {
            EmployeeId = EmployeeNamed("K. Meena").Id,
            Fund = SavingsFundKind.KittySavings,
            RequestedOn = plan.Today.AddDays(-2),
            Amount = 500m,
            Notes = "School fees.",
            SerialNumber = await SerialNumbers.NextAsync(context, nameof(SavingsWithdrawal), "SW"),
            CreatedUtc = now,
            CreatedBy = User
        });

        //----------------------------------------------------------
        // Tax declarations, in varied states.
        //----------------------------------------------------------
        var fy = TaxEstimator.FinancialYearOf(plan.Today);

        (
            Employee Employee,
            TaxBenefitSection Section,
            string Description,
            decimal Amount,
            TaxDeclarationStatus Status
        )[] taxes =
        [
            (EmployeeNamed("Er. V. Karthikeyan"), TaxBenefitSection.Section80C,
                "Life insurance premium - Demo Life policy", 60_000m, TaxDeclarationStatus.Approved),
            (EmployeeNamed("Er. V. Karthikeyan"), TaxBenefitSection.Section80D,
                "Family medical insurance - Sample Health", 18_000m, TaxDeclarationStatus.Declared),
            (EmployeeNamed("Er. S. Divya"), TaxBenefitSection.HouseRent,
                "Rent paid - Anna Nagar flat", 96_000m, TaxDeclarationStatus.Declared)
        ];

        // Only an approved declaration gets an approved amount, date, approver and remark;
        // submitted ones keep zero and nulls, so the 60,000 premium is the only amount counted as
        // approved.
        foreach (var t in taxes)
            context.TaxDeclarations.Add(new TaxDeclaration
            {
                EmployeeId = t.Employee.Id,
                FinancialYear = fy,
                Section = t.Section,
                Description = t.Description,
                DeclaredAmount = t.Amount,
                Status = t.Status,
                ApprovedAmount = t.Status == TaxDeclarationStatus.Approved
                    ? t.Amount : 0m,
                ApprovedOn = t.Status == TaxDeclarationStatus.Approved
                    ? plan.Today.AddDays(-10) : null,
                ApprovedBy = t.Status == TaxDeclarationStatus.Approved ? User : null,
                Remarks = t.Status == TaxDeclarationStatus.Approved
                    ? "Premium receipt checked." : null,
                SerialNumber = await SerialNumbers.NextAsync(context, nameof(TaxDeclaration), "TX"),
                CreatedUtc = now,
                CreatedBy = User
            });

        //-------------------------------------------------------
        // Employee assets - and one already returned.
        //-------------------------------------------------------
        await IssueAssetAsync("Er. V. Karthikeyan", AssetType.Laptop,
            "Demo Book 14 laptop", "DB14-000123", 400, 62_000m);

        await IssueAssetAsync("Er. S. Divya", AssetType.Laptop,
            "Demo Book 14 laptop", "DB14-000124", 320, 62_000m);

        await IssueAssetAsync("M. Rajendran", AssetType.Mobile,
            "Sample Phone A5", "IMEI 350000000000011", 250, 14_000m);

        await IssueAssetAsync("P. Selvam", AssetType.Bike,
            "Sample 110 cc motorcycle", "TN 01 ZZ 0001", 500, 78_000m);

        // The zero value is deliberate; the SIM is tracked as an asset, not as a cost.
        await IssueAssetAsync("P. Selvam", AssetType.Other,
            "Company SIM", "+91 90000 00001", 500, 0m);  // recorded at zero

        EmployeeAsset c = await IssueAssetAsync("R. Anitha", AssetType.Laptop,
            "Demo Book 13 laptop (old)", "DB13-000045", 700, 48_000m);

        // The returned state is set on the tracked entity after issue, so the final
        // SaveChangesAsync writes it. The recovery of 3,500 stands against an asset recorded at
        // 48,000.
        c.Status = AssetStatus.Returned;
        c.ReturnedOn = plan.Today.AddDays(-35);
        c.ReturnCondition = AssetCondition.Damaged;
        c.ReturnNotes = "Screen cracked.";
        c.RecoveryAmount = 3_500m;

        //-----------------------------------------------------------
        // Allowance claims, against the default pay heads.
        //-----------------------------------------------------------
        await AllowanceClaims.EnsureDefaultsAsync(context, User);

        // Pay heads are keyed by name, so a duplicate name in the table makes ToDictionaryAsync
        // throw, and any claim naming a head missing after the defaults are ensured fails on
        // lookup below.
        var heads = await context.PayHeads.ToDictionaryAsync(h => h.Name);

        // Meena's mobile bill was 649, so the monthly limit of 500 applies.
        heads["Mobile bill"].Amount = 500m;

        // Conveyance at 600 is set up for the three named employees only.
        await EnsurePayHeadAsync("Conveyance", PayHeadKind.MonthlyAllowance, 600m, false,
            "Er. V. Karthikeyan", "Er. S. Divya", "M. Rajendran");


        // A deduction of 50 flagged true, with no employees named.
        await EnsurePayHeadAsync("Staff welfare fund", PayHeadKind.MonthlyDeduction, 50m, true);

        // The first of the current month; stepping back one month from it gives last month's name
        // for the bill descriptions, for example a Today in March gives "February".
        DateTime startOfMonth = new DateTime(plan.Today.Year, plan.Today.Month, 1);
        DateTime lastMonth = startOfMonth.AddMonths(-1);

        (
            string Employee,
            string Head,
            string Description,
            decimal Amount,
            DateTime SubmittedOn,
            ClaimStatus Status,
            string? StatusNote
        )[] claims =
        [
            // Already approved, within the monthly limit.
                ("K. Meena", "Mobile bill",
                    $"Mobile bill for {lastMonth:MMMM}", 649m,
                    plan.Today.AddDays(-2), ClaimStatus.Approved, "Cut to the monthly limit."),

                ("M. Rajendran", "Mobile bill",
                    $"Mobile bill for {lastMonth.AddMonths(-1):MMMM}", 420m,
                    lastMonth.AddDays(23), ClaimStatus.Approved, null),

                // Still waiting.
                ("Er. S. Divya", "Fuel", "Site visits - fuel", 1_850m,
                    plan.Today, ClaimStatus.Submitted, null),

                // A claim for an allowance she is not entitled to - rejected.
                ("R. Anitha", "Internet", "Home broadband", 999m,
                    plan.Today.AddDays(-9), ClaimStatus.Rejected,
                    "Not an allowance she is entitled to.")

        ];

        foreach (var claim in claims)
        {
            // An unknown head name throws KeyNotFoundException here rather than creating a claim
            // with no pay head.
            PayHead head = heads[claim.Head];

            // Each claim takes its own serial number in array order, so reordering the claims
            // renumbers them.
            AllowanceClaim entry = new()
            {
                EmployeeId = EmployeeNamed(claim.Employee).Id,
                PayHeadId = head.Id,
                Description = claim.Description,
                Amount = claim.Amount,
                SubmittedOn = claim.SubmittedOn,
                Status = claim.Status,
                Remarks = claim.StatusNote,

                // Made-up, but readable: a bill number and a date read off it.
                BillNumber = $"B{claim.Amount:0}",
                BillDate = claim.SubmittedOn.AddDays(-5),

                // Filed on or before the 20th, so it falls to this month's packet.
                SalaryMonth = AllowanceClaims.SalaryMonthOf(claim.SubmittedOn, 20),

                SerialNumber = await SerialNumbers.NextAsync(context, nameof(AllowanceClaim), "CL"),
                CreatedUtc = now,
                CreatedBy = User
            };

            // What was actually approved only matters on an approved claim;
            // a rejected or pending one is paid nothing.
            entry.ApprovedAmount = claim.Status == ClaimStatus.Approved
                ? AllowanceClaims.Approvable(claim.Amount, head.Amount, 0m) : 0m;
            // The status note is built after ApprovedAmount is set, because it is read from the
            // finished entry; computed earlier, it would see an approved amount of zero.
            entry.StatusNote = AllowanceClaims.StatusNoteOf(entry, 20);

            context.AllowanceClaims.Add(entry);
        }

        //-------------------------------------------------------
        // Declare festival days before anyone is out on one.
        //-------------------------------------------------------
        //
        // The seeder first simulates who came to work, and a festival day in 
        // its own month is the everyday case - Pongal Day falling in January, 
        // Independence Day in August. Declared after that seeding, every festival-day 
        // worker would read the day as holiday time on their attendance sheet.
        //
        DateTime festivalDay = plan.Today.AddDays(-10);

        // Make sure festivalDay never lands on Sunday
        if (festivalDay.DayOfWeek == DayOfWeek.Sunday)
            festivalDay = plan.Today.AddDays(-11);


        // Keyed by date: one holiday a day, so two names falling together are
        // kept as the one that was entered first.
        (DateTime Date, string Name)[] declared =
        [
            // Recognised festivals first, because a named festival is better than
            // the generic local festival name when different festivals coincide 
            // on the same date.

            (new DateTime(plan.Today.Year,  1, 14), "Pongal"),
            (new DateTime(plan.Today.Year,  1, 26), "Republic Day"),
            (new DateTime(plan.Today.Year,  4, 14), "Tamil New Year"),
            (new DateTime(plan.Today.Year,  5,  1), "May Day"),
            (new DateTime(plan.Today.Year,  8, 15), "Independence Day"),
            (new DateTime(plan.Today.Year, 10,  2), "Gandhi Jayanti"),

            (festivalDay,
                "Local festival day"),

            (new DateTime(plan.Today.Year, 12, 25), "Christmas")
        ];

        // Grouping by date keeps the first entry for each day, so a festival that coincides with
        // the local festival day keeps its own name; reordering the array changes which name
        // survives.
        foreach (var holiday in declared
            .GroupBy(h => h.Date).Select(g => g.First()))
        {
            context.Holidays.Add(new Holiday
            {
                Date = holiday.Date,
                Name = holiday.Name,
                SerialNumber = await SerialNumbers.NextAsync(context, nameof(Holiday), "HD"),
                CreatedUtc = now,
                CreatedBy = User
            });
        }

        //----------------------------------------------------
        // K. Meena takes a day off for working the festival day.
        //-----------------------------------------------------
        DateTime dayOff = plan.Today.AddDays(-4);

        // Make sure the day off never lands on Sunday
        if (dayOff.DayOfWeek == DayOfWeek.Sunday)
            dayOff = plan.Today.AddDays(-5);

        // A one-day leave, with From and To on the same date and Days set to 1, decided the day
        // before it is taken.
        LeaveRequest leave = new()
        {
            EmployeeId = EmployeeNamed("K. Meena").Id,
            LeaveType = LeaveType.CompOff,
            FromDate = dayOff,
            ToDate = dayOff,
            Days = 1m,
            Status = LeaveStatus.Approved,
            Reason = "For working on the local festival day.",
            DecidedOn = dayOff.AddDays(-1),
            DecidedBy = User,
            SerialNumber =
                await SerialNumbers.NextAsync(context, "Leave", "LV"),
            CreatedUtc = now,
            CreatedBy = User
        };

        context.LeaveRequests.Add(leave);
        // SaveChangesAsync runs before ApplyToAttendanceAsync because the leave only has its
        // generated id once it is saved; applying it to attendance first would link the attendance
        // rows to an unsaved request.
        await context.SaveChangesAsync();        // the leave needs its own id below

        // The approved leave is applied to attendance now, so the day off shows on Meena's
        // attendance sheet and is not left as an absence.
        await LeaveRules.ApplyToAttendanceAsync(context, leave, User);

        //-----------------------------------
        // P. Selvam, relieving request.
        //------------------------------------
        context.RelievingRequests.Add(new RelievingRequest
        {
            EmployeeId = EmployeeNamed("P. Selvam").Id,
            RequestedOn = plan.Today.AddDays(-6),
            NoticeDays = 30,
            LastWorkingDay = ExitRules.LastWorkingDay(plan.Today.AddDays(-6), 30),
            Reason = "Moving to his home town.",
            Status = RelievingStatus.Accepted,
            SerialNumber =
                await SerialNumbers.NextAsync(context,
                    nameof(RelievingRequest), "RL"),
            CreatedUtc = now,
            CreatedBy = User
        });

        // This saves everything added after the first save: the relieving request, along with any
        // attendance changes left unsaved by the leave rules.
        await context.SaveChangesAsync();
    }
}
