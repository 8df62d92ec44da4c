/*
 * Names a template and a decimal value; StartSortOrder is 1 unless given.
 */
namespace Best.Api.Contracts;

public sealed record ProposalTemplateLinesRequest(
    int TemplateId,
    decimal Value,
    int StartSortOrder = 1
);
