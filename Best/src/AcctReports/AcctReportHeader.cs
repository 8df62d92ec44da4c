/*
 * Carries the letterhead, title, period, year label, optional cost centre, brand colour and footer
 * text for the top and bottom of a register.
 */
namespace Best.AcctReports;

public sealed record AcctReportHeader(
    string Organisation,
    string AddressLines,
    string ContactLines,
    string Title,
    string Period,
    string YearLabel,
    string? CostCentre = null,
    string BrandColor = "#5F368D",
    string? Footer = null
);
