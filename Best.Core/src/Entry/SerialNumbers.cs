using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Best.Core.Entry;

/// <summary>
/// Serial numbers: a prefix and a running number per key, "C0001", "C0002", kept in the
/// context's NumberSequences table. A number is taken by one UPDATE that raises the counter
/// and hands back the value it held, so two saves racing on one key never get the same one.
/// </summary>
public static class SerialNumbers
{
    /// <summary>
    /// Takes the next number under <paramref name="key"/> and returns it with its prefix. Inside a
    /// transaction the number is taken back when the transaction rolls back.
    /// </summary>
    public static async Task<string> NextAsync(this DbContext context, string key, string prefix,
        CancellationToken cancellationToken = default)
    {
        var (table, keyColumn, nextColumn, value) = Names(context);
        var take = context.Database.ProviderName?.EndsWith(".SqlServer", StringComparison.Ordinal) == true
            ? $"UPDATE {table} SET {nextColumn} = {nextColumn} + 1 OUTPUT deleted.{nextColumn} AS {value} WHERE {keyColumn} = {{0}}"
            : $"UPDATE {table} SET {nextColumn} = {nextColumn} + 1 WHERE {keyColumn} = {{0}} RETURNING {nextColumn} - 1 AS {value}";
        var start = $"INSERT INTO {table} ({keyColumn}, {nextColumn}) VALUES ({{0}}, {{1}})";
        for (var attempt = 0; ; attempt++)
        {
            var taken = await context.Database.SqlQueryRaw<int>(take, key).ToListAsync(cancellationToken);
            if (taken.Count > 0) return Format(prefix, taken[0]);
            // A key with no counter yet starts at 1; the row holds the number after it.
            try
            {
                await context.Database.ExecuteSqlRawAsync(start, [key, 2], cancellationToken);
                return Format(prefix, 1);
            }
            catch (DbException) when (attempt == 0)
            {
                // Another save made the counter in the meantime: take the next number from it.
            }
        }
    }

    /// <summary>
    /// Numbers and stores a new record in a context of its own: the number is taken in the same
    /// transaction that stores the record. <paramref name="setSerial"/> puts the number on it,
    /// <paramref name="beforeSave"/> may change more in the context before the save.
    /// </summary>
    public static async Task AddAsync<TContext, TEntity>(this IDbContextFactory<TContext> factory, TEntity entity,
        string sequenceKey, string prefix, Action<TEntity, string> setSerial,
        Action<TContext, TEntity>? beforeSave = null, CancellationToken cancellationToken = default)
        where TContext : DbContext where TEntity : class
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            setSerial(entity, await context.NextAsync(sequenceKey, prefix, cancellationToken));
            context.Add(entity);
            beforeSave?.Invoke(context, entity);
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        });
    }

    /// <summary>Numbers the record, adds it and saves the context; returns the stored record.</summary>
    public static async Task<TEntity> AddAndNumberAsync<TEntity>(this DbContext context, TEntity entity,
        string sequenceKey, string prefix, CancellationToken cancellationToken = default)
        where TEntity : SerialEntity
    {
        entity.SerialNumber = await context.NextAsync(sequenceKey, prefix, cancellationToken);
        context.Add(entity);
        await context.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// A typed serial in its stored form: "c1", "C-01" and "1" all give "C0001" for prefix "C".
    /// Null when nothing is typed or the rest is not a number.
    /// </summary>
    public static string? Normalize(string? serial, string prefix)
    {
        var text = serial?.Trim() ?? string.Empty;
        if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) text = text[prefix.Length..];
        text = text.TrimStart('-', '/', ' ');
        return text.Length > 0 && text.All(char.IsAsciiDigit)
               && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? Format(prefix, number)
            : null;
    }

    private static string Format(string prefix, int number) =>
        prefix + number.ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>The counter table and its columns as the context maps them, quoted for its database.</summary>
    private static (string Table, string Key, string Next, string Value) Names(DbContext context)
    {
        var entity = context.Model.FindEntityType(typeof(NumberSequence))
            ?? throw new InvalidOperationException($"{context.GetType().Name} has no {nameof(NumberSequence)} table.");
        var tableName = entity.GetTableName()!;
        var store = StoreObjectIdentifier.Table(tableName, entity.GetSchema());
        var sql = context.GetService<ISqlGenerationHelper>();
        string Column(string property) => sql.DelimitIdentifier(entity.FindProperty(property)!.GetColumnName(store)!);
        return (sql.DelimitIdentifier(tableName, entity.GetSchema()), Column(nameof(NumberSequence.Key)),
            Column(nameof(NumberSequence.NextValue)), sql.DelimitIdentifier("Value"));
    }
}
