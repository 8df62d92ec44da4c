using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// An admission application. Once accepted, <see cref="StudentId"/> points at
/// the student record created from it.
/// </summary>
public class AdmissionApplication : EduEntity
{
    /// <summary>The date the application was made.</summary>
    public DateTime ApplicationDate { get; set; }

    /// <summary>The applicant's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The academic year applied for.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Academic Year is required.")]
    public int AcademicYearId { get; set; }

    /// <summary>The academic year applied for.</summary>
    public AcademicYear? AcademicYear { get; set; }

    /// <summary>The class applied for.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Class is required.")]
    public int ClassId { get; set; }

    /// <summary>The class applied for.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The applicant's date of birth, <see langword="null"/> if unknown.</summary>
    public DateTime? DateOfBirth { get; set; }

    /// <summary>The applicant's gender.</summary>
    public Gender Gender { get; set; }

    /// <summary>The applicant's phone, where one exists.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>The applicant's email address, where one exists.</summary>
    [OptionalEmail]
    [StringLength(150)]
    public string? Email { get; set; }

    /// <summary>The applicant's residential address, if recorded.</summary>
    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>The city, if recorded.</summary>
    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>The guardian's name.</summary>
    [Required(ErrorMessage = "The Guardian Name is required.")]
    [StringLength(150)]
    public string GuardianName { get; set; } = string.Empty;

    /// <summary>The guardian's phone number.</summary>
    [Required(ErrorMessage = "The Guardian Phone is required.")]
    [StringLength(30)]
    [PhoneNumber]
    public string GuardianPhone { get; set; } = string.Empty;

    /// <summary>The guardian's relation to the applicant.</summary>
    public GuardianRelation GuardianRelation { get; set; }

    /// <summary>The previous school, if any.</summary>
    [StringLength(150)]
    public string? PreviousSchool { get; set; }

    /// <summary>The class at the previous school, if any.</summary>
    [StringLength(50)]
    public string? PreviousClass { get; set; }

    /// <summary>The workflow status.</summary>
    public ApplicationStatus Status { get; set; } = ApplicationStatus.Applied;

    /// <summary>The date of the accept or reject decision.</summary>
    public DateTime? DecisionDate { get; set; }

    /// <summary>Who made the decision.</summary>
    [StringLength(256)]
    public string? DecisionBy { get; set; }

    /// <summary>Remarks recorded with the decision.</summary>
    [StringLength(300)]
    public string? Remarks { get; set; }

    /// <summary>The created student record once accepted, otherwise <see langword="null"/>.</summary>
    public int? StudentId { get; set; }

    /// <summary>The admission number issued with the accepted student record.</summary>
    [StringLength(20)]
    public string? AdmissionNumber { get; set; }
}
