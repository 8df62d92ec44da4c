using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Best.Demo;

public sealed partial class DemoDataSeeder
{
    /// <summary>The letterhead used on every screen and report of this demo build.</summary>
    public static IReadOnlyDictionary<string, string> DemoCompany { get; } = new Dictionary<string, string>
    {
        ["name"] = "First Source Construction",
        ["tagline"] = "Construction | Interior | Exterior",
        ["address1"] = "No 1, Sample Street",
        ["address2"] = "Demo Nagar",
        ["city"] = "Chennai 600001",
        ["phone"] = "+91 98765 43200",
        ["email"] = "demo@example.com",
        ["gstin"] = "33AABCD0000E1Z0",
        ["legalName"] = "First Source Construction",
        ["constitution"] = "Partnership",
        ["stateName"] = "Tamil Nadu",
        ["stateCode"] = "33",
        ["bankAccountName"] = "First Source Construction",
        ["bankName"] = "Demo Bank",
        ["bankBranch"] = "Main Branch",
        ["bankAccountNumber"] = "000111222333",
        ["bankIfsc"] = "DEMO0000001",
        ["upiId"] = "demo@upi",
    };

    /// <summary>The fixed points in time the demo dataset is built around.</summary>
    public sealed class DemoCalendar
    {
        public DemoCalendar(DateTime today)
        {
            Today = today.Date;
            // The financial year starts on 1st April, so January to March belong to the year that
            // began the previous April. For example, 15 Feb 2027 gives a start year of 2026.
            var yearStart = Today.Month >= 4 ? Today.Year : Today.Year - 1;
            YearStart = new DateTime(yearStart, 4, 1);
            YearEnd = new DateTime(yearStart + 1, 3, 31);
            // The second year is written as two digits by taking it modulo 100. For example, a
            // start year of 2026 gives "2026-27", and 2099 gives "2099-00".
            YearName = $"{yearStart}-{(yearStart + 1) % 100:00}";
            // This looks back 65 days but stops at 1st April, so in early April the window is only
            // a few days long.
            WindowStart = Max(Today.AddDays(-65), YearStart);
            // This is normally yesterday. On 1st April itself it is held at YearStart, which is
            // today, so it is never later than today.
            LastDay = Max(Today.AddDays(-1), YearStart);
            // Unlike the two values above, this is not clamped to the financial year, so in the
            // first week of April it falls before YearStart.
            PostedUpTo = Today.AddDays(-7);
        }

        public DateTime Today { get; }

        /// <summary>Whether a month (its first day) is one already paid: inside this financial year and before this month.</summary>
        public bool InPaidHistory(DateTime month) => month >= YearStart && month < new DateTime(Today.Year, Today.Month, 1);

        /// <summary>1st April of the financial year in progress.</summary>
        public DateTime YearStart { get; }

        public DateTime YearEnd { get; }

        /// <summary>For example "2026-27", the way the finance screens write it.</summary>
        public string YearName { get; }

        /// <summary>The earliest day activity is raised - never before 1st April.</summary>
        public DateTime WindowStart { get; }

        /// <summary>The latest day activity is raised - never in the future.</summary>
        public DateTime LastDay { get; }

        /// <summary>The last day posted back; the final week stays open for supervisors.</summary>
        public DateTime PostedUpTo { get; }

        /// <summary>
        /// The result always lies between WindowStart and LastDay, so in early April several
        /// different counts of days ago can give the same date.
        /// </summary>
        public DateTime Ago(int daysAgo) => Clamp(Today.AddDays(-daysAgo));

        /// <summary>
        /// This assumes WindowStart is not after LastDay, which the constructor guarantees because
        /// both are held at or after YearStart and WindowStart is the earlier offset.
        /// </summary>
        public DateTime Clamp(DateTime day) =>
            day < WindowStart ? WindowStart : day > LastDay ? LastDay : day;

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    }

