using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports.Development;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports;

/// <summary>
/// The weekly staff roster as printable documents.
/// </summary>
/// <remarks>
/// One row per roster line, in the roster's order, with the shift of each weekday and the total hours.
/// </remarks>
public static class RosterReport
{
	/// <summary>
	/// One printed row; every value is already text, so the total hours are formatted here rather
	/// than by the column.
	/// </summary>
	public sealed record Row(
		string Employee, string Role,
		string Mon, string Tue, string Wed, string Thu, string Fri, string Sat, string Sun,
		string Total);

	public static List<Row> Rows(WeeklyRoster roster)
	{
		// Lines are sorted by SortOrder, with Id breaking ties, so the printed order stays the
		// same when two lines share a sort order.
		return roster.Lines.OrderBy(l => l.SortOrder).ThenBy(l => l.Id)
			.Select(l => new Row(
				l.Employee?.Name ?? string.Empty, l.Role ?? string.Empty,
				Cell(l, 0), Cell(l, 1), Cell(l, 2), Cell(l, 3), Cell(l, 4), Cell(l, 5), Cell(l, 6),
				RosterRules.TotalHours(l).ToString("0.##"))).ToList();
	}

	/// <summary>Loads the roster with its lines and employees and builds its report; null when there is no such roster.</summary>
	public static async Task<XtraReport?> BuildAsync(HumanResourceDbContext db, int id, ReportBrand brand)
	{
		var roster = await db.WeeklyRosters.AsNoTracking()
			.Include(r => r.Lines).ThenInclude(l => l.Employee)
			.FirstOrDefaultAsync(r => r.Id == id);
		return roster == null ? null : Build(roster, brand);
	}

	public static XtraReport Build(WeeklyRoster roster, ReportBrand brand)
	{
		// The heading dates count on from this date, so the roster is taken to start on a Monday;
		// only the date part is used.
		var monday = roster.WeekStart.Date;

		var columns = new List<ReportColumn>
		{
			new("Employee", "Employee", 2.6f),
			new("Role", "Role", 1.9f)
		};
		// These keys must match the property names of Row, because each column picks its value by
		// name.
		var days = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
		for (var i = 0; i < 7; i++)
		{
			// A column header shows the weekday and day of month, for example "Wed 10" when the
			// week starts on Monday the 8th.
			columns.Add(new ReportColumn(days[i], $"{RosterRules.DayNames[i]} {monday.AddDays(i):dd}", 1.55f));
		}
		columns.Add(new ReportColumn("Total", "Total Hours", 1.1f, Right: true));

		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
		{
			Organisation = brand.Organisation,
			Tagline = brand.AddressAndContact,
			BrandColor = brand.BrandColor,
			BandPicturePath = brand.BandPicturePath,
			Landscape = true,
			Title = "Weekly Staff Roster",
			Subtitle = $"{roster.SerialNumber} - week starting {monday:dddd, dd MMM yyyy}",
			Columns = columns,
			Rows = Rows(roster),
			Footer = $"Staff: {roster.Lines.Count}     Total hours: {roster.Lines.Sum(RosterRules.TotalHours):0.##}",
			Sections =
			[
				new ReportSection("Notes", roster.Notes)
			],
			DisplayName = $"{roster.SerialNumber}_Roster_{monday:yyyyMMdd}"
		});
	}

	/// <summary>The cell text for one weekday; "OFF" on a day the roster marks as off.</summary>
	internal static string Cell(RosterLine line, int day)
	{
		// The indexer is read with 0 for Monday through 6 for Sunday, matching the order of the
		// columns.
		var text = line[day];
		return RosterRules.IsOff(text) ? "OFF" : text;
	}
}
