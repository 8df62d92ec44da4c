/*
 * Lays out a form pane above a grid pane in a vertical DxSplitter. Either pane can be collapsed,
 * and each has a button to maximize it or restore both. Collapse state lives in private fields.
 * These copy the FormCollapsed/GridCollapsed parameters only when an incoming value differs from
 * the last one seen, so a parent re-render that passes an unchanged value does not undo local
 * changes. All state changes go through SetAsync, which never allows both panes to be collapsed,
 * then updates the fields and raises the matching Changed callback. While IsLoading is true, the
 * grid pane shows a table skeleton instead of GridPane.
 */
using System;
using System.Threading.Tasks;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

public class SplitLayout : ComponentBase
{
    /// <summary>
    /// The state actually rendered; it can differ from the parameters until the parent echoes
    /// changes back.
    /// </summary>
    private bool formCollapsed;
    private bool gridCollapsed;
    /// <summary>
    /// Nullable so that the first OnParametersSet always copies the parameter, since null differs
    /// from false and from true.
    /// </summary>
    private bool? lastFormParameter;
    private bool? lastGridParameter;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Adds "pane-collapsed" when either pane is collapsed; otherwise null adds nothing and the
        // class keeps a trailing space.
        __builder.AddAttribute(1, "class", "module-editor-root " + (formCollapsed || gridCollapsed ? "pane-collapsed" : null));
        __builder.AddAttribute(2, "id", Id);
        __builder.OpenComponent<DxLoadingPanel>(3);
        // Always hidden here, so the panel only acts as a full-height container.
        __builder.AddComponentParameter(4, "Visible", false);
        __builder.AddComponentParameter(5, "CssClass", "flex-fill-height");
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DxSplitter>(7);
            __builder2.AddComponentParameter(8, "Orientation", Orientation.Vertical);
            __builder2.AddComponentParameter(9, "CssClass", "w-100 flex-fill-height");
            __builder2.AddAttribute(10, "Panes", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<DxSplitterPane>(11);
                // When the grid is collapsed the size is cleared (null) so the form pane can take
                // the full height.
                __builder3.AddComponentParameter(12, "Size", gridCollapsed ? null : FormPaneSize);
                __builder3.AddComponentParameter(13, "MinSize", FormMinSize);
                __builder3.AddComponentParameter(14, "AllowCollapse", true);
                __builder3.AddComponentParameter(15, "Collapsed", formCollapsed);
                // The splitter reports only the form pane's new state, so the current grid state
                // is passed along unchanged.
                __builder3.AddComponentParameter(16, "CollapsedChanged", EventCallback.Factory.Create<bool>(this, v => SetAsync(v, gridCollapsed)));
                __builder3.AddAttribute(17, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.OpenElement(18, "button");
                    __builder4.AddAttribute(19, "type", "button");
                    __builder4.AddAttribute(20, "class", "pane-max-btn form-max-btn");
                    __builder4.AddAttribute(21, "tabindex", "-1");
                    __builder4.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFormMaximized));
                    // A collapsed grid means the form is already maximized, so the button becomes
                    // a restore action.
                    __builder4.AddAttribute(23, "title", gridCollapsed ? "Show the form and the list" : "Maximize the form");
                    __builder4.AddAttribute(24, "aria-label", gridCollapsed ? "Show the form and the list" : "Maximize the form");
                    __builder4.AddContent(25, PaneIcon(gridCollapsed));
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(26, "\r\n                        ");
                    __builder4.AddContent(27, FormPane);
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(28, "\r\n                    ");
                __builder3.OpenComponent<DxSplitterPane>(29);
                __builder3.AddComponentParameter(30, "MinSize", GridMinSize);
                __builder3.AddComponentParameter(31, "AllowCollapse", true);
                __builder3.AddComponentParameter(32, "Collapsed", gridCollapsed);
                __builder3.AddComponentParameter(33, "CollapsedChanged", EventCallback.Factory.Create<bool>(this, v => SetAsync(formCollapsed, v)));
                __builder3.AddAttribute(34, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.OpenElement(35, "button");
                    __builder4.AddAttribute(36, "type", "button");
                    __builder4.AddAttribute(37, "class", "pane-max-btn grid-max-btn");
                    __builder4.AddAttribute(38, "tabindex", "-1");
                    __builder4.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleGridMaximized));
                    __builder4.AddAttribute(40, "title", formCollapsed ? "Show the form and the list" : "Maximize the list");
                    __builder4.AddAttribute(41, "aria-label", formCollapsed ? "Show the form and the list" : "Maximize the list");
                    __builder4.AddContent(42, PaneIcon(formCollapsed));
                    __builder4.CloseElement();
                    // The skeleton replaces GridPane entirely, so GridPane is not rendered at all
                    // while loading.
                    if (IsLoading)
                    {
                        __builder4.OpenElement(43, "div");
                        __builder4.AddAttribute(44, "class", "p-3");
                        __builder4.OpenComponent<Skeleton>(45);
                        __builder4.AddComponentParameter(46, "Kind", Skeleton.SkeletonKind.Table);
                        __builder4.AddComponentParameter(47, "Count", 7);
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }
                    else
                    {
                        __builder4.AddContent(48, GridPane);
                    }
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    [Parameter] public string Id { get; set; }
    [Parameter] public bool IsLoading { get; set; }
    [Parameter] public string FormPaneSize { get; set; }
    [Parameter] public string FormMinSize { get; set; } = "260px";
    [Parameter] public bool FormCollapsed { get; set; }
    [Parameter] public EventCallback<bool> FormCollapsedChanged { get; set; }
    [Parameter] public string GridMinSize { get; set; } = "220px";
    [Parameter] public bool GridCollapsed { get; set; }
    [Parameter] public EventCallback<bool> GridCollapsedChanged { get; set; }
    [Parameter] public RenderFragment? FormPane { get; set; }
    [Parameter] public RenderFragment? GridPane { get; set; }

    protected override void OnParametersSet()
    {
        // Copies the parameter only when it differs from the last value seen, so a local toggle
        // survives re-renders in which the parent passes the same old value.
        if (lastFormParameter != FormCollapsed)
        {
            formCollapsed = FormCollapsed;
            lastFormParameter = FormCollapsed;
        }

        if (lastGridParameter != GridCollapsed)
        {
            gridCollapsed = GridCollapsed;
            lastGridParameter = GridCollapsed;
        }
    }

    private async Task SetAsync(bool form, bool grid)
    {
        // Both panes collapsed is refused and nothing changes; for example, collapsing the form
        // from the splitter while the grid is collapsed calls SetAsync(true, true) and returns.
        if (form && grid)
        {
            return;
        }
        bool formChanged = form != formCollapsed;
        bool gridChanged = grid != gridCollapsed;
        formCollapsed = form;
        gridCollapsed = grid;

        if (formChanged)
        {
            // Recording the value first means that when a bound parent passes the same value back,
            // OnParametersSet sees no change.
            lastFormParameter = form;
            await FormCollapsedChanged.InvokeAsync(form);
        }

        if (gridChanged)
        {
            lastGridParameter = grid;
            await GridCollapsedChanged.InvokeAsync(grid);
        }
    }

    /// <summary>
    /// Keeps the form expanded and flips the grid: with both panes open the grid collapses (form
    /// maximized); with the grid collapsed, both panes show again.
    /// </summary>
    private Task ToggleFormMaximized() =>
        SetAsync(false, !gridCollapsed);

    /// <summary>
    /// Mirror of ToggleFormMaximized: the grid stays expanded and the form pane flips.
    /// </summary>
    private Task ToggleGridMaximized() =>
        SetAsync(!formCollapsed, false);

    /// <summary>
    /// The true branch, used when the other pane is collapsed, renders the restore icon; the false
    /// branch renders the maximize icon.
    /// </summary>
    private static RenderFragment PaneIcon(bool restore) => restore
        ? builder => builder.AddMarkupContent(49, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" fill=\"currentColor\"><path d=\"M5 1h10v10h-3v-1.5h1.5v-7h-7V4H5V1Zm-4 4h10v10H1V5Zm1.5 1.5v7h7v-7h-7Z\"></path></svg>\r\n")
        : builder => builder.AddMarkupContent(50, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" fill=\"currentColor\"><path d=\"M1 1h5v1.5H3.56l3.22 3.22-1.06 1.06L2.5 3.56V6H1V1Zm9 0h5v5h-1.5V3.56l-3.22 3.22-1.06-1.06 3.22-3.22H10V1ZM1 10h1.5v2.44l3.22-3.22 1.06 1.06-3.22 3.22H6V15H1v-5Zm13.5 0H15v5h-5v-1.5h2.44l-3.22-3.22 1.06-1.06 3.22 3.22V10Z\"></path></svg>");
}
