using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// What part an employee plays in development — supervisor, coach, L&amp;D officer, HR development, HR admin,
/// group manager. An employee can hold more than one.
/// </summary>
public class DevelopmentRole : HrEntity
{
    [Range(1, int.MaxValue, ErrorMessage = "The Employee field is required.")]
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public bool IsSupervisor { get; set; }
    public bool IsCoach { get; set; }
    /// <summary>Focal point for LMS ↔ HR Development integration.</summary>
    public bool IsFocalPoint { get; set; }
    /// <summary>Listed against committee actions as the committee itself.</summary>
    public bool IsCommitteeMember { get; set; }
    public bool IsLdOfficer { get; set; }
    public bool IsHrDevelopment { get; set; }
    public bool IsHrAdmin { get; set; }
    public bool IsGroupManager { get; set; }
    /// <summary>
    /// Default keeps a new role record in force.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Joins only the flags that are set, in this fixed order; with none set the result is an empty
    /// string.
    /// </summary>
    [NotMapped]
    public string Roles => string.Join(", ",
        new[] { IsSupervisor ? "Supervisor" : null, IsCoach ? "Coach" : null, IsLdOfficer ? "L&D officer" : null,
                IsHrDevelopment ? "HR development" : null, IsHrAdmin ? "HR admin" : null, IsGroupManager ? "Group manager" : null,
                IsFocalPoint ? "Focal point" : null, IsCommitteeMember ? "Committee" : null }
        .Where(r => r is not null));
}
