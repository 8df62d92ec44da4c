using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>A student's stay: a bed in a hostel room from a date until the room is vacated.</summary>
public class HostelAllotment : EduEntity
{
    /// <summary>The student staying.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student staying.</summary>
    public Student? Student { get; set; }

    /// <summary>The room.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Room is required.")]
    public int RoomId { get; set; }

    /// <summary>The room.</summary>
    public HostelRoom? Room { get; set; }

    /// <summary>The bed within the room; zero for no particular bed.</summary>
    [Range(0, 999, ErrorMessage = "The Bed cannot be negative.")]
    public int BedNumber { get; set; }

    /// <summary>The first day of the stay.</summary>
    public DateTime FromDate { get; set; }

    /// <summary>The last day of the stay; <see langword="null"/> while the student stays on.</summary>
    public DateTime? VacatedOn { get; set; }

    /// <summary>Whether the student takes meals at the mess.</summary>
    public bool TakesMess { get; set; }

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }
}
