using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A weekly duty roster, mirroring the physical duty sheet HR keeps: an employee
/// row with a free-text shift cell per day of the week. Each line's
/// <see cref="RosterLine.TotalHours"/> is stored at save time.
/// </summary>
public class WeeklyRoster : HrEntity
{
    /// <summary>The week's Monday - every shift cell's day is an offset from this.</summary>
    public DateTime WeekStart { get; set; }

    [NotMapped]
    public DateTime WeekEnd => WeekStart.Date.AddDays(6);

    [StringLength(500)]
    public string? Notes { get; set; }

    [NotMapped]
    public decimal TotalHours => Lines.Sum(l => l.TotalHours);

    public List<RosterLine> Lines { get; set; } = new();
}

public class RosterLine
{
    /// <summary>Each cell's length, in minutes.</summary>
    public const int ShiftLength = 30;

    public int Id { get; set; }
    public int WeeklyRosterId { get; set; }
    public WeeklyRoster? WeeklyRoster { get; set; }
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>The sheet's own label for this row's role - free text.</summary>
    [StringLength(100)]
    public string? Role { get; set; }

    // One free-text shift cell per weekday, Monday first.
    [StringLength(30)]
    public string? Monday { get; set; }
    [StringLength(30)]
    public string? Tuesday { get; set; }
    [StringLength(30)]
    public string? Wednesday { get; set; }
    [StringLength(30)]
    public string? Thursday { get; set; }
    [StringLength(30)]
    public string? Friday { get; set; }
    [StringLength(30)]
    public string? Saturday { get; set; }
    [StringLength(30)]
    public string? Sunday { get; set; }

    /// <summary>Hours this week's shifts add up to, stored at save time.</summary>
    public decimal TotalHours { get; set; }

    /// <summary>Display order within the roster.</summary>
    public int SortOrder { get; set; }

    /// <summary>Day 0 = Monday ... Day 6 = Sunday, matching the sheet's own Day
    /// column order.</summary>
    public string? this[int day]
    {
        // An index outside 0 to 6 reads as null rather than throwing.
        get => day switch
        {
            0 => Monday,
            1 => Tuesday,
            2 => Wednesday,
            3 => Thursday,
            4 => Friday,
            5 => Saturday,
            6 => Sunday,
            _ => null,
        };
        set
        {
            // An index outside 0 to 6 is silently ignored on set.
            switch (day)
            {
                case 0: Monday = value; break;
                case 1: Tuesday = value; break;
                case 2: Wednesday = value; break;
                case 3: Thursday = value; break;
                case 4: Friday = value; break;
                case 5: Saturday = value; break;
                case 6: Sunday = value; break;
            }
        }
    }
}
