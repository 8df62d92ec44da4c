/*
 * Receipt report: a DocumentXtraReport built with the text "RECEIPT".
 */
namespace Contracting.Reports;

public class ReceiptXtraReport : DocumentXtraReport
{
    public ReceiptXtraReport() : base("RECEIPT") { }
}
