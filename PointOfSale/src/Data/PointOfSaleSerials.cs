/*
 * Pairs each Point of Sale document type with a serial key and a short prefix, as compile-time
 * string constants grouped Key-then-Prefix by name. Nothing here computes a number; callers only
 * read these values. AllKeys collects the key of every pair for code that walks all of the
 * module's counters.
 */
namespace PointOfSale.Data;

/// <summary>
/// The SerialEntity key + prefix each Point of Sale document uses to
/// auto-number. Kept in one place so callers can't drift.
/// </summary>
public static class PointOfSaleSerials
{
    public const string BrandKey = "PosBrand";
    public const string BrandPrefix = "BR";

    public const string CategoryKey = "PosCategory";
    public const string CategoryPrefix = "CT";

    public const string LocationKey = "PosLocation";
    public const string LocationPrefix = "LC";

    public const string ProductKey = "PosProduct";
    /// <summary>
    /// Product's prefix is the only single-letter one; every other prefix here has two letters, and
    /// no two prefixes repeat.
    /// </summary>
    public const string ProductPrefix = "P";

    public const string CustomerKey = "PosCustomer";
    public const string CustomerPrefix = "PC";

    public const string SupplierKey = "PosSupplier";
    public const string SupplierPrefix = "PS";

    /// <summary>
    /// From here through StockTransferKey the keys have no Pos prefix, unlike the masters above and
    /// the collection, supplier payment, counter and branch keys below.
    /// </summary>
    public const string SaleBillKey = "SaleBill";
    public const string SaleBillPrefix = "SB";

    public const string SalesOrderKey = "SalesOrder";
    public const string SalesOrderPrefix = "SO";

    public const string PickingKey = "PickingList";
    public const string PickingPrefix = "PK";
    public const string SalesReturnKey = "SalesReturn";
    public const string SalesReturnPrefix = "SR";
    public const string StockInwardKey = "StockInward";
    public const string StockInwardPrefix = "GR";
    public const string StockAdjustmentKey = "StockAdjustment";
    public const string StockAdjustmentPrefix = "SA";

    public const string StockTransferKey = "StockTransfer";
    public const string StockTransferPrefix = "ST";

    public const string CollectionKey = "PosCollection";
    public const string CollectionPrefix = "RC";

    public const string SupplierPaymentKey = "PosSupplierPayment";
    public const string SupplierPaymentPrefix = "SP";

    public const string SupplierReturnKey = "SupplierReturn";
    public const string SupplierReturnPrefix = "RS";

    public const string CounterKey = "PosCounter";
    public const string CounterPrefix = "CN";

    public const string CounterShiftKey = "CounterShift";
    public const string CounterShiftPrefix = "SH";

    /// <summary>
    /// A new key added here is not in AllKeys until it is listed there as well; right now all 19
    /// keys appear in it.
    /// </summary>
    public const string BranchKey = "PosBranch";
    public const string BranchPrefix = "BH";

    /// <summary>
    /// Every Point of Sale serial key, for callers that need to loop
    /// over the whole module's serial counters.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        BrandKey, CategoryKey, LocationKey, ProductKey, CustomerKey, SupplierKey,
        SaleBillKey, SalesOrderKey, PickingKey, SalesReturnKey,
        StockInwardKey, StockAdjustmentKey, StockTransferKey,
        CollectionKey, SupplierPaymentKey, SupplierReturnKey,
        CounterKey, CounterShiftKey, BranchKey
    };
}
