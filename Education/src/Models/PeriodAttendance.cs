using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>A student's attendance for a timetable period.</summary>
public class PeriodAttendance
{
    /// <summary>The unique identifier.</summary>
    public int Id { get; set; }

    /// <summary>The date.</summary>
    public DateTime Date { get; set; }

    /// <summary>The student.</summary>
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The period number on the day's timetable.</summary>
    public int PeriodNumber { get; set; }

    /// <summary>The class marked.</summary>
    public int ClassId { get; set; }

    /// <summary>The section marked, <see langword="null"/> when none.</summary>
    public int? SectionId { get; set; }

    /// <summary>The subject of the period, if recorded.</summary>
    public int? SubjectId { get; set; }

    /// <summary>The subject of the period, if recorded.</summary>
    public Subject? Subject { get; set; }

    /// <summary>The attendance status.</summary>
    public AttendanceStatus Status { get; set; } = AttendanceStatus.Present;

    /// <summary>Who marked the attendance.</summary>
    [StringLength(256)]
    public string? MarkedBy { get; set; }

    /// <summary>The UTC timestamp the attendance was marked.</summary>
    public DateTime MarkedUtc { get; set; }
}
