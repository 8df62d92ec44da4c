/*
 * Holds a day-end together with a read-only list of strings for accounts created with it.
 */
using Accounting.Services;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;

namespace Best.ContractingAccounting;

/// <summary>
/// Record equality compares CreatedAccounts by reference, not by its contents.
/// </summary>
public sealed record DayEndResult(DayEnd DayEnd, IReadOnlyList<string> CreatedAccounts);
