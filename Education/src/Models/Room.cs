using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// A class room or lab of the school or college - Room 101, Computer Lab 1. A room may also serve
/// as an exam hall, with rows and columns of desks for the seating plan.
/// </summary>
public class Room : EduEntity, IActivatable
{
    /// <summary>The short code, such as 101 or LAB1.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The room's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The block or floor the room is in.</summary>
    [StringLength(100)]
    public string? Block { get; set; }

    /// <summary>How many students the room seats. Zero means it is not limited.</summary>
    [Range(0, 9999, ErrorMessage = "The Capacity cannot be negative.")]
    public int Capacity { get; set; }

    /// <summary>Whether exams are held in this room.</summary>
    public bool IsExamHall { get; set; }

    /// <summary>How many rows of desks the room has, for the seating plan.</summary>
    [Range(0, 99, ErrorMessage = "Rows must be between 0 and 99.")]
    public int SeatRows { get; set; }

    /// <summary>How many columns of desks the room has, for the seating plan.</summary>
    [Range(0, 99, ErrorMessage = "Columns must be between 0 and 99.")]
    public int SeatColumns { get; set; }

    /// <summary>An inactive room is kept on file but left off the lists used to enrol students and set up exams.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>How many students an exam can be seated in - rows by columns.</summary>
    [NotMapped]
    public int ExamCapacity => SeatRows * SeatColumns;

    /// <summary>The room label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
