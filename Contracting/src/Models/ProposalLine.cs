/*
 * Ties the inherited document-line fields to one proposal, adding no fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

public class ProposalLine : DocumentLine
{
    public int ProposalId { get; set; }
    public Proposal Proposal { get; set; } = null!;
}
