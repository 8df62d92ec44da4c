/*
 * Ties the inherited document-line fields to one invoice through its id and navigation, and adds a
 * per-line GST rate limited to 0–100.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

public class InvoiceLine : DocumentLine
{
    public int InvoiceId { get; set; }
    public Invoice Invoice { get; set; } = null!;

    /// <summary>The GST rate applied to this line.</summary>
    [Range(0, 100, ErrorMessage = "A GST rate must be between 0 and 100%.")]
    public decimal GstPercent { get; set; }
}
