/*
 * Request and result records for making a project in one call. Only ProjectName is required, and
 * Category is "Construction" when the caller leaves it out.
 */
namespace Best.Api.Contracts;

/// <summary>One-step New project -> creates / links the customer too.</summary>
public sealed record ExpressConvertRequest(
    string            ProjectName,
    int?              ExistingCustomerId = null,
    string?           CustomerName      = null,
    string?           CustomerPhone     = null,
    string?           CustomerLocation  = null,
    string?           SiteAddress       = null,
    string            Category          = "Construction",
    DateTime?         ExpectedStart     = null
);

/// <summary>
/// Gives both numeric ids and their serial strings, a customer-created flag and a count of linked
/// receipts.
/// </summary>
public sealed record ExpressConvertResultDto(
    int    ProjectId,
    string ProjectSerial,
    int    CustomerId,
    string CustomerSerial,
    bool   CustomerCreated,
    int    ReceiptsLinked
);
