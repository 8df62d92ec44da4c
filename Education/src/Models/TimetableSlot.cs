using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>One period of one class's timetable: a subject taught by a teacher
/// in a room. SectionId null means every section of the class.</summary>
public class TimetableSlot : EduEntity
{
    [Range(1, int.MaxValue, ErrorMessage = "The Class is required.")]
    public int ClassId { get; set; }
    public SchoolClass? Class { get; set; }

    /// <summary>Null means every section of the class; a zero written through
    /// SectionIdOrZero is stored as null.</summary>
    public int? SectionId { get; set; }
    public Section? Section { get; set; }

    /// <summary>
    /// The zero-based view lets a picker use 0 for "none" while the stored column stays null;
    /// setting 0 clears the section.
    /// </summary>
    [NotMapped]
    public int SectionIdOrZero
    {
        get => SectionId ?? 0;
        set => SectionId = value == 0 ? null : value;
    }

    [Range(1, int.MaxValue, ErrorMessage = "The Subject is required.")]
    public int SubjectId { get; set; }
    public Subject? Subject { get; set; }

    public int? TeacherId { get; set; }
    public Teacher? Teacher { get; set; }

    /// <summary>
    /// As with the section, 0 means no teacher and is stored as null.
    /// </summary>
    [NotMapped]
    public int TeacherIdOrZero
    {
        get => TeacherId ?? 0;
        set => TeacherId = value == 0 ? null : value;
    }

    public int? RoomId { get; set; }
    public Room? Room { get; set; }

    /// <summary>
    /// As with the section, 0 means no room and is stored as null.
    /// </summary>
    [NotMapped]
    public int RoomIdOrZero
    {
        get => RoomId ?? 0;
        set => RoomId = value == 0 ? null : value;
    }
    public DayOfWeek Day { get; set; } = DayOfWeek.Monday;

    /// <summary>
    /// Periods run from 1 to 20 within a day.
    /// </summary>
    [Range(1, 20, ErrorMessage = "The Period must be between 1 and 20.")]
    public int PeriodNumber { get; set; } = 1;

    /// <summary>
    /// Times are held as five-character HH:mm text, so an end time before the start time is not
    /// caught here.
    /// </summary>
    [Required(ErrorMessage = "The Start time is required."), StringLength(5)]
    public string StartTime { get; set; } = "09:00";

    [Required(ErrorMessage = "The End time is required."), StringLength(5)]
    public string EndTime { get; set; } = "09:45";
}
