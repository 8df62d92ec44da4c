using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace PointOfSale.Models;

/// <summary>
/// Common base for every Point of Sale master. Carries the creating /
/// updating user.
/// </summary>
public abstract class PosEntity : SerialEntity
{
    /// <summary>
    /// Both audit fields allow up to 256 characters and may be null.
    /// </summary>
    [StringLength(256)]
    public string? CreatedBy { get; set; }

    [StringLength(256)]
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Brand master.
/// </summary>
public class Brand : PosEntity, IActivatable
{
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// New brands start active; code that creates one must clear this to hide it.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Computed on read and never stored. A brand with Code "B01" and Name "Acme" shows "B01 -
    /// Acme".
    /// </summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}



/// <summary>
/// Stock location master. Each location can optionally be tagged with a
/// distributor <see cref="BranchId"/> — its owning branch — or flagged
/// as a common yard (<see cref="IsCommonYard"/>).
/// </summary>
public class StockLocation : PosEntity, IActivatable
{
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Address { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// The distributor branch this location belongs to, when known.
    /// </summary>
    public int? BranchId { get; set; }

    /// <summary>The owning branch, when <see cref="BranchId"/> is set.</summary>
    public PosBranch? Branch { get; set; }

    /// <summary>
    /// Non-persisted accessor over <see cref="BranchId"/>, mapping null
    /// to 0 and back.
    /// </summary>
    [NotMapped]
    public int BranchIdOrZero { get => BranchId ?? 0; set => BranchId = value == 0 ? null : value; }

    /// <summary>
    /// True when this location is a common yard.
    /// </summary>
    public bool IsCommonYard { get; set; }

    public bool IsActive { get; set; } = true;

    [NotMapped]
    public string Display => Code + " - " + Name;
}

/// <summary>
/// Product master, carrying brand, category, pack size and GST%.
/// </summary>
public class Product : PosEntity, IActivatable
{
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(40)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "Pcs", so a new product passes the required check even when no unit is entered.
    /// </summary>
    [Required(ErrorMessage = "The Unit is required.")]
    [StringLength(20)]
    public string Unit { get; set; } = "Pcs";

    public int? BrandId { get; set; }

    public Brand? Brand { get; set; }

    public int? CategoryId { get; set; }

    public ProductCategory? Category { get; set; }

    /// <summary>
    /// Non-persisted accessors over <see cref="BrandId"/> and
    /// <see cref="CategoryId"/>, mapping null to 0 and back.
    /// </summary>
    [NotMapped]
    public int BrandIdOrZero { get => BrandId ?? 0; set => BrandId = value == 0 ? null : value; }

    /// <summary>
    /// Works like BrandIdOrZero. Setting 0 stores null, and any other value is stored as it is.
    /// </summary>
    [NotMapped]
    public int CategoryIdOrZero { get => CategoryId ?? 0; set => CategoryId = value == 0 ? null : value; }

    [StringLength(20)]
    public string? PackUnit { get; set; }

    /// <summary>
    /// The range is 0 to 999999 inclusive. The message mentions only negatives, but values above
    /// the upper bound are also rejected.
    /// </summary>
    [Range(typeof(decimal), "0", "999999", ErrorMessage = "The Pack Size cannot be negative.")]
    public decimal PackSize { get; set; }

    [StringLength(10)]
    public string? HsnCode { get; set; }

    /// <summary>
    /// Both 0 and 100 are accepted.
    /// </summary>
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The GST % must be between 0 and 100.")]
    public decimal GstPercent { get; set; }

    /// <summary>
    /// The cost price and the prices below it share the same bounds: 0 up to a 13-digit ceiling,
    /// with both ends inclusive.
    /// </summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Cost Price cannot be negative.")]
    public decimal CostPrice { get; set; }

    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Sale Price cannot be negative.")]
    public decimal SalePrice { get; set; }

    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The MRP cannot be negative.")]
    public decimal Mrp { get; set; }

    [StringLength(30)]
    public string? BinId { get; set; }

    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Reorder Level cannot be negative.")]
    public decimal ReorderLevel { get; set; }

    /// <summary>
    /// True when the item is perishable.
    /// </summary>
    public bool IsPerishable { get; set; }

    /// <summary>
    /// Shelf life in days.
    /// </summary>
    [Range(0, 36500, ErrorMessage = "The Shelf Life cannot be negative.")]
    public int ShelfLifeDays { get; set; }

    /// <summary>
    /// Clearance discount percentage for this item.
    /// </summary>
    [Column(TypeName = "decimal(5,2)")]
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The Clearance Discount % must be between 0 and 100.")]
    public decimal ClearanceDiscountPercent { get; set; }

    /// <summary>
    /// Products start active by default, like the other masters.
    /// </summary>
    public bool IsActive { get; set; } = true;

    [NotMapped]
    public string Display => Code + " - " + Name;
}


/// <summary>
/// Shared shape for the party masters (customer, supplier).
/// </summary>
public abstract class PosParty : PosEntity, IActivatable
{
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Both the length limit and the phone format check apply to this field.
    /// </summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    [StringLength(150)]
    [OptionalEmail]
    public string? Email { get; set; }

    [StringLength(300)]
    public string? Address { get; set; }

    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>
    /// A GSTIN is exactly 15 characters under the Indian GST scheme, so the length limit matches
    /// the format.
    /// </summary>
    [StringLength(15)]
    [Gstin]
    public string? Gstin { get; set; }

    /// <summary>
    /// True when this party is out of state.
    /// </summary>
    public bool InterState { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Parties have no Code, so Display uses the auto-assigned SerialNumber instead. For example,
    /// serial "PC0001" with Name "Ravi" shows "PC0001 - Ravi".
    /// </summary>
    [NotMapped]
    public string Display => SerialNumber + " - " + Name;
}

/// <summary>
/// Customer master.
/// </summary>
public class PosCustomer : PosParty
{}

/// <summary>
/// Supplier master — mirrors <see cref="PosCustomer"/>.
/// </summary>
public class PosSupplier : PosParty
{}
