using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// A student's class, section and result in one academic year — the data that
/// changes between years while the student's identity stays.
/// </summary>
public class StudentYear
{
    /// <summary>The unique identifier.</summary>
    public int Id { get; set; }

    /// <summary>The student.</summary>
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The academic year.</summary>
    public int AcademicYearId { get; set; }

    /// <summary>The academic year.</summary>
    public AcademicYear? AcademicYear { get; set; }

    /// <summary>The class that year.</summary>
    public int ClassId { get; set; }

    /// <summary>The class that year.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The section that year, <see langword="null"/> when none.</summary>
    public int? SectionId { get; set; }

    /// <summary>The roll number that year, where the school uses one.</summary>
    [StringLength(20)]
    public string? RollNumber { get; set; }

    /// <summary>The year result.</summary>
    public YearResult Result { get; set; } = YearResult.InProgress;
}
