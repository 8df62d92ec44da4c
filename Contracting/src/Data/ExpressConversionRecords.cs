using Contracting.Models;

namespace Contracting.Data;

/// <summary>One proposal offered for conversion.</summary>
public sealed record ExpressProposalRow(int ProposalId, string? SerialNumber, DateTime ProposalDate,
    string? ProspectName, string? Phone, string? Location, decimal Total, ProposalStatus Status);

/// <summary>
/// How the operator answered the prompt for one proposal: either an existing customer, or the
/// details for a new one, together with the project to create.
/// </summary>
public sealed record ExpressConversionRequest(int ProposalId, string ProjectName,
    int? ExistingCustomerId = null, string? CustomerName = null, string? CustomerPhone = null,
    string? CustomerLocation = null, string? SiteAddress = null,
    ProjectCategory Category = ProjectCategory.Construction, DateTime? ExpectedStart = null);
