namespace PointOfSale.Services;

/// <summary>
/// The on-hand/reserved figure for a product at one location
/// </summary>
/// <param name="ProductId">the product the figure is for</param>
/// <param name="LocationId">the location the figure is for</param>
/// <param name="OnHand">the quantity-on-hand at that location</param>
/// <param name="Reserved">the sold-but-not-yet-fulfilled quantity at that location</param>
public sealed record StockFigure(int ProductId, int LocationId, decimal OnHand, decimal Reserved)
{
    /// <summary>
    /// What a till may actually sell now - on hand less what is already spoken for
    /// </summary>
    public decimal Available => OnHand - Reserved;
}
