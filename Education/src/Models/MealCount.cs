using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// How many boarders expect to eat each meal, and how many actually did, for one day's dining at one
/// kitchen. The cook plans the food against Expected and records Served afterwards.
/// </summary>
public class MealCount
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The kitchen the meal was cooked in.</summary>
    public int KitchenId { get; set; }

    /// <summary>The kitchen the meal was cooked in.</summary>
    public Kitchen? Kitchen { get; set; }

    /// <summary>The date the meal was eaten - a day without time.</summary>
    public DateTime Date { get; set; }

    /// <summary>The meal.</summary>
    public Meal Meal { get; set; }

    /// <summary>How many boarders were expected to eat it that day.</summary>
    public int Expected { get; set; }

    /// <summary>How many of them actually ate it.</summary>
    [Range(0, 99999, ErrorMessage = "The count cannot be negative.")]
    public int Served { get; set; }

    /// <summary>Visitors fed beyond the roll - the rector, a guest, on top of the boarders.</summary>
    [Range(0, 99999, ErrorMessage = "The guests cannot be negative.")]
    public int Guests { get; set; }

    /// <summary>Anything the cook should know about the day - a feast day, a shortfall, a count changed late.</summary>
    [StringLength(200)]
    public string? Notes { get; set; }

    /// <summary>When the row was last saved, in universal time.</summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>The operator who last saved the row.</summary>
    [StringLength(256)]
    public string? UpdatedBy { get; set; }
}
