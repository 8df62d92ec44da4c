using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// A class in the school or college - Grade 6 or Semester 1 - that students are grouped under. It
/// carries one or more <see cref="Sections"/>, which is where the students actually sit.
/// </summary>
public class SchoolClass : EduEntity, IActivatable
{
    /// <summary>The department the class belongs to, such as Computer Science for a Semester 1 BCA class. Blank for a school class.</summary>
    public int? DepartmentId { get; set; }

    /// <summary>The department the class belongs to, such as Computer Science for a Semester 1 BCA class. Blank for a school class.</summary>
    public EduDepartment? Department { get; set; }

    /// <summary>The class a student is promoted to - Grade 5 promotes to Grade 6. Blank for the last class, which graduates.</summary>
    public int? NextClassId { get; set; }

    /// <summary>The short code, such as G6 or S1CS.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The class's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Where the class sits in the order of classes, lowest first.</summary>
    [Range(1, 99, ErrorMessage = "The Level must be between 1 and 99.")]
    public int Level { get; set; } = 1;

    /// <summary>An inactive class is kept on file but left off the lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The class's sections, A, B and so on.</summary>
    public List<Section> Sections { get; set; } = [];

    /// <summary>The subjects taught in this class.</summary>
    public List<ClassSubject> Subjects { get; set; } = [];

    /// <summary>For entering the department as a number rather than nothing.</summary>
    [NotMapped]
    public int DepartmentIdOrZero
    {
        // Zero stands for no department, the case of a school class.
        get => DepartmentId ?? 0;
        // Zero is saved as null rather than as a department number, so the class is left without a
        // department.
        set => DepartmentId = value == 0 ? null : value;
    }

    /// <summary>For entering the next class as a number rather than nothing.</summary>
    [NotMapped]
    public int NextClassIdOrZero
    {
        // Zero stands for no next class, the last class that graduates.
        get => NextClassId ?? 0;
        // Zero is saved as null, marking the class as the last one; any other number is saved as
        // is, including the class's own.
        set => NextClassId = value == 0 ? null : value;
    }

    /// <summary>The class label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
