/*
 * Tests the monthly payroll. It covers creating and generating a run, PF, ESI and professional tax
 * on each line, adjustments, finalising, and the statutory files made from a finalised run. It
 * also covers festival-fund savings paid back through a later run, allowance claims reimbursed
 * with salary, and regeneration after an employee is relieved. xUnit builds a new PayrollTests for
 * every test, and InitializeAsync seeds a new HrDatabase with the Operations department, Asha at
 * 20,000 and Ravi at 30,000 under PF and ESI, and two professional tax slabs. LineAsync reloads
 * the whole run on each call, so it always reads saved figures.
 */
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Tests;

public class PayrollTests : IAsyncLifetime
{
    private readonly HrDatabase hr = new();
    private static readonly DateTime April = new(2025, 4, 1);
    /// <summary>
    /// These are set in InitializeAsync, which xUnit runs before each test, so no test reads them
    /// while null.
    /// </summary>
    private Employee asha = null!, ravi = null!;

    public async Task InitializeAsync()
    {
        await hr.InitializeAsync();
        var ops = await hr.DepartmentAsync("OPS", "Operations");
        asha = await hr.EmployeeAsync("Asha", 20000m, ops, e =>
        {
            // Only Asha has a UAN, an ESI number and a 500 festival fund deduction, and the file
            // and savings checks rely on Ravi having none.
            e.PfApplicable = true; e.EsiApplicable = true; e.Uan = "100200300400"; e.EsiNumber = "1234567890";
            e.FestivalFundAmount = 500m;
        });
        ravi = await hr.EmployeeAsync("Ravi", 30000m, ops, e => { e.PfApplicable = true; e.EsiApplicable = true; });
        await using var context = hr.Context();
        var settings = await StatutoryRules.GetAsync(context);
        // Gross from 12,001 pays 100 a month and gross from 20,001 pays 150, so Asha's 20,000 pays
        // 100 and 21,000 pays 150.
        settings.ProfessionalTaxSlabs = [new() { FromGross = 12001m, MonthlyTax = 100m }, new() { FromGross = 20001m, MonthlyTax = 150m }];
        await StatutoryRules.SaveAsync(context, settings, "hr", DateTime.UtcNow);
    }

    public Task DisposeAsync() => hr.DisposeAsync();

    private PayrollService Payroll => hr.Get<PayrollService>();

    /// <summary>
    /// Throws when the run is missing or the employee does not have exactly one line in it.
    /// </summary>
    private async Task<PayrollLine> LineAsync(int runId, Employee employee) =>
        (await Payroll.LoadAsync(runId))!.Lines.Single(l => l.EmployeeId == employee.Id);

    [Fact]
    public async Task A_run_is_created_generated_adjusted_and_finalised_with_PF_ESI_and_PT()
    {
        // Creating a run generates its lines at once, so Asha's line can be read with no
        // GenerateAsync call.
        var run = await Payroll.CreateRunAsync(April, new DateTime(2025, 4, 30), userName: "hr");
        Assert.Equal("PR0001", run.SerialNumber);

        var line = await LineAsync(run.Id, asha);
        // PF on the basic held to the 15,000 ceiling, ESI on the whole gross, PT from its slab.
        Assert.Equal((15000m, 1800m, 1800m), (line.PfWages, line.PfEmployee, line.PfEmployer));
        // On Asha's 20,000 gross, ESI takes 150 and 650, which are 0.75% and 3.25%. PF takes 1,800
        // on 15,000 from each side.
        Assert.Equal((20000m, 150m, 650m), (line.EsiWages, line.EsiEmployee, line.EsiEmployer));
        Assert.Equal(100m, line.ProfessionalTax);
        // Net pay takes PF, ESI, PT and the 500 festival fund out of the gross, which gives
        // 17,450.
        Assert.Equal(20000m - 1800m - 150m - 100m - 500m, line.NetPay);
        // Over the ESI wage limit the line is not covered at all.
        Assert.Equal(0m, (await LineAsync(run.Id, ravi)).EsiEmployee);

        // A 1,000 earning raises Asha's gross to 21,000, and the line is recomputed when the
        // earning is saved.
        await Payroll.AddAdjustmentAsync(line.Id, PayrollAdjustmentKind.Earning, "Holiday overtime", 1000m, "hr");
        line = await LineAsync(run.Id, asha);
        // The statutory figures follow the new gross at once: ESI rounds up, PT moves a slab.
        Assert.Equal((158m, 683m, 150m), (line.EsiEmployee, line.EsiEmployer, line.ProfessionalTax));
        // At 21,000, 0.75% is 157.5 and 3.25% is 682.5, rounded up to 158 and 683. PT moves to the
        // 150 slab and PF is unchanged, so net pay is 18,392.
        Assert.Equal(21000m - 1800m - 158m - 150m - 500m, line.NetPay);

        var finalised = await Payroll.FinaliseAsync(run.Id, "hr");
        Assert.True(finalised.IsFinalised);
        var totals = await Payroll.DepartmentTotalsAsync(run.Id);
        // Department gross is Asha's 21,000 plus Ravi's 30,000.
        Assert.Equal(("Operations", 2, 51000m), (totals.Single().DepartmentName, totals[0].Employees, totals[0].Gross));

        await using var context = hr.Context();
        var ecr = await StatutoryFiles.PfEcrAsync(context, run.Id);
        Assert.Equal("PF_ECR_202504.txt", ecr.FileName);
        // The ECR holds Asha's line alone, and its 1,250 and 550 together make up the 1,800
        // employer share.
        Assert.Equal("100200300400#~#Asha#~#21000#~#15000#~#15000#~#15000#~#1800#~#1250#~#550#~#0#~#0", ecr.Text);
        // Ravi has no UAN, so he is left out of the file and named in the UAN warning.
        Assert.Equal("Left out of the file - no UAN: Ravi", ecr.Warning("UAN"));
        var esi = await StatutoryFiles.EsiAsync(context, run.Id);
        // The ESI file ends with Asha's line, which carries her ESI number, her name and the
        // 21,000 gross.
        Assert.EndsWith("\r\n1234567890,Asha,0,21000,,", esi.Text);
        // Asha's PF total in the statement is 3,600, her 1,800 plus the employer's 1,800.
        Assert.Single(await StatutoryRules.StatementAsync(context, run.Id), r => r.EmployeeCode == asha.SerialNumber && r.PfTotal == 3600m);
    }

