/*
 * A product category master record: a required name of at most 100 characters, an active flag
 * starting true, and a display text of serial and name that is not stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace PointOfSale.Models;

/// <summary>
/// Product category master (Groceries, Dairy, Hardware).
/// </summary>
public class ProductCategory : PosEntity, IActivatable
{
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    [NotMapped]
    public string Display => SerialNumber + " - " + Name;
}
