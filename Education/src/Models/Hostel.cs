using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>A boys' or girls' hostel: its warden, the kitchen that feeds it, and the rent of its rooms.</summary>
public class Hostel : EduEntity, IActivatable
{
    /// <summary>The short code, such as BH1.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The hostel's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Whom the hostel takes.</summary>
    public HostelFor For { get; set; } = HostelFor.Boys;

    /// <summary>The address, if it is away from the campus.</summary>
    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>The warden's name.</summary>
    [StringLength(150)]
    public string? WardenName { get; set; }

    /// <summary>The warden's phone.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? WardenPhone { get; set; }

    /// <summary>The member of staff who is warden, where the warden is one.</summary>
    public int? WardenTeacherId { get; set; }

    /// <summary>The warden as a number, zero for none.</summary>
    [NotMapped]
    public int WardenTeacherIdOrZero
    {
        // Zero stands for no warden from the staff, for an editor that cannot hold a blank number.
        get => WardenTeacherId ?? 0;
        set => WardenTeacherId = value == 0 ? null : value;
    }

    /// <summary>The kitchen that feeds the hostel's boarders.</summary>
    public int? KitchenId { get; set; }

    /// <summary>The kitchen that feeds the hostel's boarders.</summary>
    public Kitchen? Kitchen { get; set; }

    /// <summary>The kitchen as a number, zero for none.</summary>
    [NotMapped]
    public int KitchenIdOrZero
    {
        get => KitchenId ?? 0;
        set => KitchenId = value == 0 ? null : value;
    }

    /// <summary>The rent of a room a month, where the room sets none of its own.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The rent cannot be negative.")]
    public decimal MonthlyRent { get; set; }

    /// <summary>The time boarders are to be back by, as HH:mm.</summary>
    [StringLength(5)]
    public string? InTime { get; set; }

    /// <summary>An inactive hostel takes no new boarders.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The hostel label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
