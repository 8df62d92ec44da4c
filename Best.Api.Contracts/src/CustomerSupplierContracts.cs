/*
 * Immutable records carrying supplier and customer data: a supplier shape, a customer request, and
 * a customer shape that adds Id, SerialNumber and UTC timestamps to the request's fields.
 */
using System;

namespace Best.Api.Contracts;

public sealed record SupplierDto(
    int Id,
    string SerialNumber,
    string Name,
    string? Phone,
    string? Email,
    string? Gstin,
    string? Address,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);

/// <summary>
/// Only Name is required; omitted fields default to null, and IsActive defaults to true.
/// </summary>
public sealed record CustomerRequest(
    string Name,
    string? Location = null,
    string? Phone = null,
    string? Email = null,
    string? Gstin = null,
    string? Address = null,
    bool IsActive = true);

/// <summary>
/// UpdatedUtc is nullable, unlike CreatedUtc.
/// </summary>
public sealed record CustomerDto(
    int Id,
    string SerialNumber,
    string Name,
    string? Location,
    string? Phone,
    string? Email,
    string? Gstin,
    string? Address,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
