using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// One employee on one day. Hours, OT, the project worked on. Monthly and ACE employees are
/// marked here, not through a clock.
/// </summary>
/// <remarks>
/// A day can be split into sessions — two per day, a morning and an afternoon block,
/// each with its own project. The day status stays the headline: Present counts the day as a
/// full one, HalfDay as ".5", anything else as zero. The sessions are detail recorded
/// beneath it; <see cref="SyncSessions"/> lays out the standard two to match a chosen status,
/// and they are edited individually when the day worked differently.
/// </remarks>
public class Attendance : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>
    /// Stored as a date column, so any time part is not kept.
    /// </summary>
    [Column(TypeName = "date")]
    public DateTime Date { get; set; }

    public AttendanceStatus Status { get; set; } = AttendanceStatus.Present;

    /// <summary>
    /// Null means not recorded; when set it must lie from 0 to 24 inclusive.
    /// </summary>
    [Range(typeof(decimal), "0", "24", ErrorMessage = "Hours must be between 0 and 24.")]
    public decimal? Hours { get; set; }

    [Range(typeof(decimal), "0", "24", ErrorMessage = "Overtime hours must be between 0 and 24.")]
    public decimal? OvertimeHours { get; set; }

    /// <summary>The project the day was worked on — the day's main work, set once for the whole day.</summary>
    public int? ProjectId { get; set; }

    [StringLength(200)]
    public string? Note { get; set; }

    /// <summary>The day factor for totals.</summary>
    [NotMapped]
    public decimal DaysWorked => Status switch
    {
        AttendanceStatus.Present => 1m,
        AttendanceStatus.HalfDay => 0.5m,
        _ => 0m,
    };

    /// <summary>The day's sessions — edited individually when the day differed.</summary>
    public List<AttendanceSession> Sessions { get; set; } = new();

    /// <summary>
    /// Lays out the standard two sessions to match the day's status — Present: both present;
    /// Half day: the first present, the second not; otherwise neither. Each session takes
    /// the day's main project.
    /// </summary>
    public void SyncSessions()
    {
        // One flag per session; the array length sets how many sessions are laid out, always two
        // here.
        var present = Status switch
        {
            AttendanceStatus.Present => new[] { true, true },
            AttendanceStatus.HalfDay => new[] { true, false },
            _ => new[] { false, false },
        };
        // Clearing first means any individually edited sessions are replaced, not merged, each
        // time this runs.
        Sessions.Clear();
        for (var i = 0; i < present.Length; i++)
        {
            // SessionNumber is 1-based: 1 is the first block, 2 the second. ProjectId is copied at
            // call time, so a later change to the day's project does not reach the sessions.
            Sessions.Add(new AttendanceSession { SessionNumber = i + 1, ProjectId = ProjectId, IsPresent = present[i] });
        }
    }
}

/// <summary>One block of a day — a morning or afternoon — with its own project.</summary>
public class AttendanceSession
{
    public int Id { get; set; }
    public int AttendanceId { get; set; }
    public Attendance? Attendance { get; set; }
    public int SessionNumber { get; set; }
    /// <summary>
    /// Defaults to present, so a session added by hand counts unless cleared.
    /// </summary>
    public bool IsPresent { get; set; } = true;
    public int? ProjectId { get; set; }
}
