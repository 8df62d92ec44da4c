using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>One invoice as seen by the renumbering planner: its date, customer
/// and total, with its current number and the number planned for it.</summary>
public sealed record InvoiceRenumberRow(
    int InvoiceId, DateTime Date, string Customer, decimal Total,
    string OldNumber, string NewNumber)
{
    /// <summary>True when the planned number differs from the current one.</summary>
    public bool Changes => !string.Equals(OldNumber, NewNumber, StringComparison.Ordinal);
}

/// <summary>
/// What a renumbering attempt came back with: whether it succeeded, an error
/// message, and how many invoices were changed.
/// </summary>
public sealed record InvoiceRenumberResult(bool Success, string Error, int Changed);
