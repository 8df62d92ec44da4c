using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// A teacher, lecturer or other member of staff of the school or college.
/// </summary>
public class Teacher : EduEntity, IActivatable
{
    /// <summary>Teaching staff, or other staff such as the accountant, the warden or a clerk.</summary>
    public StaffType StaffType { get; set; } = StaffType.Teaching;

    /// <summary>The teacher's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>A phone number to reach the teacher on.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>An email address, if the teacher has one.</summary>
    [StringLength(150)]
    [OptionalEmail]
    public string? Email { get; set; }

    /// <summary>The teacher's designation, such as Lecturer or Headmaster.</summary>
    [StringLength(100)]
    public string? Designation { get; set; }

    /// <summary>The qualification the teacher holds, such as M.Sc or B.Ed.</summary>
    [StringLength(150)]
    public string? Qualification { get; set; }

    /// <summary>The department the teacher belongs to.</summary>
    public int? DepartmentId { get; set; }

    /// <summary>The department the teacher belongs to.</summary>
    public EduDepartment? Department { get; set; }

    /// <summary>The staff member's employee record, where one is linked.</summary>
    public int? EmployeeId { get; set; }

    /// <summary>An inactive teacher is kept on file but left off the lists used to assign subjects.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>For entering the department as a number rather than nothing.</summary>
    [NotMapped]
    public int DepartmentIdOrZero
    {
        // Zero stands for no department, for an editor that cannot hold a blank number.
        get => DepartmentId ?? 0;
        // Zero is saved as null, leaving the teacher without a department rather than pointing at
        // a department numbered zero.
        set => DepartmentId = value == 0 ? null : value;
    }

    /// <summary>The teacher label for lookups.</summary>
    [NotMapped]
    public string Display => SerialNumber + " - " + Name;
}
