using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace PointOfSale.Models
{
    // A stock-on-hand adjustment - alive while its lines stay, with the
    // reason for the change.
    public class StockAdjustment : PosDocument
    {
        /// <summary>
        /// Defaults to a count correction when no other reason is picked.
        /// </summary>
        public AdjustmentReason Reason { get; set; } = AdjustmentReason.CountCorrection;

        public List<StockAdjustmentLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;
    }

    // One line of a stock adjustment.
    public class StockAdjustmentLine : PosLine
    {
        public int StockAdjustmentId { get; set; }
        public StockAdjustment StockAdjustment { get; set; }
    }
}
