namespace HumanResource.Reports.Development;

/// <summary>
/// Report period and optional department; a null DepartmentId leaves the report unfiltered by
/// department.
/// </summary>
public sealed record DevelopmentReportFilter(DateTime From, DateTime To, int? DepartmentId);
