namespace Best.Api.Contracts;

/// <summary>
/// Company Setup: the profile, GST registration, bank and printing settings. On save a null text
/// field clears the saved value, while null rates, printer or ask-to-print leave theirs unchanged.
/// </summary>
public sealed record CompanyDto(
    string Name,
    string? Tagline,
    string? AddressLine1,
    string? AddressLine2,
    string? City,
    string? Phone,
    string? Email,
    bool IsGstRegistered,
    string? Gstin,
    string? LegalName,
    string? Constitution,
    string? StateName,
    string? StateCode,
    DateTime? GstRegistrationDate,
    string? GstRegistrationType,
    string? PrincipalPlaceOfBusiness,
    string? BankAccountName,
    string? BankName,
    string? BankBranch,
    string? BankAccountNumber,
    string? BankIfsc,
    string? UpiId,
    decimal? DefaultCgstPercent,
    decimal? DefaultSgstPercent,
    decimal? DefaultIgstPercent,
    string? PrinterName,
    bool? AskToPrintAfterSave);
