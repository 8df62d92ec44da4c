using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// The written menu for the mess - which items are cooked on which day of the week for which meal.
/// There is one row for each kitchen, each day, and each meal. The same menu repeats every week.
/// Naming the items is optional.
/// </summary>
public class MealMenu
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The kitchen serving the meal.</summary>
    public int KitchenId { get; set; }

    /// <summary>The kitchen serving the meal.</summary>
    public Kitchen? Kitchen { get; set; }

    /// <summary>The day of the week this menu is for.</summary>
    public DayOfWeek Day { get; set; }

    /// <summary>The meal being served.</summary>
    public Meal Meal { get; set; }

    /// <summary>The items making up the meal, in plain words.</summary>
    [StringLength(300)]
    public string? Items { get; set; }
}
