/*
 * Invoice report: a DocumentXtraReport built with the text "INVOICE".
 */
namespace Contracting.Reports;

public class InvoiceXtraReport : DocumentXtraReport
{
    public InvoiceXtraReport() : base("INVOICE") { }
}
