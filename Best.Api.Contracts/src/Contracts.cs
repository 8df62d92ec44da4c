/*
 * Immutable records with value equality carry request and response data across the API boundary;
 * optional fields take their defaults when callers omit them.
 */
using System;
using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// RememberMe is true unless the caller passes false.
/// </summary>
public sealed record LoginRequest(string Email, string Password, bool RememberMe = true);

public sealed record SessionDto(string Email, IReadOnlyList<string> Roles);

public sealed record AccountDomainDto(string AccountDomain);

public sealed record LicenseInfoDto(bool Licensed);

public sealed record ServerNoticeDto(Guid Id, string Title, string Text, DateTimeOffset At, string? Link);

public sealed record AboutDto(string ProductName, string ServerVersion, string DeveloperCredit);

/// <summary>
/// Contact fields default to null, and a new supplier is active unless IsActive is set false.
/// </summary>
public sealed record SupplierRequest(string Name,
    string? Phone = null, string? Email = null, string? Gstin = null, string? Address = null,
    bool IsActive = true);