    /// <summary>Leave around today, each request applied to attendance through the normal rule.</summary>
    private static async Task SeedLeaveAsync(IDbContextFactory<HumanResourceDbContext> hrFactory,
        DemoCalendar plan, List<Employee> employees, DateTime windowStart)
    {
        // Dates before the window start are moved up to it; anything that would
        // land on a Sunday is pushed to the Monday.
        Employee E(string name) => employees.First(e => e.Name == name);

        DateTime Day(DateTime date)
        {
            // The clamp to windowStart is applied before the Sunday check, so a window starting on
            // a Sunday gives a Monday.
            var day = date.Date < windowStart ? windowStart : date.Date;
            // The Monday is not clamped again, so it can fall one day after LastDay.
            return day.DayOfWeek == DayOfWeek.Sunday ? day.AddDays(1) : day;
        }

        var leaves = new[]
        {
            (E("R. Anitha"), LeaveType.Sick, Day(windowStart.AddDays(9)), Day(windowStart.AddDays(10)), false, LeaveStatus.Approved, "Fever - doctor's note given."),
            (E("P. Selvam"), LeaveType.Casual, Day(windowStart.AddDays(16)), Day(windowStart.AddDays(16)), false, LeaveStatus.Approved, "Personal work."),
            (E("Er. S. Divya"), LeaveType.Casual, Day(plan.Today.AddDays(-30)), Day(plan.Today.AddDays(-28)), false, LeaveStatus.Approved, "Family function."),
            (E("K. Meena"), LeaveType.Earned, Day(plan.Today.AddDays(-12)), Day(plan.Today.AddDays(-12)), true, LeaveStatus.Approved, "Bank work - afternoon."),
            (E("M. Rajendran"), LeaveType.Earned, Day(plan.Today.AddDays(-3)), Day(plan.Today.AddDays(-1)), false, LeaveStatus.Approved, "Away - trainees delegated to R. Anitha."),
            (E("G. Balu"), LeaveType.Earned, Day(plan.Today.AddDays(-6)), Day(plan.Today.AddDays(-6)), false, LeaveStatus.Rejected, "Stock count that day."),
            // one in the future, still pending, so the approvals queue isn't empty
            (E("Er. V. Karthikeyan"), LeaveType.Casual,
             plan.Today.AddDays(8).DayOfWeek == DayOfWeek.Sunday ? plan.Today.AddDays(9) : plan.Today.AddDays(8),
             plan.Today.AddDays(12), false, LeaveStatus.Applied, "Hometown visit."),
        };

        await using var context = await hrFactory.CreateDbContextAsync();
        // Each request is added, saved and applied to attendance before the next one, so they are
        // written in the array's order.
        foreach (var (employee, type, from, to, half, status, reason) in leaves)
        {
            // The To date is raised to the From date because the Sunday shift can move From past
            // To. The day count uses the same corrected range.
            var leave = new LeaveRequest
            {
                EmployeeId = employee.Id,
                LeaveType = type,
                FromDate = from,
                ToDate = to < from ? from : to,
                HalfDay = half,
                Status = status,
                Reason = reason,
                Days = LeaveRules.CountDays(from, to < from ? from : to, half, null),
                DecidedOn = status is LeaveStatus.Approved or LeaveStatus.Rejected ? from.AddDays(-2) : null,
                DecidedBy = status is LeaveStatus.Approved or LeaveStatus.Rejected ? User : null,
                DecisionNote = status == LeaveStatus.Rejected ? "Needed at the store that day." : null,
            };

            // A serial number is taken for each request, in array order.
            leave.SerialNumber = await SerialNumbers.NextAsync(context, "Leave", "LV");
            leave.CreatedUtc = DateTime.UtcNow;
            leave.CreatedBy = User;

            context.LeaveRequests.Add(leave);
            // The request is saved before it is applied to attendance, so ApplyToAttendanceAsync
            // receives a request that is already stored.
            await context.SaveChangesAsync();

            // Only the pending request is left undecided. Approved and rejected ones are dated two
            // days before their From date.
            await LeaveRules.ApplyToAttendanceAsync(context, leave, User);
        }
    }

