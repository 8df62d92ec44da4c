// Shared by the DevExpress stand-in: reads a named field ("Name", "Customer.Name") from a data item, as the
// grid columns, list editors and report bindings name them. Items may be objects, dictionaries or data rows.
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;

namespace DevExpress;

internal static class Fields
{
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();

    /// <summary>Whether the item has the field at all (a null value still counts as having it).</summary>
    public static bool Has(object? item, string field)
    {
        if (item is null) return false;
        var first = field.Split('.')[0];
        return item switch
        {
            DataRowView view => view.Row.Table.Columns.Contains(first),
            DataRow row => row.Table.Columns.Contains(first),
            IDictionary dictionary => dictionary.Contains(first),
            _ => Property(item.GetType(), first) is not null,
        };
    }

    public static object? Get(object? item, string? field)
    {
        if (item is null || string.IsNullOrEmpty(field))
            return item;
        object? current = item;
        foreach (var part in field.Split('.'))
        {
            current = current switch
            {
                null => null,
                DataRowView view => view.Row.Table.Columns.Contains(part) ? Db(view[part]) : null,
                DataRow row => row.Table.Columns.Contains(part) ? Db(row[part]) : null,
                IDictionary dictionary => dictionary.Contains(part) ? dictionary[part] : null,
                _ => Property(current.GetType(), part)?.GetValue(current),
            };
        }
        return current;
    }

    private static object? Db(object? value) => value is DBNull ? null : value;

    private static PropertyInfo? Property(Type type, string name) =>
        Properties.GetOrAdd((type, name), key =>
            key.Item1.GetProperty(key.Item2, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy));

    /// <summary>The text an item shows: its text field, or the item itself when no field is named.</summary>
    public static string Text(object? item, string? field) => Get(item, field)?.ToString() ?? string.Empty;
}
