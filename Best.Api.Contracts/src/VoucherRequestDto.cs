/*
 * Voucher request in which every parameter has a default, so callers may leave out any field.
 */
using System;
using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// Lines is a nullable list of line requests.
/// </summary>
public sealed record VoucherRequestDto(
    DateTime? Date = null,
    int? SettlementHeadId = null,
    int? CounterHeadId = null,
    decimal Amount = 0,
    string? Narration = null,
    string? ReferenceNo = null,
    int? CostCentreId = null,
    IReadOnlyList<VoucherLineRequestDto>? Lines = null
);
