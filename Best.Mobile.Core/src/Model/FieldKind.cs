namespace Best.Mobile.Core.Model;

/// <summary>The editor a field gets - carried from the legacy Designer markup.</summary>
public enum FieldKind
{
    Text,
    Multiline,
    Email,
    Phone,
    Integer,
    Decimal,
    Money,
    Date,
    Bool,
    /// <summary>
    /// Choice is a fixed value list; Lookup picks from a catalogue, so its values come from data.
    /// </summary>
    Choice,     // fixed list of values ([Options] label attribute, e.g. item type)
    Lookup,     // [References] attribute: catalogue combo
    Info        // read-only display (server footnote)
}
