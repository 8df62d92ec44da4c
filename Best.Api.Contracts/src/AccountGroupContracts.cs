/*
 * Immutable records carry account group and account head input, plus the group shape sent back to
 * callers with its identifiers, parent name and timestamps.
 */
using System;

namespace Best.Api.Contracts;

public sealed record AccountGroupRequest(
    string Code,
    string Name,
    int? ParentGroupId = null,
    string AccountType = "Expense",
    bool IsActive = true);

public sealed record AccountGroupDto(
    int Id,
    string SerialNumber,
    string Code,
    string Name,
    int? ParentGroupId,
    string? ParentGroupName,
    string AccountType,
    bool IsSystem,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);

/// <summary>
/// Callers who omit the optional arguments get cash/bank kind "None", no description and an active
/// head.
/// </summary>
public sealed record AccountHeadRequest(
    string Code,
    string Name,
    int AccountGroupId,
    string CashBankKind = "None",
    string? Description = null,
    bool IsActive = true);
