/*
 * Wraps ChildContent in a DxLoadingPanel which, while Visible, blocks and shades that content and
 * shows Text over it.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls;

public class ReportLoadingPanel : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DxLoadingPanel>(0);
        __builder.AddComponentParameter(1, "Visible", Visible);
        // The content is blocked and shaded while the panel is visible, so the user cannot
        // interact with a report that is still loading.
        __builder.AddComponentParameter(2, "IsContentBlocked", true);
        __builder.AddComponentParameter(3, "ApplyBackgroundShading", true);
        __builder.AddComponentParameter(4, "Text", Text);
        __builder.AddComponentParameter(5, "CssClass", "report-loading-panel");
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // ChildContent is rendered whether or not the panel is visible; a null fragment
            // renders nothing.
            __builder2.AddContent(7, ChildContent);
        }));
        __builder.CloseComponent();
    }

    [Parameter] public bool Visible { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Rapor çalışırken hangi metnin gösterileceği.</summary>
    [Parameter] public string Text { get; set; } = "Loading report...";
}
