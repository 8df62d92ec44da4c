using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// A student's request to leave the hostel for a little while - to go home for a wedding, to a doctor,
/// or just for the day. It records when the student goes, when they are due back and when they returned.
/// </summary>
public class OutPass : EduEntity
{
    /// <summary>The student leaving.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student leaving.</summary>
    public Student? Student { get; set; }

    /// <summary>Where the student is going, if they are not simply out for the day.</summary>
    [StringLength(150)]
    public string? Destination { get; set; }

    /// <summary>Why the student is leaving the hostel.</summary>
    [Required(ErrorMessage = "The Reason is required.")]
    [StringLength(200)]
    public string Reason { get; set; } = string.Empty;

    /// <summary>Who is taking the student away, for a minor.</summary>
    [StringLength(100)]
    public string? EscortName { get; set; }

    /// <summary>The date and time the student leaves the hostel.</summary>
    public DateTime OutAt { get; set; }

    /// <summary>The date and time the student is due back.</summary>
    public DateTime ExpectedBackAt { get; set; }

    /// <summary>The date and time the student actually got back, once they have.</summary>
    public DateTime? ReturnedAt { get; set; }

    /// <summary>Who signed the pass.</summary>
    [StringLength(100)]
    public string? ApprovedBy { get; set; }

    /// <summary>Anything else worth noting.</summary>
    [StringLength(300)]
    public string? Remarks { get; set; }

    /// <summary>Where it stands.</summary>
    public OutPassStatus Status { get; set; } = OutPassStatus.Requested;

    /// <summary>For entering the date the student leaves.</summary>
    [NotMapped]
    public DateTime OutDay
    {
        // The date half of OutAt; the time half is kept by OutTime, so setting one never disturbs
        // the other.
        get => OutAt.Date;
        // Keeps the existing time of day, so entering the day first and the time after, or the
        // other way round, gives the same moment.
        set => OutAt = value.Date + OutAt.TimeOfDay;
    }

    /// <summary>For entering the time the student leaves.</summary>
    [NotMapped]
    public TimeSpan? OutTime
    {
        get => OutAt.TimeOfDay;
        // A cleared time becomes midnight of the same day rather than clearing the departure,
        // since OutAt cannot be blank.
        set => OutAt = OutAt.Date + (value ?? TimeSpan.Zero);
    }

    /// <summary>For entering the date the student is due back.</summary>
    [NotMapped]
    public DateTime BackDay
    {
        get => ExpectedBackAt.Date;
        // Keeps the due-back time already entered, so changing only the day moves the return by
        // whole days.
        set => ExpectedBackAt = value.Date + ExpectedBackAt.TimeOfDay;
    }

    /// <summary>For entering the time the student is due back.</summary>
    [NotMapped]
    public TimeSpan? BackTime
    {
        get => ExpectedBackAt.TimeOfDay;
        // A cleared time sets the due-back moment to midnight, which makes a pass due back at the
        // very start of that day.
        set => ExpectedBackAt = ExpectedBackAt.Date + (value ?? TimeSpan.Zero);
    }

    /// <summary>The date the student actually came back, for entering.</summary>
    [NotMapped]
    public DateTime? ReturnedDay
    {
        get => ReturnedAt?.Date;
        // Clearing the day clears the whole return, since null plus a time stays null. A day
        // entered before any time gives midnight until the time is set.
        set => ReturnedAt = value?.Date + (ReturnedAt?.TimeOfDay ?? TimeSpan.Zero);
    }

    /// <summary>The time the student actually came back, for entering.</summary>
    [NotMapped]
    public TimeSpan? ReturnedTime
    {
        get => ReturnedAt?.TimeOfDay;
        // With no return day yet the date is null, so a time entered first is lost; enter the day
        // before the time.
        set => ReturnedAt = ReturnedAt?.Date + (value ?? TimeSpan.Zero);
    }

    /// <summary>Is the student out of the hostel at that moment?</summary>
    public bool IsOutAt(DateTime moment) => Status == OutPassStatus.Approved
        && OutAt <= moment;

    /// <summary>Is the student overdue back? True once they should be in and are not.</summary>
    public bool IsLate(DateTime now) => Status switch
    {
        OutPassStatus.Approved => now > ExpectedBackAt,
        OutPassStatus.Returned => ReturnedAt > ExpectedBackAt,
        _ => false
    };
}
