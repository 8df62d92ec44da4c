/*
 * Produces a no-due certificate for an employee's relieving request as a DevExpress report.
 * BuildAsync reads the request, its employee and department, and the employee's assets from the
 * database without change tracking, then passes them to Build. Build needs no database. It turns
 * each asset into a row of preformatted text, chooses the certificate wording by asset count, and
 * fills a DevelopmentReportBuilder.Options that DevelopmentReportBuilder.Create turns into the
 * report.
 */
using DevExpress.XtraReports.UI;

using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports.Development;

using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports;

/// <summary>
/// Holds no state, so its methods keep nothing between calls.
/// </summary>
public static class NoDueReport
{
    /// <summary>
    /// Loads the department along with the employee so Build can print its name without further
    /// queries. It yields a report only for an existing request whose HasNoDue is true.
    /// </summary>
    public static async Task<XtraReport?> BuildAsync(HumanResourceDbContext db, int requestId, ReportBrand brand)
    {
        var request = await db.RelievingRequests.AsNoTracking()
            .Include(r => r.Employee).ThenInclude(e => e!.Department)
            .FirstOrDefaultAsync(r => r.Id == requestId);
        // Returns null both when the request is missing and when no-due is not set, so callers
        // cannot tell the two apart.
        if (request is not { HasNoDue: true })
        {
            return null;
        }

        // Every asset ever issued to the employee is listed, not only those tied to this request,
        // oldest issue first.
        var assets = await db.EmployeeAssets.AsNoTracking()
            .Where(a => a.EmployeeId == request.EmployeeId)
            .OrderBy(a => a.IssuedOn)
            .ToListAsync();

        return Build(request, assets, brand);
    }

    /// <summary>
    /// Works only on the values passed in, so it can be used with data from any source. Dates are
    /// printed in the dd-MMM-yyyy pattern. A return condition of None prints as empty text, and any
    /// other condition prints its enum name.
    /// </summary>
    public static XtraReport Build(RelievingRequest request, IReadOnlyList<EmployeeAsset> assets, ReportBrand brand)
    {
        // The employee may be null; names then print as empty text rather than failing.
        var employee = request.Employee;
        // Row numbers start at 1, so the third asset shows "3".
        var rows = assets.Select((a, index) => new Row(
            (index + 1).ToString(),
            $"{a.AssetType}: {a.Description}",
            a.Identifier ?? string.Empty,
            a.IssuedOn.ToString("dd-MMM-yyyy"),
            a.ReturnedOn?.ToString("dd-MMM-yyyy") ?? string.Empty,
            a.ReturnCondition == AssetCondition.None ? string.Empty : a.ReturnCondition.ToString())).ToList();

        // The wording depends on whether any asset was issued, so an employee with none is not
        // said to have returned assets.
        var certificate = assets.Count == 0
            ? "This is to certify that " + employee?.Name + " held no asset of the company, and that nothing is due from them to the company."
            : "This is to certify that " + employee?.Name + " has returned every asset of the company listed above, and that nothing is due from them to the company.";

        // With no assets, the table heading is null, the columns are empty and the rows are null,
        // so the rows built above go unused. The certificate section always ends with the sentence
        // about releasing the final month's salary. String concatenation treats a null employee
        // name as empty text, so for a missing employee the display name ends in _NoDue_.
        var options = new DevelopmentReportBuilder.Options
        {
            Organisation = brand.Organisation,
            Tagline = brand.AddressAndContact,
            BrandColor = brand.BrandColor,
            BandPicturePath = brand.BandPicturePath,
            Title = "No Due Certificate",
            Subtitle = request.SerialNumber + " - " + employee?.Name,
            Fields =
            [
                new ReportField("Employee", employee?.Name + " (" + employee?.SerialNumber + ")"),
                new ReportField("Designation", employee?.Designation),
                new ReportField("Department", employee?.Department?.Name),
                new ReportField("Joined", employee?.JoinedDate.ToString("dd-MMM-yyyy")),
                new ReportField("Relieving requested", request.RequestedOn.ToString("dd-MMM-yyyy")),
                new ReportField("Notice period", $"{request.NoticeDays} day(s)"),
                new ReportField("Last working day", request.LastWorkingDay.ToString("dd-MMM-yyyy")),
                new ReportField("Certificate issued", request.NoDueIssuedOn?.ToString("dd-MMM-yyyy")),
            ],
            TableHeading = assets.Count == 0 ? null : "Assets held and returned",
            Columns = assets.Count == 0 ? System.Array.Empty<ReportColumn>() :
            [
                new ReportColumn("No", "#", 0.4f),
                new ReportColumn("Asset", "Asset", 3.6f),
                new ReportColumn("Identifier", "Serial / reg no", 1.8f),
                new ReportColumn("Issued", "Issued", 1.2f),
                new ReportColumn("Returned", "Returned", 1.2f),
                new ReportColumn("Condition", "Condition", 1.1f),
            ],
            Rows = assets.Count == 0 ? null : rows,
            Sections =
            [
                new ReportSection(
                    "Certificate",
                    certificate + " The salary of the final month may be released."),
                new ReportSection(
                    "Signatures",
                    "Issued by: ____________________          Employee: ____________________"),
            ],
            DisplayName = request.SerialNumber + "_NoDue_" + employee?.Name,
        };

        return DevelopmentReportBuilder.Create(options);
    }

    /// <summary>
    /// Holds one table line as display text, and its property names match the keys given to the
    /// columns, such as No and Condition.
    /// </summary>
    public sealed record Row(string No, string Asset, string Identifier, string Issued, string Returned, string Condition);
}
