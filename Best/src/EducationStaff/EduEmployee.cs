/*
 * Immutable employee record with a one-line display label.
 */
namespace Best.EducationStaff;

public sealed record EduEmployee(int Id, string SerialNumber, string Name, string? Department, bool IsActive)
{
    /// <summary>
    /// With no department this yields "S1 - Ann"; otherwise " (Dept)" is appended.
    /// </summary>
    public string Display => SerialNumber + " - " + Name + (Department is null ? "" : " (" + Department + ")");
}
