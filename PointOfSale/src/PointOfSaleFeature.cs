namespace PointOfSale;

/// <summary>
/// The application's Point of Sale feature and whether it is enabled.
/// </summary>
public sealed record PointOfSaleFeature(bool Enabled);
