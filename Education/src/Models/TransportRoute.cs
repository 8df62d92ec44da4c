using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>A transport route: where it runs from and to, and the monthly fee for a student on it.</summary>
public class TransportRoute : EduEntity, IActivatable
{
    /// <summary>The short code, such as R1.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The route's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Where the route starts.</summary>
    [StringLength(150)]
    public string? StartPoint { get; set; }

    /// <summary>Where the route ends.</summary>
    [StringLength(150)]
    public string? EndPoint { get; set; }

    /// <summary>The length of the route in kilometres.</summary>
    [Range(typeof(decimal), "0", "99999", ErrorMessage = "The distance cannot be negative.")]
    public decimal DistanceKm { get; set; }

    /// <summary>The fee a month for a student on the route.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The fee cannot be negative.")]
    public decimal MonthlyFee { get; set; }

    /// <summary>An inactive route takes no new students.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The route label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
