// GridColumn.cs — an entity table's columns: a header, a cell reader, a width share,
// the end/flex hints, and the For(EntityDef) set. Reads rows by the entity's stored field names.

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Model;

/// <summary>An entity table's columns, each a header and a cell reader out of a wire row.
/// <see cref="GridColumns.For"/> takes every scalar field and, for the first text or lookup field,
/// marks the column that takes the leftover width.</summary>
/// <param name="Width">The column's share of width against its siblings'.</param>
/// <param name="AlignEnd">The cell aligns end.</param>
/// <param name="Flex">The column takes the leftover width.</param>
public sealed record GridColumn(
    string Header,
    Func<JsonObject, string> Value,
    double Width,
    bool AlignEnd = false,
    bool Flex = false);

public static class GridColumns
{
    /// <summary>One entity's table columns: every scalar field except multiline bodies, gated and
    /// super-admin fields; a boolean field only when its label fits a column; serialNumber as a
    /// plain narrow text column. The first text or lookup field (not serialNumber) is the flex
    /// column; money and numbers align end.</summary>
    public static IReadOnlyList<GridColumn> For(EntityDef def)
    {
        var columns = new List<GridColumn>();
        bool lookupDone = false;
        foreach (Field field in def.Fields)
        {
            // an info field whose hint names a kind renders as that kind
            FieldKind kind = field.Kind == FieldKind.Info
                && Enum.TryParse(field.Hint, out FieldKind stored)
                    ? stored : field.Kind;
            // A skipped field gets no column and can't claim flex, because the skip comes before
            // the flex test. A bool label of 17 or more characters is dropped rather than widening
            // the column.
            if (kind == FieldKind.Multiline || field.VisibleWhenField != null
                || field.SuperAdminOnly || (kind == FieldKind.Bool && field.Label.Length > 16))
            {
                continue;
            }
            string name = field.Name;
            // Only the first text or lookup field that survives the skip is flex; every later one
            // stays fixed width.
            bool flex = !lookupDone && (kind == FieldKind.Text || kind == FieldKind.Lookup)
                && name != "serialNumber";
            // Once set, this stays true for the rest of the loop.
            lookupDone |= flex;
            // serialNumber is tested before the kind switch, so it is always a plain text column
            // 100 wide, whatever its kind.
            columns.Add(name == "serialNumber"
                ? new GridColumn(field.Label, o => Values.Text(o, name), 100)
                : kind switch
            {
                FieldKind.Money => new GridColumn(field.Label, o => Values.Money(o, name), 140, true),
                FieldKind.Integer or FieldKind.Decimal
                    => new GridColumn(field.Label, o => Number(o, name), 95, true),
                FieldKind.Date => new GridColumn(field.Label, o => Values.ShortDate(Values.Date(o, name)), 110),
                FieldKind.Bool => new GridColumn(field.Label, o => Values.Bool(o, name) ? "Yes" : "No", 85),
                FieldKind.Choice => new GridColumn(field.Label, o => Values.ChoiceText(Values.Text(o, name)), 125),
                FieldKind.Phone => new GridColumn(field.Label, o => Values.Text(o, name), 130),
                FieldKind.Email => new GridColumn(field.Label, o => Values.Text(o, name), 210),
                FieldKind.Lookup => new GridColumn(field.Label, o => LookupText(o, name), 210, Flex: flex),
                _ => new GridColumn(field.Label, o => Values.Text(o, name), flex ? 220 : 160, Flex: flex),
            });
        }
        return columns;
    }

    /// <summary>The summed width of the columns plus their cell padding — the table's floor width.</summary>
    public static double TotalWidth(IReadOnlyList<GridColumn> columns, double cellPadding)
        => columns.Sum(c => c.Width + cellPadding);

    /// <summary>
    /// A missing or null property gives an empty cell rather than "0". The "0.##" format prints 3.0
    /// as "3", 12.5 as "12.5" and 2.456 as "2.46", with a dot in every culture.
    /// </summary>
    private static string Number(JsonObject o, string name)
        => !o.TryGetPropertyValue(name, out var node) || node == null
           ? string.Empty
           : Values.Number(o, name).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A lookup's resolved name out of the wire row — the joined Name column when present,
    /// else the Serial.</summary>
    private static string LookupText(JsonObject o, string name)
    {
        // The lookup's alias drops a trailing "Id", so "customerId" reads "customerName" first,
        // then "customerSerial"; a name without "Id" keeps its full name as the alias.
        string alias = name.EndsWith("Id", StringComparison.Ordinal) ? name[..^2] : name;
        string text = Values.Text(o, alias + "Name");
        return text.Length > 0 ? text : Values.Text(o, alias + "Serial");
    }
}
