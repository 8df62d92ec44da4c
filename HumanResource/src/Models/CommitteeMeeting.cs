using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>One regular committee meeting and the cases taken at it.</summary>
public class CommitteeMeeting : HrEntity
{
    public DateTime? MeetingDate { get; set; }
    public TimeSpan? FromTime { get; set; }
    public TimeSpan? ToTime { get; set; }

    [StringLength(200)]
    public string? Venue { get; set; }

    /// <summary>Attendees as a comma list of employee Ids — one column for the SQL Server side.</summary>
    [StringLength(500)]
    public string? AttendeeIds { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public DateTime? NextMeetingDate { get; set; }

    /// <summary>
    /// The attendee Ids as a list, over the comma-joined column.
    /// </summary>
    [NotMapped]
    public IEnumerable<int> Attendees
    {
        // Blank pieces are dropped, and anything not a positive whole number maps to 0 and is
        // filtered out, so "3,,x,5" reads as 3 and 5.
        get => (AttendeeIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s, out var id) ? id : 0).Where(id => id > 0);
        // A null list stores an empty string, not null; duplicates and order are written as given.
        set => AttendeeIds = string.Join(",", value ?? Enumerable.Empty<int>());
    }

    public List<CommitteeCase> Cases { get; set; } = new();
}

/// <summary>One case taken at a committee meeting — the trainee's stage then, the conclusion reached.</summary>
public class CommitteeCase
{
    public int Id { get; set; }
    public int CommitteeMeetingId { get; set; }

    /// <summary>The progress report that put the case here.</summary>
    public int ProgressReportId { get; set; }

    public ProgressReport? ProgressReport { get; set; }

    public int TraineeId { get; set; }
    public Trainee? Trainee { get; set; }

    /// <summary>The be-judgement stage at the time of the case.</summary>
    public BeStage Stage { get; set; }

    /// <summary>How many be-reports the trainee has had.</summary>
    public int BeCount { get; set; }

    /// <summary>The committee's conclusion in a word or two (Continue; Second chance; BE-A).</summary>
    [StringLength(500)]
    public string? Outcome { get; set; }
}
