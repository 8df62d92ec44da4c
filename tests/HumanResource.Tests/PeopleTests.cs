/*
 * Exercises the human-resource rules and services against a fresh HrDatabase that each test builds
 * in InitializeAsync with one department and one salaried employee, then drops in DisposeAsync.
 * Records are added through hr.AddAsync with a serial key and prefix, so each one gets a running
 * number. The checks read them back through a new context from hr.Context() or through services
 * taken from hr.Get. Many rule methods answer null or an empty list when all is well and a message
 * when not, so the asserts test for null or non-null rather than exact wording. Dates come either
 * from fixed weeks or from Today.
 */
using System.Text;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Tests;

public class PeopleTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts with its own
    /// HrDatabase and nothing carries over from another test.
    /// </summary>
    private readonly HrDatabase hr = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test, so the null-forgiving start value
    /// is never read.
    /// </summary>
    private Department ops = null!;
    private Employee asha = null!;
    /// <summary>
    /// Read once, when the type is first used; a run that crosses midnight keeps the earlier day
    /// throughout.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    public async Task InitializeAsync()
    {
        // The database must be ready before the department and employee are made, and the employee
        // is then created inside that department.
        await hr.InitializeAsync();
        ops = await hr.DepartmentAsync("OPS", "Operations");
        asha = await hr.EmployeeAsync("Asha", 26000m, ops);
    }

    public Task DisposeAsync() => hr.DisposeAsync();

    /// <summary>
    /// Holidays go through the same numbering path as other records; a second holiday on a date
    /// that already has one fails on save, as the holiday test shows.
    /// </summary>
    private Task<Holiday> HolidayAsync(DateTime date, string name) =>
        hr.AddAsync(new Holiday { Date = date, Name = name }, HumanResourceSerials.HolidayKey, HumanResourceSerials.HolidayPrefix);

    [Fact]
    public async Task Departments_and_employees_are_numbered_and_checked()
    {
        // Each counter starts at one in a fresh database and is padded to four digits after its
        // prefix.
        Assert.Equal(("D0001", "E0001"), (ops.SerialNumber, asha.SerialNumber));
        await using var context = hr.Context();
        // DepartmentName is filled here only because the query includes the Department navigation.
        Assert.Equal("Operations", (await context.Employees.Include(e => e.Department).SingleAsync()).DepartmentName);

        Assert.Contains("The Code is required.", DepartmentRules.Problems(new Department { Name = "Sales" }));
        // Relieved the day before joining while still marked active, which the rules count as two
        // problems.
        var leaver = new Employee { Name = "Ravi", JoinedDate = Today, RelievedDate = Today.AddDays(-1), IsActive = true };
        Assert.Equal(2, EmployeeRules.Problems(leaver).Count);
        // FirstValidationError gives back only the first message, so non-null is enough: a phone
        // with letters and an email with nothing after the at sign each fail.
        Assert.NotNull(CsvValues.FirstValidationError(new Employee { Name = "Ravi", Phone = "12ab" }));
        Assert.NotNull(CsvValues.FirstValidationError(new Employee { Name = "Ravi", Email = "ravi@" }));
    }

    [Fact]
    public async Task Holidays_are_left_out_of_leave_and_a_date_holds_one_holiday()
    {
        var monday = new DateTime(2025, 8, 18);
        // The holiday falls on the Tuesday of the week counted below.
        await HolidayAsync(monday.AddDays(1), "Festival");

        await using var context = hr.Context();
        // Monday to the next Monday: seven days less the Sunday and the holiday.
        Assert.Equal(6m, await LeaveRules.CountDaysAsync(context, monday, monday.AddDays(7), false));
        // DaysText takes its holidays from HolidaysAsync over the same range and names the one it
        // left out.
        Assert.Equal("6 days - 19 Aug is a holiday", LeaveRules.DaysText(monday, monday.AddDays(7), false, await LeaveRules.HolidaysAsync(context, monday, monday.AddDays(7))));
        // The refusal arrives as a DbUpdateException from saving, so one holiday per date is kept
        // by the database rather than by a rule method.
        await Assert.ThrowsAsync<DbUpdateException>(() => HolidayAsync(monday.AddDays(1), "Again"));
    }

    [Fact]
    public async Task Working_a_holiday_earns_a_comp_off_that_approved_leave_spends_on_the_register()
    {
        var holiday = new DateTime(2025, 8, 15);
        // Being Present on a holiday is what earns the comp off that the leave below spends.
        await HolidayAsync(holiday, "Independence Day");
        await hr.AddAsync(new Attendance { EmployeeId = asha.Id, Date = holiday, Status = AttendanceStatus.Present },
            HumanResourceSerials.AttendanceKey, HumanResourceSerials.AttendancePrefix);
        // The leave starts three days after the holiday, on a Monday, so both of its days count as
        // working days.
        var leave = new LeaveRequest { EmployeeId = asha.Id, LeaveType = LeaveType.CompOff, FromDate = holiday.AddDays(3), ToDate = holiday.AddDays(4) };

        // Attendance is never marked ahead of the day, and an absent day has no hours.
        Assert.Equal(2, AttendanceRules.Problems(new Attendance { EmployeeId = asha.Id, Date = Today.AddDays(1), Status = AttendanceStatus.Absent, Hours = 4m }, Today).Count);

        await using var context = hr.Context();
        // Days is counted from the range before the check, because LeaveProblemAsync weighs the
        // days asked against the comp offs earned.
        leave.Days = await LeaveRules.CountDaysAsync(context, leave.FromDate, leave.ToDate, leave.HalfDay);
        // Two days asked, one earned.
        Assert.NotNull(await CompOffs.LeaveProblemAsync(context, leave, leave.Days));
        // Cut to one day, the leave matches the single comp off earned, so the check answers null.
        leave.ToDate = leave.FromDate;
        leave.Days = 1m;
        Assert.Null(await CompOffs.LeaveProblemAsync(context, leave, leave.Days));
        leave.Status = LeaveStatus.Approved;
        // Saved as approved, so both the overlap check and the attendance step below see it.
        await context.AddAndNumberAsync(leave, HumanResourceSerials.LeaveKey, HumanResourceSerials.LeavePrefix);
        // A second request for the same day is refused with a message.
        Assert.NotNull(await LeaveRules.OverlapAsync(context, new LeaveRequest { EmployeeId = asha.Id, FromDate = leave.FromDate, ToDate = leave.FromDate }));

        // One attendance day is written for the one-day leave.
        Assert.Equal(1, await LeaveRules.ApplyToAttendanceAsync(context, leave, "hr"));
        var day = await context.Attendances.Include(a => a.Sessions).SingleAsync(a => a.Date == leave.FromDate);
        // The leave day is marked OnLeave, with both of its sessions not present.
        Assert.Equal((AttendanceStatus.OnLeave, 2), (day.Status, day.Sessions.Count(s => !s.IsPresent)));
        // One comp off earned, less one spent, leaves a balance of zero.
        Assert.Equal(0m, (await CompOffs.BalancesAsync(context, asha.Id)).Single().Balance);
    }

    [Fact]
    public async Task A_weekly_roster_is_kept_in_one_form_with_its_hours_and_leave_flagged()
    {
        // A second employee, so the roster can hold two lines.
        var ravi = await hr.EmployeeAsync("Ravi");
        var roster = new WeeklyRoster
        {
            WeekStart = new DateTime(2025, 8, 20),
            Lines = [new() { EmployeeId = asha.Id, Monday = "9-5", Tuesday = "22:00 - 06:00", Wednesday = " off " }, new() { EmployeeId = ravi.Id, Friday = "9am to 1pm" }]
        };
        // Prepare moves WeekStart back to the Monday of its week, writes every day in one form and
        // sums the hours on each line.
        RosterRules.Prepare(roster);
        Assert.Equal(new DateTime(2025, 8, 18), roster.WeekStart);
        // 9-5 becomes 9:00 - 17:00, and the 22:00 - 06:00 night shift runs past midnight for 8
        // hours, so the first line totals 8 + 8 = 16. In the second line, 9am to 1pm gives 4.
        Assert.Equal(("9:00 - 17:00", "OFF", 16m, 4m), (roster.Lines[0].Monday, roster.Lines[0].Wednesday, roster.Lines[0].TotalHours, roster.Lines[1].TotalHours));
        // With a lookup that finds nobody, a roster of valid shifts and distinct people has no
        // problems.
        Assert.Empty(RosterRules.Problems(roster, _ => null));
        await hr.AddAsync(roster, HumanResourceSerials.RosterKey, HumanResourceSerials.RosterPrefix);

        // A day that is no shift, a person twice, and a second roster of the week are caught.
        var again = new WeeklyRoster { WeekStart = new DateTime(2025, 8, 24), Lines = [new() { EmployeeId = asha.Id, Monday = "soon" }, new() { EmployeeId = asha.Id }] };
        // Problems runs here before Prepare and finds two: the word that is no shift and the
        // person entered twice.
        Assert.Equal(2, RosterRules.Problems(again, id => id == asha.Id ? "Asha" : null).Count);
        // Prepare moves the Sunday back to the Monday of the saved roster's week, so weeks run
        // Monday to Sunday and SameWeekAsync finds that roster.
        RosterRules.Prepare(again);
        await using var context = hr.Context();
        Assert.Equal(roster.Id, (await RosterRules.SameWeekAsync(context, again))?.Id);

        // An approved leave on the Thursday and Friday of the roster week.
        await hr.AddAsync(new LeaveRequest { EmployeeId = ravi.Id, FromDate = new DateTime(2025, 8, 21), ToDate = new DateTime(2025, 8, 22), Status = LeaveStatus.Approved },
            HumanResourceSerials.LeaveKey, HumanResourceSerials.LeavePrefix);
        // Days are numbered from Monday as zero, so Thursday and Friday come back as 3 and 4,
        // under the employee's id.
        Assert.Equal([3, 4], (await RosterRules.LeaveDaysAsync(context, roster.WeekStart))[ravi.Id].Order());
    }

    [Fact]
    public void A_night_shift_and_a_shift_to_midnight_keep_their_hours_when_kept_and_read_again()
    {
        // Uses the employee set in InitializeAsync, which xUnit runs before synchronous tests as
        // well.
        var roster = new WeeklyRoster
        {
            WeekStart = new DateTime(2025, 8, 18),
            Lines = [new() { EmployeeId = asha.Id, Monday = "19:00 - 07:30", Tuesday = "9:00 - 24:00", Wednesday = "9am - 12am" }]
        };
        RosterRules.Prepare(roster);
        // 19:00 - 07:30 crosses midnight for 12.5 hours, 9:00 - 24:00 gives 15, and 9am - 12am
        // reads 12am as the end of the day for another 15: 42.5 in all.
        Assert.Equal(42.5m, roster.Lines[0].TotalHours);
        // The days as they are kept read back to the same hours.
        RosterRules.Prepare(roster);
        Assert.Equal(42.5m, roster.Lines[0].TotalHours);
    }

    [Fact]
    public async Task Documents_keep_their_file_in_the_store_and_a_new_one_supersedes_the_old()
    {
        // The service and the file store come from the same fixture, so the store opened below
        // holds what the service wrote.
        var documents = hr.Get<EmployeeDocumentService>();
        // A new stream for every upload. Its text begins with the PDF marker, which the later
        // upload of three plain bytes lacks.
        static Stream Pdf() => new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 scan"));

        var first = await documents.AddAsync(asha.Id, new NewEmployeeDocument(EmployeeDocumentType.Pan, "ABCDE1234F", null, null, null, Pdf(), "pan.pdf"));
        // A second document of the same type supersedes the first one; its file name is given with
        // a Windows folder path.
        var second = await documents.AddAsync(asha.Id, new NewEmployeeDocument(EmployeeDocumentType.Pan, "ABCDE1234G", null, Today.AddDays(10), null, Pdf(), @"C:\scans\pan2.pdf"));

        var list = await documents.ListAsync(asha.Id);
        // Newest first: the second document leads, and the first one, now superseded, follows.
        Assert.Equal([second.Id, first.Id], list.Select(d => d.Id));
        Assert.True(list[1].IsSuperseded);
        // Only the last part of the path is kept as the file name.
        Assert.Equal("pan2.pdf", list[0].FileName);
        // The stored copy holds the 13 ASCII bytes of the text that Pdf writes.
        using (var stored = hr.Get<EmployeeDocumentStore>().Open(second.StoredFileName)) Assert.Equal(13, stored!.Length);
        // Expiring ten days from today puts the second document in the ExpiringSoon state, and it
        // is the only document with an expiry date.
        Assert.Equal(DocumentExpiryState.ExpiringSoon, (await documents.ExpiringAsync()).Single().State);
        // The ten-character number is masked to its last four characters.
        Assert.Equal("XXXXXX234G", DocumentRules.DisplayNumber(EmployeeDocumentType.Pan, second.DocumentNumber, false));

        // A file that is not what its name says, and a photo without its picture, are refused.
        await Assert.ThrowsAsync<EmployeeDocumentException>(() => documents.AddAsync(asha.Id,
            new NewEmployeeDocument(EmployeeDocumentType.Certificate, null, null, null, null, new MemoryStream([1, 2, 3]), "degree.pdf")));
        // This Photo document is given no stream and no file name at all.
        await Assert.ThrowsAsync<EmployeeDocumentException>(() => documents.AddAsync(asha.Id,
            new NewEmployeeDocument(EmployeeDocumentType.Photo, null, null, null, null)));
    }

    [Fact]
    public async Task A_lost_card_is_covered_by_a_temporary_one_until_the_main_card_comes_and_its_fee_is_recovered()
    {
        var cards = hr.Get<IdCardService>();
        // The number is given padded and in lower case, yet ID-7 is refused later as a number
        // already used, so it is kept trimmed and in upper case.
        await cards.IssueCardAsync(asha.Id, " id-7 ", Today.AddDays(-30));
        // A second card while one is active is refused.
        await Assert.ThrowsAsync<IdCardException>(() => cards.IssueCardAsync(asha.Id, "ID-8", Today));

        await cards.ReportLostAsync(asha.Id, Today.AddDays(-2), "lost on the bus");
        // The temporary card ended yesterday, which makes it overdue.
        var temporary = await cards.IssueTemporaryAsync(asha.Id, "TMP-1", Today.AddDays(-2), Today.AddDays(-1));
        Assert.Single(await cards.OverdueTemporaryCardsAsync());
        // A number is never given twice.
        await Assert.ThrowsAsync<IdCardException>(() => cards.MainCardReceivedAsync(asha.Id, "ID-7", Today));
        // The replacement card carries a fee of 150, which the payroll run below recovers.
        var main = await cards.MainCardReceivedAsync(asha.Id, "ID-9", Today, fee: 150m);

        var history = await cards.HistoryAsync(asha.Id);
        // History is newest first: the new main card is Active, the temporary card is Returned
        // once the main card came, and the first card is Lost.
        Assert.Equal([IdCardStatus.Active, IdCardStatus.Returned, IdCardStatus.Lost], history.Select(c => c.Status));
        // Receiving the main card settles the lost report, so nothing is left pending.
        Assert.Null(await cards.PendingLostCardAsync(asha.Id));

        // A one-day run with card fees turned on collects the fee on the employee's payroll line.
        var run = await hr.Get<PayrollService>().CreateRunAsync(Today, Today, deductCardFees: true);
        var line = (await hr.Get<PayrollService>().LoadAsync(run.Id))!.Lines.Single();
        Assert.Equal(150m, line.CardFees);
        // Once deducted, the fee no longer shows as unrecovered.
        Assert.Empty(await cards.UnrecoveredFeesAsync(asha.Id));
    }

    [Fact]
    public async Task The_no_due_waits_for_every_asset_and_relieving_closes_the_employee()
    {
        // An asset still out with the employee holds back the no-due until it is returned.
        var laptop = await hr.AddAsync(new EmployeeAsset { EmployeeId = asha.Id, Description = "Laptop", IssuedOn = Today.AddYears(-1) },
            HumanResourceSerials.AssetKey, HumanResourceSerials.AssetPrefix);
        // Thirty days of notice, with the last working day worked out by ExitRules from today.
        var request = await hr.AddAsync(new RelievingRequest
        {
            EmployeeId = asha.Id, RequestedOn = Today, NoticeDays = 30, LastWorkingDay = ExitRules.LastWorkingDay(Today, 30)
        }, HumanResourceSerials.RelievingKey, HumanResourceSerials.RelievingPrefix);

        await using var context = hr.Context();
        // A further request for the same employee, leaving today, comes back with problems.
        Assert.NotEmpty(await ExitRules.ProblemsAsync(context, new RelievingRequest { EmployeeId = asha.Id, RequestedOn = Today, LastWorkingDay = Today }));
        // For an employee with a relieving request up to that day, SalaryHoldAsync answers with a
        // hold.
        Assert.NotNull(await ExitRules.SalaryHoldAsync(context, asha.Id, request.LastWorkingDay));
        // The exit methods answer null on success and a message on refusal; relieving at this
        // point is refused.
        Assert.NotNull(await ExitRules.RelieveAsync(context, request.Id, "hr"));
        // The no-due is refused, and its message names the asset still out.
        Assert.Contains("Laptop", await ExitRules.IssueNoDueAsync(context, request.Id, "hr", Today));

        laptop.Status = AssetStatus.Returned;
        laptop.ReturnedOn = Today;
        laptop.ReturnCondition = AssetCondition.Good;
        // The asset was read through another context, so Update attaches it to this one before the
        // return is saved.
        context.Update(laptop);
        await context.SaveChangesAsync();
        // After the return, accepting, issuing the no-due and relieving each succeed, in that
        // order.
        Assert.Null(await ExitRules.AcceptAsync(context, request.Id, "hr"));
        Assert.Null(await ExitRules.IssueNoDueAsync(context, request.Id, "hr", Today));
        Assert.Null(await ExitRules.RelieveAsync(context, request.Id, "hr"));

        // A new context reads from the database, not from the entities the first one tracks.
        await using var check = hr.Context();
        // Relieving sets the employee's RelievedDate to the request's last working day.
        Assert.Equal(request.LastWorkingDay, (await check.Employees.SingleAsync()).RelievedDate);
        Assert.Equal(RelievingStatus.Relieved, (await check.RelievingRequests.SingleAsync()).Status);
    }

    [Fact]
    public async Task The_settings_keep_their_ledger_codes()
    {
        var settings = hr.Get<HrSettingsService>();
        // With nothing saved yet, GetAsync gives the default code.
        Assert.Equal(HrSettings.DefaultSalaryExpenseCode, (await settings.GetAsync()).SalaryExpenseHeadCode);
        // The code is stored trimmed.
        await settings.SaveAsync(new HrSettings { SalaryExpenseHeadCode = " 5301 " }, "hr");
        Assert.Equal("5301", (await settings.GetAsync()).SalaryExpenseHeadCode);
        // A blank card-fee code throws instead of being saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => settings.SaveAsync(new HrSettings { CardFeeHeadCode = " " }));
    }

    [Fact]
    public async Task Declarations_the_estimate_and_the_annual_statement()
    {
        // New regime: 15,00,000 less 75,000 standard is taxed 93,750, plus 4% cess; the old regime takes the deductions.
        Assert.Equal(97500m, TaxEstimator.Estimate(2025, TaxRegime.New, 1_500_000m, 150_000m).TotalTax);
        // Under the new regime, 12,75,000 less the 75,000 standard deduction is 12,00,000, on
        // which the estimate is zero.
        Assert.Equal(0m, TaxEstimator.Estimate(2025, TaxRegime.New, 1_275_000m, 0m).TotalTax);
        // The old regime takes off the 150,000 of deductions and another 50,000, leaving
        // 13,00,000.
        Assert.Equal(1_300_000m, TaxEstimator.Estimate(2025, TaxRegime.Old, 1_500_000m, 150_000m).TaxableIncome);

        // A monthly salary of 125,000 makes 15,00,000 a year, with 8,500 of TDS a month, under the
        // old regime.
        var earner = await hr.EmployeeAsync("Meera", 125000m, set: e => { e.MonthlyTds = 8500m; e.TaxRegime = TaxRegime.Old; });
        // An approved declaration of 150,000, which the employee's estimate counts like the
        // deductions passed in above.
        await hr.AddAsync(new TaxDeclaration
        {
            EmployeeId = earner.Id, FinancialYear = 2025, Section = TaxBenefitSection.Section80C, Description = "PPF",
            DeclaredAmount = 150000m, ApprovedAmount = 150000m, Status = TaxDeclarationStatus.Approved
        }, HumanResourceSerials.TaxDeclarationKey, HumanResourceSerials.TaxDeclarationPrefix);
        var payroll = hr.Get<PayrollService>();
        // Two 30-day runs, each created and then finalised, give the statement two paid months.
        foreach (var month in new[] { new DateTime(2025, 4, 1), new DateTime(2025, 5, 1) })
            await payroll.FinaliseAsync((await payroll.CreateRunAsync(month, month.AddDays(29))).Id);

        await using var context = hr.Context();
        // Twelve months of salary less the approved declaration give the same 13,00,000 as the
        // direct estimate.
        Assert.Equal(1_300_000m, (await TaxEstimator.ForEmployeeAsync(context, earner.Id, 2025))!.TaxableIncome);
        Assert.Equal([2025], await TaxStatements.YearsAsync(context));
        var detail = (await TaxStatements.DetailAsync(context, earner.Id, 2025))!;
        // Two months: 2 x 125,000 gross and 2 x 8,500 TDS.
        Assert.Equal((2, 250000m, 17000m), (detail.Totals.MonthsPaid, detail.Totals.Gross, detail.Totals.Tds));
        Assert.Equal(2, (await TaxStatements.RowsAsync(context, 2025)).Count);
    }

    [Fact]
    public async Task The_dashboard_snapshot_reads_the_day()
    {
        // A leave request given no status, which the snapshot counts as waiting for a decision.
        await hr.AddAsync(new LeaveRequest { EmployeeId = asha.Id, FromDate = Today, ToDate = Today }, HumanResourceSerials.LeaveKey, HumanResourceSerials.LeavePrefix);
        // A half day makes this month's attendance 50%.
        await hr.AddAsync(new Attendance { EmployeeId = asha.Id, Date = Today, Status = AttendanceStatus.HalfDay }, HumanResourceSerials.AttendanceKey, HumanResourceSerials.AttendancePrefix);

        await using var context = hr.Context();
        var snapshot = await HrSnapshot.BuildAsync(context, Today);

        // The first card counts the one employee, with the one department below it.
        Assert.Equal(("1", "1 department(s)"), (snapshot.Cards[0].Value, snapshot.Cards[0].Sub));
        Assert.Equal("50%", snapshot.Cards.Single(c => c.Label == "Attendance this month").Value);
        Assert.Contains(snapshot.ComingUp, n => n.Text == "1 leave request(s) waiting for a decision.");
        // The first note carries the employee's 26,000 salary, shown with the rupee sign and digit
        // grouping.
        Assert.Contains("₹ 26,000", snapshot.ComingUp[0].Text);
    }
}
