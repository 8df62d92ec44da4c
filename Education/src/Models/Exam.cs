using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>An examination (Unit Test 1, Midterm, Final): a group of papers,
/// one per class and subject.</summary>
public class Exam : EduEntity, IActivatable
{
    /// <summary>
    /// The name is required and limited to 100 characters.
    /// </summary>
    [Required(ErrorMessage = "The Name is required."), StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public ExamType ExamType { get; set; } = ExamType.Quarterly;

    /// <summary>
    /// The lower bound of 1 makes the unset default of 0 fail validation, so an exam cannot be
    /// saved without a year.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Academic Year is required.")]
    public int AcademicYearId { get; set; }
    public AcademicYear? AcademicYear { get; set; }

    public DateTime StartDate { get; set; }
    /// <summary>
    /// Null when no end date has been set.
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>The exam fee. Zero means the exam is not billed.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Examination Fee cannot be negative.")]
    public decimal ExamFee { get; set; }

    /// <summary>The annual examination.</summary>
    public bool IsFinal { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>True once the results have been published.</summary>
    public bool IsPublished { get; set; }

    /// <summary>
    /// Computed for display only and not stored.
    /// </summary>
    [NotMapped]
    public string Display => $"{SerialNumber} - {Name}";

    /// <summary>
    /// Each exam holds one paper per class and subject.
    /// </summary>
    public List<ExamPaper> Papers { get; set; } = [];
}

/// <summary>One paper: a subject taken by a class on a date.</summary>
public class ExamPaper
{
    public int Id { get; set; }

    public int ExamId { get; set; }
    public Exam? Exam { get; set; }

    public int ClassId { get; set; }
    public SchoolClass? Class { get; set; }

    public int SubjectId { get; set; }
    public Subject? Subject { get; set; }

    /// <summary>
    /// The paper's own date, which may differ from the exam's start date.
    /// </summary>
    public DateTime ExamDate { get; set; }

    /// <summary>The session the paper is taken in.</summary>
    public ExamSession Session { get; set; } = ExamSession.Forenoon;

    /// <summary>The start time of day (HH:mm).</summary>
    [StringLength(5)]
    public string? StartTime { get; set; }

    /// <summary>The duration in minutes, 0 to 600.</summary>
    [Range(0, 600, ErrorMessage = "The Duration must be between 0 and 600 minutes.")]
    public int DurationMinutes { get; set; } = 180;

    /// <summary>
    /// Passing marks are meant to fall between zero and the maximum marks; nothing here enforces
    /// it.
    /// </summary>
    public decimal MaxMarks { get; set; } = 100;
    public decimal PassingMarks { get; set; } = 35;

    /// <summary>The order in which the paper is listed.</summary>
    public int SortOrder { get; set; }
}

/// <summary>One student's marks in one paper.</summary>
public class StudentMark
{
    public int Id { get; set; }

    public int ExamPaperId { get; set; }
    public ExamPaper? ExamPaper { get; set; }

    public int StudentId { get; set; }
    public Student? Student { get; set; }

    /// <summary>Null when no marks have been entered.</summary>
    public decimal? MarksObtained { get; set; }

    /// <summary>
    /// An absent student may have no marks entered, so MarksObtained can stay null.
    /// </summary>
    public bool IsAbsent { get; set; }

    [StringLength(100)]
    public string? Remarks { get; set; }
}

/// <summary>One seat in the hall plan: which student sits in which room for
/// which paper.</summary>
public class HallSeat
{
    public int Id { get; set; }

    public int ExamId { get; set; }
    public Exam? Exam { get; set; }

    /// <summary>
    /// The date and session are held on the seat as well as on its paper, so seats can be grouped
    /// by sitting.
    /// </summary>
    public DateTime ExamDate { get; set; }

    /// <summary>The session the seat's paper is taken in.</summary>
    public ExamSession Session { get; set; }

    public int RoomId { get; set; }
    public Room? Room { get; set; }

    public int StudentId { get; set; }
    public Student? Student { get; set; }

    public int ExamPaperId { get; set; }
    public ExamPaper? ExamPaper { get; set; }

    /// <summary>
    /// Seat number, row and column place the student within the room.
    /// </summary>
    public int SeatNumber { get; set; }
    public int SeatRow { get; set; }
    public int SeatColumn { get; set; }
}
