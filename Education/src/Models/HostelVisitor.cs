using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// A visitor who comes to the hostel to see a student - a parent, a guardian, a friend. A register of
/// who walked in, who they came to see, and when they left again.
/// </summary>
public class HostelVisitor : EduEntity
{
    /// <summary>The student they came to see.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student they came to see.</summary>
    public Student? Student { get; set; }

    /// <summary>Who the visitor is, in plain words such as Father or Friend.</summary>
    [StringLength(60)]
    public string? Relation { get; set; }

    /// <summary>A phone number to reach the visitor on.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>The ID the visitor showed at the gate.</summary>
    [StringLength(60)]
    public string? IdShown { get; set; }

    /// <summary>Why the visitor came.</summary>
    [StringLength(200)]
    public string? Purpose { get; set; }

    /// <summary>The date and time the visitor came in.</summary>
    public DateTime InAt { get; set; }

    /// <summary>The date and time the visitor left, blank until they have gone.</summary>
    public DateTime? OutAt { get; set; }

    /// <summary>The visitor's name.</summary>
    [Required(ErrorMessage = "The Visitor's name is required.")]
    [StringLength(100)]
    public string VisitorName { get; set; } = string.Empty;

    /// <summary>For entering the date the visitor came in.</summary>
    [NotMapped]
    public DateTime InDay
    {
        // Keeps the time of day already entered, so the arrival day can be corrected without
        // re-entering the time.
        get => InAt.Date;
        set => InAt = value.Date + InAt.TimeOfDay;
    }

    /// <summary>For entering the time the visitor came in.</summary>
    [NotMapped]
    public TimeSpan? InTime
    {
        get => InAt.TimeOfDay;
        // A cleared time records arrival at midnight of the arrival day, since InAt cannot be
        // blank.
        set => InAt = InAt.Date + (value ?? TimeSpan.Zero);
    }

    /// <summary>For entering the time the visitor left.</summary>
    [NotMapped]
    public TimeSpan? OutTime
    {
        get => OutAt?.TimeOfDay;
        // The departure is always put on the arrival day, so a visit past midnight records a
        // leaving time earlier than the arrival; for example, in at 22:00 and out at 01:00 reads
        // as out at 01:00 the same day. Clearing the time clears OutAt.
        set => OutAt = value == null ? null : InAt.Date + value.Value;
    }
}
