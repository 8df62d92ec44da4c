using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

public class Supplier : SerialEntity, IActivatable
{
    [Required]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Phone, mobile or fax. Optional rather than required: a supplier paid in
    /// cash need not be forced to invent one.
    /// </summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    [OptionalEmail]
    [StringLength(150)]
    public string? Email { get; set; }

    /// <summary>
    /// Goods and Services Tax Identification Number - 15 characters. Optional, since
    /// a supplier need not be GST-registered - a small supplier paid in cash, say.
    /// </summary>
    [StringLength(15)]
    [Gstin]
    public string? Gstin { get; set; }

    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>
    /// False once the supplier is no longer used - hidden from the pick lists
    /// without being deleted, since their bills still point at them.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public List<PurchaseOrder> PurchaseOrders { get; set; } = [];
    /// <summary>
    /// Bills are kept with their supplier, which is why a supplier is made inactive rather than
    /// deleted.
    /// </summary>
    public List<PurchaseBill> PurchaseBills { get; set; } = [];

    [NotMapped]
    public string Display => $"{SerialNumber} - {Name}";
}
