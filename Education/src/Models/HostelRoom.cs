using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>A room of a hostel and the beds it holds.</summary>
public class HostelRoom : EduEntity, IActivatable
{
    /// <summary>The hostel.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Hostel is required.")]
    public int HostelId { get; set; }

    /// <summary>The hostel.</summary>
    public Hostel? Hostel { get; set; }

    /// <summary>The room's number within the hostel.</summary>
    [Required(ErrorMessage = "The Room number is required.")]
    [StringLength(20)]
    public string RoomNumber { get; set; } = string.Empty;

    /// <summary>The floor, if recorded.</summary>
    [StringLength(20)]
    public string? Floor { get; set; }

    /// <summary>The kind of room, such as Dormitory or Twin sharing.</summary>
    [StringLength(50)]
    public string? RoomType { get; set; }

    /// <summary>The beds the room holds.</summary>
    [Range(0, 999, ErrorMessage = "The Beds must be between 0 and 999.")]
    public int Beds { get; set; } = 1;

    /// <summary>The room's rent a month; zero takes the hostel's.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The rent cannot be negative.")]
    public decimal MonthlyRent { get; set; }

    /// <summary>An inactive room takes no new boarders.</summary>
    public bool IsActive { get; set; } = true;
}