    [Fact]
    public async Task A_month_runs_once_a_finalised_run_is_locked_and_files_wait_for_it()
    {
        var run = await Payroll.CreateRunAsync(April, April.AddDays(29));
        await using var context = hr.Context();

        // A second run over April is refused while one exists, and no PF ECR is made until the run
        // is finalised.
        await Assert.ThrowsAsync<PayrollException>(() => Payroll.CreateRunAsync(April.AddDays(10), April.AddDays(29)));
        await Assert.ThrowsAsync<PayrollException>(() => StatutoryFiles.PfEcrAsync(context, run.Id));

        // A deduction that takes the net pay below zero stops the run being finalised.
        var line = await LineAsync(run.Id, asha);
        // A 25,000 advance is more than Asha's 17,450 net pay, and removing it lets the run
        // finalise.
        var advance = await Payroll.AddAdjustmentAsync(line.Id, PayrollAdjustmentKind.Deduction, "Advance", 25000m);
        await Assert.ThrowsAsync<PayrollException>(() => Payroll.FinaliseAsync(run.Id));
        await Payroll.RemoveAdjustmentAsync(advance.Id);

        await Payroll.FinaliseAsync(run.Id);
        // A finalised run accepts neither new adjustments nor regeneration.
        await Assert.ThrowsAsync<PayrollException>(() => Payroll.AddAdjustmentAsync(line.Id, PayrollAdjustmentKind.Earning, "Bonus", 10m));
        await Assert.ThrowsAsync<PayrollException>(() => Payroll.GenerateAsync(run.Id));
    }

    [Fact]
    public async Task Savings_collected_by_finalised_runs_are_paid_back_on_request_with_the_next_run()
    {
        // April is finalised straight away, so the 500 festival fund it deducts counts as held.
        await Payroll.FinaliseAsync((await Payroll.CreateRunAsync(April, April.AddDays(29))).Id);
        var request = new SavingsWithdrawal { EmployeeId = asha.Id, Fund = SavingsFundKind.FestivalFund, FullBalance = true, RequestedOn = April.AddDays(40) };
        await using (var context = hr.Context())
        {
            Assert.Equal(500m, await SavingsFunds.HeldAsync(context, asha.Id, SavingsFundKind.FestivalFund));
            // More than is held is refused; nothing held at all is refused too.
            Assert.NotEmpty(await SavingsFunds.RequestProblemsAsync(context, new SavingsWithdrawal { EmployeeId = asha.Id, Fund = SavingsFundKind.FestivalFund, Amount = 600m }));
            Assert.NotEmpty(await SavingsFunds.RequestProblemsAsync(context, new SavingsWithdrawal { EmployeeId = ravi.Id, Fund = SavingsFundKind.KittySavings, Amount = 1m }));
            // The full-balance request is accepted with no Amount set, because 500 is held.
            Assert.Empty(await SavingsFunds.RequestProblemsAsync(context, request));
        }
        await hr.AddAsync(request, HumanResourceSerials.SavingsWithdrawalKey, HumanResourceSerials.SavingsWithdrawalPrefix);

        // The May run pays the request on Asha's line. The 500 payout is added to a net that still
        // deducts this month's 500, giving 17,950.
        var may = await Payroll.CreateRunAsync(April.AddMonths(1), April.AddMonths(1).AddDays(30));
        var line = await LineAsync(may.Id, asha);
        Assert.Equal(500m, line.FestivalFundPayout);
        Assert.Equal(20000m - 1800m - 150m - 100m - 500m + 500m, line.NetPay);
        await Payroll.FinaliseAsync(may.Id);

        await using (var context = hr.Context())
        {
            var paid = await context.SavingsWithdrawals.SingleAsync();
            // Finalising May marks the request Paid for 500 and records the May run's serial.
            Assert.Equal((SavingsWithdrawalStatus.Paid, 500m, may.SerialNumber), (paid.Status, paid.PaidAmount, paid.PayrollRunNumber));
            var balance = (await SavingsFunds.BalancesAsync(context)).Single(b => b.EmployeeId == asha.Id);
            // Collected is April's and May's 500 each, 1,000 in all, and the 500 paid out leaves
            // 500 held.
            Assert.Equal((1000m, 500m, 500m), (balance.Collected, balance.PaidOut, balance.Balance));
            // A payout batch cannot pay out more than the fund holds.
            Assert.NotNull(await SavingsFunds.PayoutProblemAsync(context, new SalaryPayment { EmployeeId = asha.Id, Kind = SalaryPaymentKind.FestivalFundPayout, Amount = 501m }));
        }
    }

