using System;
using System.Collections.Generic;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// Prime snapshot for the Executive Summary report's top band — answers "how is the
/// business doing?" in one read: receivables, advances, billing, income, expenses and
/// the running net, as of any date.
/// </summary>
public sealed record ManagementSummaryData(
    DateTime AsOn,

    // ── Receivables (bills we've issued, not yet collected) ────────────────────────────
    decimal ReceivableOutstanding,      // still outstanding against issued Sales Bills
    decimal ReceivableOver90,           // the part that is more than 90 days overdue
    int CustomersOwing,                 // distinct clients with an outstanding balance
    decimal AdvancesHeld,               // customer advances sitting un-adjusted

    IReadOnlyList<PartyBalance> TopDebtors,    // largest individual balances, desc

    // ── Payables (bills raised against us but not yet paid) ────────────────────────────
    decimal PayablePending,             // still outstanding against approved Expenses
    decimal PayableOver30,              // the part that is more than 30 days overdue
    int BillsPending,                   // approved Expenses with an outstanding balance
    int SuppliersOwed,                  // distinct vendors with an outstanding balance
    decimal SupplierAdvances,           // advances we've paid out, not yet adjusted against a bill

    IReadOnlyList<PartyBalance> TopSuppliers,  // largest individual balances, desc

    // ── Income & billing (business done) ───────────────────────────────────────────────
    decimal IncomeThisMonth,            // this calendar month so far
    decimal IncomeLastMonth,            // whole previous calendar month
    decimal IncomeThisYear,             // year so far
    decimal BilledThisMonth,
    decimal BilledThisYear,

    // ── Expenses ───────────────────────────────────────────────────────────────────────
    ExpenseBreakdown ExpensesThisMonth,
    decimal ExpensesLastMonth,
    decimal ExpensesThisYear,

    // ── Pipeline (work awaiting action — no money booked yet) ──────────────────────────
    int ActiveProjects,
    int QuotesAwaiting,
    decimal QuotesAwaitingValue
)
{
    /// <summary>This month's income less this month's expenses.</summary>
    public decimal NetThisMonth => IncomeThisMonth - ExpensesThisMonth.Total;

    /// <summary>This year's income less this year's expenses.</summary>
    public decimal NetThisYear => IncomeThisYear - ExpensesThisYear;

    /// <summary>The 1 April that starts the ongoing financial year containing <paramref name="day"/>.</summary>
    public static DateTime YearStart(DateTime day) => new(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);
}
