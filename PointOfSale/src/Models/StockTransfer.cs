using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using PointOfSale.Models;

namespace PointOfSale.Models;

/// <summary>
/// Stock transfer header — moving goods between two stock locations.
/// <see cref="ToLocationId"/> is the receiving location.
/// </summary>
public class StockTransfer : PosDocument
{
    /// <summary>
    /// Because this is a non-nullable int, an unset value is 0 and [Required] would not catch it.
    /// The minimum of 1 is what makes "not chosen" fail with the "required" message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The To location is required.")]
    public int ToLocationId { get; set; }

    public StockLocation? ToLocation { get; set; }

    [StringLength(60)]
    public string? VehicleNo { get; set; }

    /// <summary>
    /// True when the transfer is GST-taxable.
    /// </summary>
    public bool Taxable { get; set; }

    /// <summary>
    /// Exposes the typed lines through the base list. This works because
    /// List&lt;StockTransferLine&gt; is assignable to IReadOnlyList&lt;PosLine&gt; through
    /// covariance.
    /// </summary>
    public override IReadOnlyList<PosLine> AllLines => Lines;

    /// <summary>
    /// Starts as an empty list, so AllLines is never null even for a new transfer.
    /// </summary>
    public List<StockTransferLine> Lines { get; set; } = new();
}

/// <summary>
/// Stock transfer line — the product being moved.
/// </summary>
public class StockTransferLine : PosLine
{
    /// <summary>
    /// Foreign key back to the owning transfer header.
    /// </summary>
    public int StockTransferId { get; set; }

    public StockTransfer? StockTransfer { get; set; }
}
