using Contracting;

namespace PointOfSale.Services;

/// <summary>
/// Stock and sales figures for one product, with reorder and clearance suggestions.
/// </summary>
public sealed record ProductInsight(
    Models.Product Product,
    decimal OnHand,
    decimal Reserved,
    decimal Sold30,       // last 30 days
    int Bills30,
    DateTime? LastSold,
    DateTime? LastInward,
    int RackDays,
    MovementClass Movement,
    bool Reorder,
    decimal SuggestedOrder,
    decimal DaysOfCover,
    decimal SuggestedClearance)
{
    /// <summary>Sellable stock — on hand after reservations.</summary>
    public decimal Available => OnHand - Reserved;

    /// <summary>
    /// On-hand stock valued at cost.
    /// </summary>
    public decimal StockValue => OnHand * Product.CostPrice;
    /// <summary>
    /// True only for a discount above zero; a zero or negative ClearanceDiscountPercent leaves the
    /// product off clearance.
    /// </summary>
    public bool OnClearance => Product.ClearanceDiscountPercent > 0;
}

/// <summary>
/// One batch of a product with what's still left of it, where it is kept and who supplied it.
/// </summary>
public sealed record ExpiringBatch(
    Models.Product Product,
    string BatchNo,
    DateTime ExpiryDate,
    int DaysLeft,     // negative → already expired
    decimal Remaining,
    string Location,
    int LocationId,
    string InwardNumber,
    DateTime InwardDate,
    int SupplierId,
    string Supplier,
    decimal Value,
    int InwardId = 0)
{
    /// <summary>
    /// Negative DaysLeft means past expiry; a batch with DaysLeft of zero still counts as not
    /// expired.
    /// </summary>
    public bool Expired => DaysLeft < 0;
}
