using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports.Development;
using HumanResource.Services;

namespace HumanResource.Reports;

/// <summary>
/// The year end statement of salary and TDS handed to an employee at the end of the tax year.
/// </summary>
/// <remarks>
/// <para>
/// Month by month it shows what the payroll computed - gross, PF, ESI, professional tax, TDS and
/// net - followed by the totals of the year.
/// </para>
/// <para>
/// This is a statement of salary <b>paid and tax deducted</b>, not a Form 16.
/// </para>
/// <para>
/// The income tax estimate is only a guide: it is worked out from the pay rate for the whole year.
/// </para>
/// </remarks>
public static class TaxStatementReport
{
	/// <summary>
	/// A month of the statement; its property names are the keys of the table columns below.
	/// </summary>
	public sealed record Row(string Month, decimal Gross, decimal Pf, decimal Esi, decimal ProfessionalTax, decimal Tds, decimal Net);

	/// <summary>What the statement is, and that it is not a Form 16.</summary>
	public const string Note =
		"This is a statement of salary paid and tax deducted, for the employee's own records. " +
		"It is not Form 16.";

	/// <summary>
	/// Builds the statement for one employee's tax year; null when there is no detail for it.
	/// </summary>
	/// <remarks>
	/// <paramref name="fullPan"/> is passed on to the detail lookup and decides whether the complete PAN prints.
	/// </remarks>
	public static async Task<XtraReport?> BuildAsync(
		HumanResourceDbContext db, int employeeId, int yearStart, ReportBrand brand, bool fullPan = false, string? tan = null)
	{
		var detail = await TaxStatements.DetailAsync(db, employeeId, yearStart, fullPan);
		return detail == null ? null : Build(detail, brand, tan);
	}

	public static XtraReport Build(TaxStatementDetail detail, ReportBrand brand, string? tan = null)
	{
		var employee = detail.Employee;
		var totals = detail.Totals;

		// Months print in the order the detail gives them, each labelled like "Apr 2025".
		var rows = detail.Months.Select(m => new Row(
			m.Month.ToString("MMM yyyy"), m.Gross, m.Pf, m.Esi, m.ProfessionalTax, m.Tds, m.NetPay)).ToList();

		var fields = new List<ReportField>
		{
			new("Employee", $"{employee.Name} ({employee.SerialNumber})"),
			new("Tax year", $"{detail.YearLabel} (April {detail.YearStart} to March {detail.YearStart + 1})"),
			new("Designation", employee.Designation),
			new("Department", employee.Department?.Name)
		};
		// A null PAN leaves the row out entirely instead of printing an empty value.
		if (detail.Pan != null)
		{
			fields.Add(new ReportField("PAN", detail.Pan));
		}
		// The TAN row appears only when a non-blank value is passed in; a blank string is treated
		// the same as null.
		if (!string.IsNullOrWhiteSpace(tan))
		{
			fields.Add(new ReportField("Employer's TAN", tan));
		}
		// The months paid come from the totals, not from the count of table rows.
		fields.Add(new ReportField("Months paid", totals.MonthsPaid.ToString()));

		var sections = new List<ReportSection>();
		// The declarations section is left out when there are none, so an empty heading never
		// prints.
		if (detail.Declarations.Count > 0)
		{
			sections.Add(new ReportSection(
				"Tax declarations of the year",
				string.Join(Environment.NewLine, detail.Declarations.Select(d =>
					$"{d.SerialNumber}  {TaxEstimator.Label(d.Section)} - {d.Description}: declared {d.DeclaredAmount:N2}" +
					(d.Status == TaxDeclarationStatus.Approved ? $", approved {d.ApprovedAmount:N2}" : " (" + TaxEstimator.Label(d.Status) + ")")))));
		}

		var estimate = detail.Estimate;
		// No estimate means no estimate section, while the closing note always prints.
		if (estimate != null)
		{
			sections.Add(new ReportSection(
				"Estimate of the year's tax",
				$"Declared deductions {estimate.DeclaredBenefits:N2}. " +
				$"Estimated tax for {detail.YearLabel} ({estimate.Regime} regime, rates of 2025-26): {estimate.TotalTax:N2}. " +
				$"TDS deducted so far {totals.Tds:N2} - {(totals.ShortOrExcessText.Length == 0 ? "even" : totals.ShortOrExcessText.ToLowerInvariant())}. " +
				"The estimate is worked out from the pay rate for the whole year and is only a guide."));
		}

		// Added last, so the note always comes after the declarations and the estimate.
		sections.Add(new ReportSection("Note", Note));

		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
		{
			Organisation = brand.Organisation,
			Tagline = brand.AddressAndContact,
			BrandColor = brand.BrandColor,
			BandPicturePath = brand.BandPicturePath,
			Title = "Annual Tax Statement",
			Subtitle = detail.YearLabel + " - " + employee.Name,
			Fields = fields,
			TableHeading = "Salary paid and tax deducted, month by month",
			Columns =
			[
				new ReportColumn("Month", "Month", 1.3f),
				new ReportColumn("Gross", "Gross", 1.3f, Right: true, Format: "{0:N2}"),
				new ReportColumn("Pf", "PF", 1.1f, Right: true, Format: "{0:N2}"),
				new ReportColumn("Esi", "ESI", 1.1f, Right: true, Format: "{0:N2}"),
				new ReportColumn("ProfessionalTax", "Professional tax", 1.3f, Right: true, Format: "{0:N2}"),
				new ReportColumn("Tds", "TDS", 1.1f, Right: true, Format: "{0:N2}"),
				new ReportColumn("Net", "Net pay", 1.3f, Right: true, Format: "{0:N2}")
			],
			Rows = rows,
			Footer =
				$"Total for {detail.YearLabel}: gross {totals.Gross:N2}, PF {totals.Pf:N2}, ESI {totals.Esi:N2}, professional tax {totals.ProfessionalTax:N2}, " +
				$"TDS {totals.Tds:N2}, net pay {totals.NetPay:N2}.",
			Sections = sections,
			DisplayName = "TaxStatement_" + detail.YearLabel + "_" + employee.Name
		});
	}
}
