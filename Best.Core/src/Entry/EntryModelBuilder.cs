using Microsoft.EntityFrameworkCore;

namespace Best.Core.Entry;

/// <summary>The model settings every module context with numbered records shares.</summary>
public static class EntryModelBuilder
{
    /// <summary>No two records of one type share a serial number.</summary>
    public static void HasUniqueSerial<TEntity>(this ModelBuilder modelBuilder) where TEntity : SerialEntity =>
        modelBuilder.Entity<TEntity>().HasIndex(e => e.SerialNumber).IsUnique();

    /// <summary>
    /// Maps the number counters and the drafts, with a counter starting at 1 for each key.
    /// </summary>
    public static void ConfigureEntryTables(this ModelBuilder modelBuilder, IEnumerable<string> keys)
    {
        modelBuilder.Entity<FormDraft>().HasIndex(d => new { d.UserName, d.FormKey });
        modelBuilder.Entity<NumberSequence>().HasData(
            keys.Distinct().Select(k => new NumberSequence { Key = k, NextValue = 1 }));
    }
}
