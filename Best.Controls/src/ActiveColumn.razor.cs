using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// A boolean "Active" grid column. Without <c>OnToggle</c> it is a read-only
/// Yes/No display, which suits most screens; give it a callback and it renders
/// an inline checkbox that reports each flip via <see cref="ActiveChange"/>, so
/// the page can update the item's persistent flag. Place it inside a grid's
/// <c>DxGridDataColumns</c>.
/// </summary>
public sealed partial class ActiveColumn
{
    /// <summary>The grid's key expression for the flag. Default "IsActive".</summary>
    [Parameter] public string FieldName { get; set; } = "IsActive";
    /// <summary>Column caption. Default "Active".</summary>
    [Parameter] public string Caption { get; set; } = "Active";
    /// <summary>Column width. Default 80px.</summary>
    [Parameter] public string Width { get; set; } = "80px";
    /// <summary>Host handler for a toggle. When set, the cell shows an editable
    /// checkbox; leave unset for the plain display.</summary>
    [Parameter] public EventCallback<ActiveChange> OnToggle { get; set; }
    /// <summary>Anything else is forwarded to the generated grid column.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Captures the row item so the host learns which row flipped. The null receiver means only the
    /// host's OnToggle handling triggers a re-render, and the checkbox reads context.Value, so it
    /// shows the new state only once the host updates the item.
    /// </summary>
    private EventCallback<bool> ToggleCallback(object item) =>
        new EventCallback<bool>(null, new Func<bool, Task>(value => OnToggle.InvokeAsync(new ActiveChange(item, value))));
}
