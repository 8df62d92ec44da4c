using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>A student's daily attendance for a class and section.</summary>
public class StudentAttendance
{
    /// <summary>The unique identifier.</summary>
    public int Id { get; set; }

    /// <summary>The attendance date.</summary>
    public DateTime Date { get; set; }

    /// <summary>The student.</summary>
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The class marked.</summary>
    public int ClassId { get; set; }

    /// <summary>The section marked, <see langword="null"/> when none.</summary>
    public int? SectionId { get; set; }

    /// <summary>The attendance status.</summary>
    public AttendanceStatus Status { get; set; } = AttendanceStatus.Present;

    /// <summary>An optional remark recorded with the mark.</summary>
    [StringLength(150)]
    public string? Remarks { get; set; }

    /// <summary>Who marked the attendance.</summary>
    [StringLength(256)]
    public string? MarkedBy { get; set; }

    /// <summary>The UTC timestamp the attendance was marked.</summary>
    public DateTime MarkedUtc { get; set; }
}
