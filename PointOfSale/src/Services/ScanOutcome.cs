using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>What a lookup came back with.</summary>
public sealed record ScanOutcome(Product Product, string Message);
