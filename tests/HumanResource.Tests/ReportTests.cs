/*
 * Builds three print reports against a fresh HR database per test and checks their rows, display
 * names and the null that comes back when a report can't be built yet, then confirms each one
 * exports to PDF. InitializeAsync seeds one employee, Asha, in an Operations department with a
 * monthly TDS, and all three tests build on her. Each test seeds its records through the hr
 * helpers first and then opens its own context to build the report. DisposeAsync releases the
 * database after each test.
 */
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports;
using HumanResource.Reports.Development;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Tests;

/// <summary>The no-due certificate, the weekly roster and the annual tax statement, as the print pages build them.</summary>
public class ReportTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own database.
    /// InitializeAsync must finish before anything reads it.
    /// </summary>
    private readonly HrDatabase hr = new();
    private readonly ReportBrand brand = new("Best Works", "Chennai", "#204060");
    /// <summary>
    /// Set in InitializeAsync. It stays null until that runs.
    /// </summary>
    private Employee asha = null!;

    public async Task InitializeAsync()
    {
        await hr.InitializeAsync();
        // The 30000 salary and 1000 monthly TDS are the figures the tax statement expects on every
        // month's row.
        asha = await hr.EmployeeAsync("Asha", 30000m, await hr.DepartmentAsync("OPS", "Operations"), e => e.MonthlyTds = 1000m);
    }

    public Task DisposeAsync() => hr.DisposeAsync();

    /// <summary>
    /// Exports the report into memory and checks the first four bytes are "%PDF", the header every
    /// PDF file starts with.
    /// </summary>
    private static void Printable(DevExpress.XtraReports.UI.XtraReport report)
    {
        using var pdf = new MemoryStream();
        report.ExportToPdf(pdf);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf.ToArray(), 0, 4));
    }

    [Fact]
    public async Task The_no_due_certificate_lists_the_assets_returned_once_it_is_issued()
    {
        // The asset is returned in damaged condition, and that condition is what the certificate
        // row shows next to "Mobile: Phone".
        await hr.AddAsync(new EmployeeAsset { EmployeeId = asha.Id, AssetType = AssetType.Mobile, Description = "Phone", IssuedOn = new DateTime(2024, 2, 1),
            Status = AssetStatus.Returned, ReturnedOn = DateTime.Today, ReturnCondition = AssetCondition.Damaged }, HumanResourceSerials.AssetKey, HumanResourceSerials.AssetPrefix);
        var request = await hr.AddAsync(new RelievingRequest { EmployeeId = asha.Id, RequestedOn = DateTime.Today, LastWorkingDay = DateTime.Today },
            HumanResourceSerials.RelievingKey, HumanResourceSerials.RelievingPrefix);

        await using var context = hr.Context();
        // The certificate can't be built before it is issued. IssueNoDueAsync gives null when
        // issuing succeeds, so the order of these two calls matters.
        Assert.Null(await NoDueReport.BuildAsync(context, request.Id, brand));
        Assert.Null(await ExitRules.IssueNoDueAsync(context, request.Id, "hr", DateTime.Today));

        // After issuing, the same call returns a report, so the null-forgiving cast holds.
        using var report = (await NoDueReport.BuildAsync(context, request.Id, brand))!;
        var row = Assert.Single((List<NoDueReport.Row>)report.DataSource!);
        Assert.Equal(("Mobile: Phone", "Damaged"), (row.Asset, row.Condition));
        // The name joins the request's serial, RL0001 as the first relieving request, with "NoDue"
        // and the employee's first name.
        Assert.Equal("RL0001_NoDue_Asha", report.DisplayName);
        Printable(report);
    }

    [Fact]
    public async Task The_roster_prints_each_line_with_its_days_and_hours()
    {
        // Only Monday and Sunday are filled. The row shows Monday's "9-5" as "9:00 - 17:00", every
        // other day as "OFF", and 8 hours in total.
        var roster = new WeeklyRoster { WeekStart = new DateTime(2025, 8, 18), Lines = [new() { EmployeeId = asha.Id, Role = "Desk", Monday = "9-5", Sunday = "OFF" }] };
        RosterRules.Prepare(roster);
        await hr.AddAsync(roster, HumanResourceSerials.RosterKey, HumanResourceSerials.RosterPrefix);

        await using var context = hr.Context();
        using var report = (await RosterReport.BuildAsync(context, roster.Id, brand))!;
        Assert.Equal(new RosterReport.Row("Asha", "Desk", "9:00 - 17:00", "OFF", "OFF", "OFF", "OFF", "OFF", "OFF", "8"),
            Assert.Single((List<RosterReport.Row>)report.DataSource!));
        // An id with no roster behind it gives null rather than an empty report.
        Assert.Null(await RosterReport.BuildAsync(context, roster.Id + 1, brand));
        Printable(report);
    }

    [Fact]
    public async Task The_tax_statement_shows_the_year_month_by_month()
    {
        var payroll = hr.Get<PayrollService>();
        // Creates and finalises payroll for April and May 2025, each run covering 30 days from the
        // first of the month.
        foreach (var month in new[] { new DateTime(2025, 4, 1), new DateTime(2025, 5, 1) })
            await payroll.FinaliseAsync((await payroll.CreateRunAsync(month, month.AddDays(29))).Id);
        await using var context = hr.Context();
        await hr.Get<EmployeeDocumentService>().AddAsync(asha.Id, new NewEmployeeDocument(EmployeeDocumentType.Pan, "ABCDE1234F", null, null, null));

        // Year 2025 stands for the April-to-March year 2025-26, as the display name shows, so both
        // April and May fall inside it.
        using var report = (await TaxStatementReport.BuildAsync(context, asha.Id, 2025, brand, tan: "CHEB12345C"))!;
        var rows = (List<TaxStatementReport.Row>)report.DataSource!;
        Assert.Equal(["Apr 2025", "May 2025"], rows.Select(r => r.Month));
        Assert.All(rows, r => Assert.Equal((30000m, 1000m), (r.Gross, r.Tds)));
        Assert.Equal("TaxStatement_2025-26_Asha", report.DisplayName);
        // No payroll falls in the 2024 year, so no statement is built.
        Assert.Null(await TaxStatementReport.BuildAsync(context, asha.Id, 2024, brand));
        Printable(report);
    }
}
