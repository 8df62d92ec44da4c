namespace Contracting.Models;

public class PurchaseOrder
{
    public int Id { get; set; }
    public string PoNumber { get; set; } = string.Empty;
    // when the PO was raised, in UTC
    public DateTime OrderDate { get; set; } = DateTime.UtcNow;
    // where the order is to be delivered
    public string DeliveryAddress { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;
    public int ProjectId { get; set; }
    public Project Project { get; set; } = null!;
    /// <summary>
    /// A plain stored figure; nothing here ties it to the bills raised against the order.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public List<PurchaseBill> PurchaseBills { get; set; } = [];
}
