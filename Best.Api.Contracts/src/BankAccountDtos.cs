/*
 * Immutable records carry bank-account and account-head data: the request record holds client
 * input, and the DTO records return it with identifiers, linked names, and creation and optional
 * update timestamps.
 */
namespace Best.Api.Contracts;

public sealed record AccountHeadDto(
    int Id,
    string SerialNumber,
    string Code,
    string Name,
    int AccountGroupId,
    string AccountGroupName,
    string AccountType,
    string CashBankKind,
    string? Description,
    bool IsSystem,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);

/// <summary>
/// Only BankName must be given; AccountHeadId defaults to zero and IsActive to true.
/// </summary>
public sealed record BankAccountRequest(
    string BankName,
    int AccountHeadId = 0,
    string? Branch = null,
    string? AccountNumber = null,
    string? IfscCode = null,
    bool IsActive = true);

public sealed record BankAccountDto(
    int Id,
    string SerialNumber,
    string BankName,
    string? Branch,
    string? AccountNumber,
    string? IfscCode,
    int AccountHeadId,
    string AccountHeadName,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
