using Microsoft.AspNetCore.Components;

namespace Best.Controls;

// The parts of AppDateEdit its other file reads but does not hold.
public partial class AppDateEdit<TDate>
{
    /// <summary>
    /// Other parameters some screens pass (ValidationEnabled, ShowValidationIcon, AllowNull, AutoFocus, ...) have no
    /// meaning for this editor; they are accepted and have no effect.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>The bound value as a date, or null for an empty nullable one.</summary>
    private static DateTime? AsDateTime(TDate value) => value is DateTime date ? date : null;
}
