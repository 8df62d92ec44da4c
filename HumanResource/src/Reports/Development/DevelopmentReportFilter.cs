namespace HumanResource.Reports.Development;

/// <summary>
/// Report period and optional department; a null DepartmentId leaves the report unfiltered by
/// department.
/// </summary>
public sealed record DevelopmentReportFilter(DateTime From, DateTime To, int? DepartmentId)
{
    /// <summary>The day the outstanding reports are counted overdue at; today when not given.</summary>
    public DateTime? AsAt { get; init; }

    /// <summary>A line naming what the report covers (such as the department), printed with its dates; none when null.</summary>
    public string? BrandingText { get; init; }
}
