namespace Contracting.Models;

/// <summary>
/// Tax figures for one GST slice (one rate) of an <see cref="Invoice"/>.
/// </summary>
public sealed record InvoiceTaxBreakup(decimal Rate, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst);
