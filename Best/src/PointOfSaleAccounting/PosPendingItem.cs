using PointOfSale.Data;
using PointOfSale.Services;

namespace Best.PointOfSaleAccounting;

/// One unposted (or stale) document, shaped for the screens to list. Keeping
/// the shape here means the screens all show exactly the same thing.
public sealed record PosPendingItem(string Kind, int SourceId, string Serial,
    DateTime Date, decimal Amount, string State)
{
    /// <summary>
    /// Label and document kind both come from Kind, so every screen maps it the same way.
    /// </summary>
    public string KindLabel => PosBooks.KindLabel(Kind);

    /// GRN/DBIL/etc, for looking the posted side up again.
    public string DocumentKind => PosAccountingService.DocumentKindOf(Kind);
}
