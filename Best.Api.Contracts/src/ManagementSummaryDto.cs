using System;
using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>A party and its balance — a customer or a supplier.</summary>
public sealed record PartyBalanceDto(string Name, decimal Amount, int Count);

/// <summary>
/// The owner's single-glance position — the "health" page.
/// </summary>
public sealed record ManagementSummaryDto(
    DateTime AsOn,
    DateTime YearStart,

    // Receivables
    decimal ReceivableOutstanding,
    decimal ReceivableOver90,
    int CustomersOwing,
    decimal AdvancesHeld,
    IReadOnlyList<PartyBalanceDto> TopDebtors,

    // Payables
    decimal PayablePending,
    decimal PayableOver30,
    int BillsPending,
    int SuppliersOwed,
    decimal SupplierAdvances,
    IReadOnlyList<PartyBalanceDto> TopSuppliers,

    // Revenue recognition
    decimal IncomeThisMonth,
    decimal IncomeLastMonth,
    decimal IncomeThisYear,
    decimal BilledThisMonth,
    decimal BilledThisYear,

    // Expenses, by five groups + total
    decimal ExpensesThisMonth,
    decimal ExpensesProject,
    decimal ExpensesSupplier,
    decimal ExpensesDirect,
    decimal ExpensesAdministrative,
    decimal ExpensesAdvertisement,
    decimal ExpensesLastMonth,
    decimal ExpensesThisYear,

    // Net position (income - expenses)
    decimal NetThisMonth,
    decimal NetThisYear,

    // Operations counts
    int ActiveProjects,
    int QuotesAwaiting,
    decimal QuotesAwaitingValue);
