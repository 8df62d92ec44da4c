using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.Mobile.Offline;

namespace Best.Mobile.Core.Model;

/// <summary>One kind of record a module offers: how it is listed, the fields its form shows,
/// where it syncs, and the rules, actions and related lists its form carries.</summary>
public sealed class EntityDef
{
    /// <summary>The module's name, the first step of the screen's path.</summary>
    public string Module { get; init; } = string.Empty;
    /// <summary>The resource key the offline store and sync know it by.</summary>
    public required string Key { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Plural { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    /// <summary>The web route of the same screen, matched against the server's menu.</summary>
    public string? Route { get; init; }
    public string Description { get; init; } = string.Empty;
    /// <summary>How the records reach the server.</summary>
    public required IRemoteResource Remote { get; init; }
    public required IReadOnlyList<Field> Fields { get; init; }

    /// <summary>A list row's title, second line and right-hand figure.</summary>
    public required Func<JsonObject, string> RowTitle { get; init; }
    public required Func<JsonObject, string> RowSubtitle { get; init; }
    public Func<JsonObject, string>? RowTrailing { get; init; }

    /// <summary>Fills display fields of a record kept on the device from the records it points at.</summary>
    public Action<JsonObject, Func<string, int, JsonObject?>>? Enrich { get; init; }

    /// <summary>The form has a lines grid, laid out and computed as <see cref="LinesKind"/> says.</summary>
    public bool HasLines { get; init; }
    public LinesKind LinesKind { get; init; }
    public string LinesWord { get; init; } = "Lines";

    /// <summary>When set, a saved record is locked except for these fields, with <see cref="LockedNote"/> said why.</summary>
    public IReadOnlyList<string>? EditableAfterSave { get; init; }
    public string? LockedNote { get; init; }

    /// <summary>The form's extra buttons.</summary>
    public IReadOnlyList<FormAction> Actions { get; init; } = [];
    /// <summary>Run when the form opens blank (changed null), loads a record (changed empty) and after each field change.</summary>
    public Func<FormContext, Task>? Rules { get; init; }
    /// <summary>Lists of connected records shown under a saved record.</summary>
    public IReadOnlyList<RelatedList> Related { get; init; } = [];
    /// <summary>The API path that works out the figures of an unsaved form, or null.</summary>
    public string? PreviewPath { get; init; }
}

/// <summary>One field of an entity's form.</summary>
public sealed class Field
{
    /// <summary>The record's property (camelCase, as the API has it).</summary>
    public required string Name { get; init; }
    public string Label { get; init; } = string.Empty;
    public FieldKind Kind { get; init; }
    /// <summary>The placeholder; for an Info field the kind it is shown as.</summary>
    public string? Hint { get; init; }
    public bool Required { get; init; }
    /// <summary>An empty number or date is saved as null rather than zero or today.</summary>
    public bool Nullable { get; init; }
    /// <summary>The value a new record starts with, as text.</summary>
    public string? DefaultText { get; init; }
    /// <summary>A Choice field's stored words.</summary>
    public IReadOnlyList<string> Choices { get; init; } = [];

    /// <summary>A Lookup field's resource, its display text, which of its records may be picked and
    /// the field whose id its records must carry.</summary>
    public string? LookupResource { get; init; }
    public Func<JsonObject, string>? LookupDisplay { get; init; }
    public Func<JsonObject, bool>? LookupWhere { get; init; }
    public string? DependsOn { get; init; }
    /// <summary>A Lookup's own source: given the form's values and a server read, its choices.</summary>
    public Func<Func<string, JsonNode?>, Func<string, Task<JsonNode?>>, Task<IReadOnlyList<LookupItem>>>? LoadItems { get; init; }

    /// <summary>Shown only while this says so, given the form's values.</summary>
    public Func<Func<string, JsonNode?>, bool>? VisibleWhen { get; init; }
    /// <summary>Shown only while the named boolean field has <see cref="VisibleWhenValue"/>.</summary>
    public string? VisibleWhenField { get; init; }
    public bool VisibleWhenValue { get; init; }
    public bool SuperAdminOnly { get; init; }
}

/// <summary>A button on an entity's form: its text, its tip, and what it does.</summary>
public sealed record FormAction(string Text, string Tip, Func<FormContext, Task> Run);
