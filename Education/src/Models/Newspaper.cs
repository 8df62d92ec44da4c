using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// A newspaper or periodical that the hostel takes in for its boarders - the daily English paper,
/// the Malayalam one in the hostel office.
/// </summary>
public class Newspaper : EduEntity, IActivatable
{
    /// <summary>The hostel the paper is taken for, or blank for one shared across the campus.</summary>
    public int? HostelId { get; set; }

    /// <summary>The hostel the paper is taken for, or blank for one shared across the campus.</summary>
    public Hostel? Hostel { get; set; }

    /// <summary>For entering the hostel as a number rather than nothing.</summary>
    [NotMapped]
    public int HostelIdOrZero
    {
        // An editor bound to a plain number shows zero where no hostel is set.
        get => HostelId ?? 0;
        // Zero turns back into null, so zero is never stored as a hostel number and reads as
        // shared across the campus.
        set => HostelId = value == 0 ? null : value;
    }

    /// <summary>The name in plain words.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The language the paper is printed in.</summary>
    [Required(ErrorMessage = "The Language is required.")]
    [StringLength(40)]
    public string Language { get; set; } = "English";

    /// <summary>How many copies are taken in, usually one.</summary>
    [Range(1, 999, ErrorMessage = "The Copies must be between 1 and 999.")]
    public int Copies { get; set; } = 1;

    /// <summary>The news agent it comes from.</summary>
    [StringLength(100)]
    public string? Agent { get; set; }

    /// <summary>The cost of one copy for a month.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The cost cannot be negative.")]
    public decimal MonthlyCost { get; set; }

    /// <summary>Where the paper is hung up for the boarders.</summary>
    [StringLength(100)]
    public string PlacedAt { get; set; } = "Near the notice board";

    /// <summary>A paper that has been taken off the board is retired here, not deleted.</summary>
    public bool IsActive { get; set; } = true;
}
