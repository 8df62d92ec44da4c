/*
 * Groups an organisation's name, contact text, colour and an optional picture path, which defaults
 * to null.
 */
namespace HumanResource.Reports.Development;

public sealed record ReportBrand(
    string Organisation,
    string AddressAndContact,
    string BrandColor,
    string? BandPicturePath = null);
