namespace HumanResource.Models;

/// <summary>One pickable row — an entity's Id with its display; the lookup helpers build these and hand them to data-bound pickers.</summary>
public sealed record PickItem(int Id, string Display);
