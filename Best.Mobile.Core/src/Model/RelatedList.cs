// RelatedList.cs — a connected-record table: rows resolved against another resource,
// filtered by a match predicate, each column reading the joined row.

using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Model;

/// <summary>One <see cref="RelatedList"/> column — the header and the cell reader over the
/// joined row.</summary>
/// <param name="Right">The cell aligns end.</param>
/// <param name="Width">The column's width.</param>
public sealed record RelatedColumn(
    string Header,
    Func<JsonObject, string> Value,
    bool Right = false,
    double Width = 120);

/// <summary>A connected-record table.</summary>
/// <param name="Title">The heading.</param>
/// <param name="Resource">The related entity.</param>
/// <param name="Match">The predicate that picks the related rows.</param>
/// <param name="Columns">The table's columns.</param>
/// <param name="DateField">The sort key ("" when none).</param>
/// <param name="AmountField">The field read as the row's amount.</param>
public sealed record RelatedList(
    string Title,
    string Resource,
    Func<JsonObject, JsonObject, Func<string, int, JsonObject?>, bool> Match,
    IReadOnlyList<RelatedColumn> Columns,
    string DateField,
    string AmountField = "amount");
