/*
 * Describes one salary payment as a positional record: employee, kind, covered period, amount,
 * method and paid date, plus a nullable reference, note and update time.
 */
using System;

namespace Best.Api.Contracts;

public sealed record SalaryPaymentDto(
    int Id,
    string SerialNumber,
    int EmployeeId,
    string EmployeeName,
    string Kind,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    decimal Amount,
    string PaymentMethod,
    DateTime PaidDate,
    string? Reference,
    string? Note,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
