using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// The "Created" and "Updated" grid column pair. Local time by default; point
/// the fields at the UTC pair only on a true audit view.
/// </summary>
public sealed partial class AuditColumns
{
    /// <summary>The grid's key expression for the Created value.</summary>
    [Parameter] public string CreatedField { get; set; } = "CreatedLocal";
    /// <summary>The grid's key expression for the Updated value.</summary>
    [Parameter] public string UpdatedField { get; set; } = "UpdatedLocal";
    /// <summary>Width each column gets. Default 135px, enough for the date-time format.</summary>
    [Parameter] public string Width { get; set; } = "135px";
}
