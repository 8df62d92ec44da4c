using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// A student enrolled in the school. The class, section and roll number that
/// change between academic years are also kept per year in
/// <see cref="StudentYear"/>.
/// </summary>
public class Student : EduEntity, IActivatable
{
    /// <summary>The student's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The date of birth, <see langword="null"/> if unknown.</summary>
    public DateTime? DateOfBirth { get; set; }

    /// <summary>The gender.</summary>
    public Gender Gender { get; set; }

    /// <summary>The student's own phone, where one exists.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>The student's own email address, where one exists.</summary>
    [OptionalEmail]
    [StringLength(150)]
    public string? Email { get; set; }

    /// <summary>The residential address, if recorded.</summary>
    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>The city, if recorded.</summary>
    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>The blood group, where a school records it.</summary>
    [StringLength(10)]
    public string? BloodGroup { get; set; }

    /// <summary>The nationality, where a school records it.</summary>
    [StringLength(50)]
    public string? Nationality { get; set; }

    /// <summary>The primary guardian's name.</summary>
    [Required(ErrorMessage = "The Guardian Name is required.")]
    [StringLength(150)]
    public string GuardianName { get; set; } = string.Empty;

    /// <summary>The primary guardian's phone number.</summary>
    [Required(ErrorMessage = "The Guardian Phone is required.")]
    [StringLength(30)]
    [PhoneNumber]
    public string GuardianPhone { get; set; } = string.Empty;

    /// <summary>The father's name, if recorded.</summary>
    [StringLength(150)]
    public string? FatherName { get; set; }

    /// <summary>The mother's name, if recorded.</summary>
    [StringLength(150)]
    public string? MotherName { get; set; }

    /// <summary>The primary guardian's relation to the student.</summary>
    public GuardianRelation GuardianRelation { get; set; }

    /// <summary>The current roll number, where a school uses one.</summary>
    [StringLength(20)]
    public string? RollNumber { get; set; }

    /// <summary>The date of admission to the school.</summary>
    public DateTime AdmissionDate { get; set; }

    /// <summary>The current student status.</summary>
    public StudentStatus Status { get; set; } = StudentStatus.Studying;

    /// <summary>The current class.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Class is required.")]
    public int ClassId { get; set; }

    /// <summary>The current class.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The current section, <see langword="null"/> when none.</summary>
    public int? SectionId { get; set; }

    /// <summary>The current section.</summary>
    public Section? Section { get; set; }

    /// <summary>The current section, or <c>0</c> where there is none — the value
    /// the lookup fields bind on for an optional reference.</summary>
    [NotMapped]
    public int SectionIdOrZero
    {
        // A missing section reads as 0, so the lookup shows no selection rather than failing on a
        // null value.
        get => SectionId ?? 0;
        // Zero is stored back as null, never as section 0; any other value, including a negative
        // one, is kept as given. A round trip is lossless: null reads as 0 and writes back as
        // null, 5 reads as 5 and writes back as 5. Setting this property and SectionId both write
        // the same field, so the last assignment wins. The Section navigation is not touched here,
        // so after a change it can still hold the old section until it is reloaded, and
        // ClassAndSection, which reads that navigation, can show the old name meanwhile. Because
        // the property is not mapped, queries must filter on SectionId, not on this value.
        set => SectionId = value == 0 ? null : value;
    }

    /// <summary>The current academic year.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Academic Year is required.")]
    public int AcademicYearId { get; set; }

    /// <summary>The current academic year.</summary>
    public AcademicYear? AcademicYear { get; set; }

    /// <summary>Whether the record is active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The student's name, qualified with the serial number.
    /// </summary>
    [NotMapped]
    public string Display => $"{SerialNumber} - {Name}";

    /// <summary>Class and section, for the lists and the report header.</summary>
    [NotMapped]
    public string ClassAndSection => Class is null
        ? string.Empty
        : Section is null ? Class.Name : $"{Class.Name} - {Section.Name}";

    /// <summary>
    /// One row per academic year — class, section, roll number and result.
    /// </summary>
    public List<StudentYear> Years { get; set; } = [];

    #region No-Due — concession, leaving the school and the application it came from

    /// <summary>
    /// The fee concession agreed for this student, as a percentage — zero for
    /// no concession.
    /// </summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The Fee Concession % must be between 0 and 100.")]
    public decimal ConcessionPercent { get; set; }

    /// <summary>Why the concession was agreed.</summary>
    [StringLength(150)]
    public string? ConcessionReason { get; set; }

    /// <summary>
    /// The date the student left the school; <see langword="null"/> while the
    /// student is on the rolls.
    /// </summary>
    public DateTime? LeftDate { get; set; }

    /// <summary>
    /// The admission application this student record was converted from, if any.
    /// </summary>
    public int? ApplicationId { get; set; }

    #endregion
}