    /// <summary>
    /// Weekly rosters for last week, this week and the week ahead. G. Balu keeps
    /// store hours and opens on Sunday morning this week, office staff work a short
    /// Saturday, and everyone else works site hours.
    /// </summary>
    private static async Task SeedRostersAsync(IDbContextFactory<HumanResourceDbContext> hrFactory,
        DemoCalendar plan, List<Employee> employees, Department office)
    {
        // One roster for each of last week, this week and next week; anyone on leave
        // that day is marked off.
        await using var context = await hrFactory.CreateDbContextAsync();

        // Rosters are keyed by the week start that RosterRules gives for today. Offsets of -1, 0
        // and +1 give last week, this week and next week.
        var thisWeek = RosterRules.WeekStartOf(plan.Today);
        var notes = new[] { "Slab casting on Thursday - site staff start on time.", "Stock count on Sunday morning - G. Balu only.", "Draft - confirm site timings with the supervisor." };

        for (int week = -1; week <= 1; week++)
        {
            var start = thisWeek.AddDays(7 * week);
            // The leave lookup returns day offsets from the week start for each employee, and
            // these are matched against d below.
            var leave = await RosterRules.LeaveDaysAsync(context, start);

            // week + 1 maps the weeks -1, 0 and 1 onto notes 0, 1 and 2.
            var roster = new WeeklyRoster { WeekStart = start, Notes = notes[week + 1] };
            roster.CreatedUtc = DateTime.UtcNow;
            roster.CreatedBy = User;
            roster.SerialNumber = await SerialNumbers.NextAsync(context, "WeeklyRoster", "RS");

            // Inactive employees get no roster line.
            foreach (var employee in employees.Where(e => e.IsActive))
            {
                var line = new RosterLine
                {
                    EmployeeId = employee.Id,
                    Role = employee.Designation,
                };
                // d counts days from the week start. Leave always wins. Day 6 is off except for G.
                // Balu in this week, and day 5 is the short day for office staff.
                for (int d = 0; d < 7; d++)
                {
                    var onLeave = leave.TryGetValue(employee.Id, out var days) && days.Contains(d);
                    line[d] = onLeave ? "OFF"
                        : d == 6 ? (employee.Name == "G. Balu" && week == 0 ? "8:00 - 12:00" : "OFF")
                        : employee.Name == "G. Balu" ? "7:30 - 16:30"
                        : employee.DepartmentId == office.Id ? (d == 5 ? "9:30 - 13:30" : "9:30 - 18:00")
                        : "8:00 - 17:00";
                }
                roster.Lines.Add(line);
            }

            // The roster goes through RosterRules.Prepare after every line is filled and before it
            // is added, so Prepare sees the complete week.
            RosterRules.Prepare(roster);
            context.WeeklyRosters.Add(roster);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// ID cards and paperwork, so the ID CARDS report and the employee profile both
    /// have state to show rather than a wall of "—". One employee carries a proper
    /// card and a temporary badge that is still standing in for it, one card has been
    /// withdrawn, and one document sits on the edge of expiry.
    /// </summary>
    private static async Task SeedDocumentsAndCardsAsync(IDbContextFactory<HumanResourceDbContext> hrFactory,
        DemoCalendar plan, List<Employee> employees)
    {
        await using var context = await hrFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var supervisor = employees.First(e => e.Name == "M. Rajendran");

        // Two documents and a permanent ID card per employee, with numbers that
        // differ from one employee to the next.
        for (int i = 0; i < employees.Count; i++)
        {
            // Document and card numbers come from the loop index. For example, i = 2 gives "9212
            // 4220 7232", "ZZDPK1202C" and "BST-103". From i = 10 onward the numbers grow longer.
            var employee = employees[i];
            context.EmployeeDocuments.Add(new EmployeeDocument
            {
                EmployeeId = employee.Id,
                DocumentType = EmployeeDocumentType.Pan,
                DocumentNumber = $"9{i}1{i} 4{i}20 7{i}3{i}",
                IssueDate = employee.JoinedDate,
                CreatedUtc = now, CreatedBy = User
            });
            context.EmployeeDocuments.Add(new EmployeeDocument
            {
                EmployeeId = employee.Id,
                DocumentType = EmployeeDocumentType.Certificate,
                DocumentNumber = $"ZZDPK{1200 + i}{(char)('A' + i)}",
                CreatedUtc = now, CreatedBy = User
            });

            // A true value here means the card is withdrawn, not issued. Only the supervisor's
            // permanent card is created inactive, which the later lookup relies on.
            var issued = employee.Id == supervisor.Id;   // M. Rajendran's card came back already withdrawn
            context.IdCards.Add(new IdCard
            {
                EmployeeId = employee.Id,
                CardNumber = $"BST-{101 + i}",
                CardType = IdCardType.Permanent,
                IssueDate = employee.JoinedDate,
                Status = issued ? IdCardStatus.Inactive : IdCardStatus.Active,
                DeactivationReason = issued ? IdCardDeactivationReason.Resigned : null,
                DeactivatedDate = issued ? plan.Ago(15) : null,
                CreatedUtc = now, CreatedBy = User,
            });
        }

        // The cards are saved first so the withdrawn permanent card has an Id for the temporary
        // badge to point at.
        await context.SaveChangesAsync();

        // A temporary badge standing in for the withdrawn permanent card, valid for
        // another couple of weeks.
        var permanent = await context.IdCards.FirstAsync(c => c.EmployeeId == supervisor.Id && c.Status == IdCardStatus.Inactive);
        // The temporary badge points to the withdrawn card through CoversCardId. It was issued one
        // day after the withdrawal and expires 16 days from today.
        context.IdCards.Add(new IdCard
        {
            EmployeeId = supervisor.Id,
            CardNumber = "BST-T01",
            CardType = IdCardType.Temporary,
            IssueDate = plan.Ago(14),
            Status = IdCardStatus.Active,
            CoversCardId = permanent.Id,
            TemporaryExpiryDate = plan.Today.AddDays(16),
            CreatedUtc = now, CreatedBy = User,
        });

        // A licence close to expiry, with the renewal already applied for
        context.EmployeeDocuments.Add(new EmployeeDocument
        {
            EmployeeId = employees.First(e => e.Name == "P. Selvam").Id,
            DocumentType = EmployeeDocumentType.DrivingLicence,
            DocumentNumber = "TN45 20180012345",
            IssueDate = plan.Today.AddYears(-8).AddDays(21),
            ValidUntil = plan.Today.AddDays(21),
            Remarks = "Renewal applied.",
            CreatedUtc = now, CreatedBy = User,
        });
        // A safety certificate that has already lapsed, so the alerts panel has
        // something real to flag on site
        context.EmployeeDocuments.Add(new EmployeeDocument
        {
            EmployeeId = employees.First(e => e.Name == "G. Balu").Id,
            DocumentType = EmployeeDocumentType.Certificate,
            DocumentNumber = "SAFE-2024-118",
            IssueDate = plan.Today.AddYears(-2).AddDays(-5),
            ValidUntil = plan.Today.AddDays(-5),
            Remarks = "Site safety training - refresher due.",
            CreatedUtc = now, CreatedBy = User,
        });
        // The passport stays valid for seven more years, so it adds a document without raising an
        // expiry alert.
        context.EmployeeDocuments.Add(new EmployeeDocument
        {
            EmployeeId = employees.First(e => e.Name == "Er. V. Karthikeyan").Id,
            DocumentType = EmployeeDocumentType.Passport,
            DocumentNumber = "Z9876543",
            IssueDate = plan.Today.AddYears(-3),
            ValidUntil = plan.Today.AddYears(7),
            CreatedUtc = now, CreatedBy = User,
        });
        // The badge and the three extra documents are written together in this final save.
        await context.SaveChangesAsync();
    }
}
