/*
 * Proposal report: a DocumentXtraReport built with the text "PROPOSAL".
 */
namespace Contracting.Reports;

public class ProposalXtraReport : DocumentXtraReport
{
    public ProposalXtraReport() : base("PROPOSAL") { }
}
