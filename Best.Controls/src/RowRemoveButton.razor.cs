/*
 * Parameters for a remove button: a Click callback with mouse event data, a CSS class, and
 * defaulted Title and Enabled values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

public partial class RowRemoveButton
{
    [Parameter]
    public EventCallback<MouseEventArgs> Click { get; set; }

    [Parameter]
    public string Title { get; set; } = "Remove";

    [Parameter]
    public string CssClass { get; set; }

    [Parameter]
    public bool Enabled { get; set; } = true;
}
