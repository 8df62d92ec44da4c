/*
 * Parameters for a pair of up and down move buttons, sharing one Move callback that takes an int.
 */
using Microsoft.AspNetCore.Components;

namespace Best.Controls;

public partial class RowMoveButtons
{
    [Parameter]
    public EventCallback<int> Move { get; set; }

    [Parameter]
    public string UpCssClass { get; set; }

    [Parameter]
    public string DownCssClass { get; set; }

    /// <summary>
    /// Both move flags default to true unless the caller sets them.
    /// </summary>
    [Parameter]
    public bool CanMoveUp { get; set; } = true;

    [Parameter]
    public bool CanMoveDown { get; set; } = true;

    [Parameter]
    public string UpTitle { get; set; } = "Move up (Ctrl+↑)";

    [Parameter]
    public string DownTitle { get; set; } = "Move down (Ctrl+↓)";
}
