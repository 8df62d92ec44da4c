using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>Something the institution owns - a projector, a lab microscope - where it is kept and its state.</summary>
public class Asset : EduEntity, IActivatable
{
    /// <summary>The short code, such as PRJ-01.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The asset's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The kind of asset, such as Furniture or Electronics.</summary>
    [StringLength(100)]
    public string? Category { get; set; }

    /// <summary>The date it was bought.</summary>
    public DateTime? PurchaseDate { get; set; }

    /// <summary>What it cost.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The price cannot be negative.")]
    public decimal PurchasePrice { get; set; }

    /// <summary>Whom it was bought from.</summary>
    public int? VendorId { get; set; }

    /// <summary>Whom it was bought from.</summary>
    public Vendor? Vendor { get; set; }

    /// <summary>The vendor as a number, zero for none.</summary>
    [NotMapped]
    public int VendorIdOrZero
    {
        get => VendorId ?? 0;
        set => VendorId = value == 0 ? null : value;
    }

    /// <summary>The room it is kept in.</summary>
    public int? RoomId { get; set; }

    /// <summary>The room it is kept in.</summary>
    public Room? Room { get; set; }

    /// <summary>The room as a number, zero for none.</summary>
    [NotMapped]
    public int RoomIdOrZero
    {
        get => RoomId ?? 0;
        set => RoomId = value == 0 ? null : value;
    }

    /// <summary>The state it is in.</summary>
    public AssetCondition Condition { get; set; } = AssetCondition.Good;

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }

    /// <summary>An asset no longer held is kept on file, inactive.</summary>
    public bool IsActive { get; set; } = true;
}
