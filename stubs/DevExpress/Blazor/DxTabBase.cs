// Stands in for DevExpress.Blazor.DxTabPage and DxTab: one tab of a DxTabs, with its header text; a tab
// page also shows its content while it is the active tab.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevExpress.Blazor;

public abstract class DxTabBase : ComponentBase, IDisposable
{
    [CascadingParameter] internal DxTabs? Tabs { get; set; }

    [Parameter] public string? Text { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public bool AllowClose { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private string? shown;

    protected override void OnInitialized() => Tabs?.Add(this);

    protected override void OnParametersSet()
    {
        // The headers are drawn by the tabs around; a changed header asks them to draw again.
        var now = $"{Text}|{CssClass}|{Visible}|{AllowClose}";
        if (shown is not null && shown != now) Tabs?.Redraw();
        shown = now;
    }

    public void Dispose() => Tabs?.Remove(this);
}

public class DxTabPage : DxTabBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Tabs is null || Tabs.IsActive(this))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dxs-tab-page");
            builder.AddAttribute(2, "role", "tabpanel");
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }
}

/// <summary>A tab header without content of its own (the screen draws what the active tab shows).</summary>
public class DxTab : DxTabBase
{
}