    [Fact]
    public async Task An_approved_claim_is_reimbursed_with_its_salary_month_and_marked_paid()
    {
        PayHead mobile;
        await using (var context = hr.Context())
        {
            // EnsureDefaultsAsync adds the default pay heads, among them Mobile bill, which the
            // claim is made against.
            await AllowanceClaims.EnsureDefaultsAsync(context, "hr");
            mobile = await context.PayHeads.SingleAsync(h => h.Name == "Mobile bill");
        }
        var claim = new AllowanceClaim
        {
            EmployeeId = ravi.Id, PayHeadId = mobile.Id, Description = "March bill", Amount = 800m, ApprovedAmount = 700m,
            SubmittedOn = new DateTime(2025, 3, 25), Status = ClaimStatus.Approved, StoredFileName = "bill.pdf"
        };
        // Submitted after the 20th, the claim goes with April's salary.
        claim.SalaryMonth = AllowanceClaims.SalaryMonthOf(claim.SubmittedOn, 20);
        // 25 March falls after the 20th, so SalaryMonthOf moves the claim to 1 April, the month of
        // the run below.
        Assert.Equal(April, claim.SalaryMonth);
        // The same claim passes Problems when given 0 and 0, and fails when given 1000 and 500.
        Assert.Empty(AllowanceClaims.Problems(claim, mobile.Name, 0m, 0m, claim.HasBill));
        Assert.NotEmpty(AllowanceClaims.Problems(claim, mobile.Name, 1000m, 500m, claim.HasBill));
        await hr.AddAsync(claim, HumanResourceSerials.ClaimKey, HumanResourceSerials.ClaimPrefix);

        var run = await Payroll.CreateRunAsync(April, April.AddDays(29));
        // The run pays the approved 700, not the 800 claimed, as a reimbursement on Ravi's line.
        Assert.Equal(700m, (await LineAsync(run.Id, ravi)).Reimbursements);
        await Payroll.FinaliseAsync(run.Id);

        await using var check = hr.Context();
        var paid = await check.AllowanceClaims.SingleAsync();
        // Finalising marks the claim Paid and records the run's serial on it.
        Assert.Equal((ClaimStatus.Paid, run.SerialNumber), (paid.Status, paid.PayrollRunNumber));
    }

    [Fact]
    public async Task A_regenerate_drops_the_line_of_someone_relieved_before_the_period_with_its_standing_allowance()
    {
        // A monthly allowance that applies to all adds an adjustment tied to its pay head on every
        // line of a new run.
        await hr.AddAsync(new PayHead { Name = "Conveyance", Kind = PayHeadKind.MonthlyAllowance, Amount = 1000m, AppliesToAll = true },
            HumanResourceSerials.PayHeadKey, HumanResourceSerials.PayHeadPrefix);
        var run = await Payroll.CreateRunAsync(April, April.AddDays(29));
        Assert.Contains((await LineAsync(run.Id, ravi)).Adjustments, a => a.PayHeadId != null);

        await using (var context = hr.Context())
        {
            var relieved = await context.Employees.SingleAsync(e => e.Id == ravi.Id);
            // Ravi is relieved the day before the run's period starts and made inactive.
            relieved.RelievedDate = April.AddDays(-1);
            relieved.IsActive = false;
            await context.SaveChangesAsync();
        }
        // Regenerating rebuilds the lines, and Ravi's line goes away along with its Conveyance
        // adjustment, leaving only Asha's.
        await Payroll.GenerateAsync(run.Id);

        Assert.Equal([asha.Id], (await Payroll.LoadAsync(run.Id))!.Lines.Select(l => l.EmployeeId));
    }
}
