using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Contracting.Data;

/// <summary>
/// Thrown when a save would add, change or remove a receipt or expense on a day that has
/// already been posted at day end.
/// </summary>
public sealed class DayEndLockedException(string message) : InvalidOperationException(message);

/// <summary>
/// Once a day is posted it is frozen, so receipts and expenses may not be added or changed
/// there any more. The dates read are Receipt.ReceiptDate and ProjectExpense.ExpenseDate.
/// </summary>
public static class DayEndLock
{
    // The fields whose change affects a day's figures.
    private static readonly string[] ReceiptFields = ["Amount", "ReceiptDate", "PaymentMethod"];
    private static readonly string[] ExpenseFields = ["Amount", "ExpenseDate", "PaymentMethod", "Category", "ExpenseType"];

    /// <summary>
    /// Throws a DayEndLockedException when the tracked changes touch a posted day.
    /// </summary>
    public static void Check(ContractingDbContext context)
    {
        // The synchronous path reads stored values one row at a time, a round trip for each
        // modified receipt or expense.
        var touched = TouchedDays(context, entry => entry.GetDatabaseValues());
        if (touched.Count == 0)
        {
            return;
        }

        // The list is sent to SQL Server as an IN filter, so only posted days among the touched
        // ones come back.
        var dates = touched.Keys.ToList();
        Throw(context.DayEnds.AsNoTracking()
                  .Where(d => d.Status == DayEndStatus.Posted && dates.Contains(d.Date))
                  .Select(d => d.Date)
                  .ToList(),
              touched);
    }

    /// <summary>
    /// Loads the stored values of each modified receipt and expense first, to see which day an
    /// edited row is being moved off of, then checks like <see cref="Check"/>.
    /// </summary>
    public static async Task CheckAsync(ContractingDbContext context, CancellationToken cancellationToken)
    {
        // Keyed by the entity instance itself, so two rows whose Equals match still get their own
        // stored values.
        var databaseValues = new Dictionary<object, PropertyValues?>(ReferenceEqualityComparer.Instance);

        foreach (var entry in context.ChangeTracker.Entries()
                     .Where(e => e.State == EntityState.Modified && e.Entity is Receipt or ProjectExpense))
        {
            // One awaited read per modified row, done before TouchedDays because that walk is
            // synchronous and cannot await.
            databaseValues[entry.Entity] = await entry.GetDatabaseValuesAsync(cancellationToken);
        }

        // An entry missing from the map yields null, which TouchedDays treats as nothing to lock;
        // only modified receipts and expenses were loaded above.
        var touched = TouchedDays(context, entry => databaseValues.GetValueOrDefault(entry.Entity));
        if (touched.Count == 0)
        {
            return;
        }

        var dates = touched.Keys.ToList();
        Throw(await context.DayEnds.AsNoTracking()
                  .Where(d => d.Status == DayEndStatus.Posted && dates.Contains(d.Date))
                  .Select(d => d.Date)
                  .ToListAsync(cancellationToken),
              touched);
    }

    /// <returns>A message naming the day and where to reopen it.</returns>
    public static string Message(DateTime date, string what) =>
        $"{what} cannot be saved: {date:dd-MMM-yyyy} has been posted to Accounting (day end), so that day's receipts and " +
        "expenses can no longer be added, changed or removed. A Super Admin can reopen the day under Accounting > Contracting Day End.";

    // One exception per save, for the earliest posted day the save touches.
    private static void Throw(ICollection<DateTime> posted, Dictionary<DateTime, string> touched)
    {
        if (posted.Count == 0)
        {
            return;
        }

        // With several posted days touched, the earliest one is reported; touched always holds it
        // because the query filtered on those dates.
        var first = posted.Min();
        throw new DayEndLockedException(Message(first, touched[first]));
    }

    // The dates this save would move a value in or out of, each with a name for the row.
    // A null reading of the stored values never raises a lock.
    private static Dictionary<DateTime, string> TouchedDays(ContractingDbContext context, Func<EntityEntry, PropertyValues?> databaseValues)
    {
        var days = new Dictionary<DateTime, string>();

        foreach (var entry in context.ChangeTracker.Entries())
        {
            var (dateField, watch, label) = entry.Entity switch
            {
                Receipt r => ("ReceiptDate", ReceiptFields, Label("receipt", r.SerialNumber)),
                ProjectExpense x => ("ExpenseDate", ExpenseFields, Label("expense", x.SerialNumber)),
                _ => (null, null, null)
            };
            if (dateField is null)
            {
                continue;
            }

            switch (entry.State)
            {
                case EntityState.Added:
                    Add(days, (DateTime)entry.CurrentValues[dateField]!, label!);
                    break;

                // A deleted row takes its day from the original values, since the current ones may
                // have been edited before removal.
                case EntityState.Deleted:
                    Add(days, (DateTime)entry.OriginalValues[dateField]!, label!);
                    break;

                case EntityState.Modified:
                    // The date the row is moving off, and the date it is moving to.
                    var before = databaseValues(entry);
                    // A modified row counts only when a watched field differs from the stored
                    // value; edits to other fields, or values set back to what is stored, pass
                    // even on a posted day.
                    if (before is null ||
                        !watch!.Any(f => !Equals(before[f], entry.CurrentValues[f])))
                    {
                        break;
                    }
                    // Both days are recorded: moving a row from a posted day to an open one still
                    // changes the posted day's figures, and so does the reverse.
                    Add(days, (DateTime)before[dateField]!, label!);
                    Add(days, (DateTime)entry.CurrentValues[dateField]!, label!);
                    break;
            }
        }

        return days;
    }

    /// <summary>
    /// A blank serial gives "This receipt"; otherwise the kind is capitalised, e.g. "expense" with
    /// serial "E-12" gives "Expense E-12".
    /// </summary>
    private static string Label(string kind, string? serial) =>
        string.IsNullOrWhiteSpace(serial) ? "This " + kind : $"{char.ToUpperInvariant(kind[0])}{kind[1..]} {serial}";

    // Keyed by the date alone; the first label for a day is kept.
    private static void Add(Dictionary<DateTime, string> days, DateTime date, string label) =>
        days.TryAdd(date.Date, label);
}
