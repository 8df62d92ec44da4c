/*
 * Payment submission where only EmployeeId is required; other fields default, with Amount zero and
 * dates left null.
 */
using System;

namespace Best.Api.Contracts;

public sealed record SalaryPaymentRequest(
    int EmployeeId,
    string Kind = "Salary",
    DateTime? PeriodStart = null,
    DateTime? PeriodEnd = null,
    decimal   Amount = 0m,
    string PaymentMethod = "Cashier",
    DateTime? PaidDate = null,
    string? Reference = null,
    string? Note = null);
