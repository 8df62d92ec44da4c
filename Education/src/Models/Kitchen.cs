using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>A kitchen and its dining hall - the common one, or a hostel's own - and the mess fee it charges.</summary>
public class Kitchen : EduEntity, IActivatable
{
    /// <summary>The short code.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The kitchen's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether it is the common kitchen of the campus rather than a hostel's own.</summary>
    public bool IsCommon { get; set; }

    /// <summary>The dining hall it serves.</summary>
    [StringLength(100)]
    public string? DiningHall { get; set; }

    /// <summary>The seats in the dining hall.</summary>
    [Range(0, 99999, ErrorMessage = "The seats cannot be negative.")]
    public int DiningSeats { get; set; }

    /// <summary>The food it serves, such as Vegetarian.</summary>
    [StringLength(50)]
    public string? FoodType { get; set; }

    /// <summary>Who runs it.</summary>
    [StringLength(100)]
    public string? InCharge { get; set; }

    /// <summary>A phone to reach the kitchen on.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>The mess fee a month for a boarder who eats here.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The mess fee cannot be negative.")]
    public decimal MonthlyMessFee { get; set; }

    /// <summary>An inactive kitchen is kept on file but offered to no hostel.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The kitchen label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
