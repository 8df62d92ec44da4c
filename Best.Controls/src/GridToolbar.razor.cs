/*
 * Lays out a grid page's toolbar over an IGridPaging source: the search toggle and box, a pager,
 * the page-size selector, the caller's ChildContent and a Refresh button, in that order. Each
 * value shown is read from Paging at render time, and each action is forwarded to a Paging method,
 * so the toolbar keeps no paging state. Its only logic is ToggleSearchClicked, which opens search
 * if needed and then focuses the box through a JavaScript call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Best.Controls;

/// <summary>
/// A grid page's toolbar: search toggle and box, pager (when there is more than one page),
/// page-size setting, the caller's commands through ChildContent, then Refresh.
/// </summary>
public class GridToolbar : ComponentBase
{
    /// <summary>
    /// Used only to call gridToolbar.focusSearchBox. The page must define that function, because
    /// InvokeVoidAsync throws when it can't find the function.
    /// </summary>
    [Inject]
    private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The one source for search text, page index, counts and page size, and the target of every
    /// toolbar action. BuildRenderTree reads it at once, so it has to be set.
    /// </summary>
    [Parameter, EditorRequired]
    public IGridPaging Paging { get; set; } = default!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", (object)"grid-toolbar d-flex flex-wrap justify-content-end align-items-center gap-3 mb-2");
        __builder.AddAttribute(2, "data-vk-skip-autofocus");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", (object)"grid-search-wrap");
        __builder.OpenComponent<DevExpress.Blazor.DxButton>(5);
        // Adds the active class whenever there is search text, giving e.g. "grid-icon-btn
        // grid-filter-toggle-btn active", so a filtered list is marked on the toggle.
        __builder.AddComponentParameter(6, "CssClass", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("grid-icon-btn grid-filter-toggle-btn" + (string.IsNullOrEmpty(Paging.SearchText) ? null : " active")));
        __builder.AddComponentParameter(7, "RenderStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyle>(DevExpress.Blazor.ButtonRenderStyle.Link));
        // Goes to ToggleSearchClicked rather than straight to Paging.ToggleSearchAsync, so a click
        // also focuses the box.
        __builder.AddComponentParameter(8, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(this.ToggleSearchClicked))));
        __builder.AddComponentParameter(9, "title", (object)"Search (Ctrl+F) - go to the list (Ctrl+G)");
        __builder.AddComponentParameter(10, "tabindex", (object)"-1");
        __builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RenderFragment>)(context => __builder2 =>
        {
            __builder2.AddMarkupContent(12, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><use href=\"_content/DevExpress.Blazor.Resources/dx-blazor.svg#dx-search\"></use></svg>");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\r\n        ");
        __builder.OpenComponent<DevExpress.Blazor.DxTextBox>(14);
        __builder.AddComponentParameter(15, "CssClass", (object)"grid-search-box");
        __builder.AddComponentParameter(16, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Paging.SearchText));
        // Committed text goes to Paging.SearchAsync. With OnDelayedInput and a 400 ms InputDelay,
        // text is committed once typing pauses, so a quick burst of keys leads to one search
        // instead of one per key.
        __builder.AddComponentParameter(17, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, (Func<string, Task>)(text => Paging.SearchAsync(text)))));
        __builder.AddComponentParameter(18, "BindValueMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.BindValueMode>(DevExpress.Blazor.BindValueMode.OnDelayedInput));
        __builder.AddComponentParameter(19, "InputDelay", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(400));
        __builder.AddComponentParameter(20, "NullText", (object)"Search...");
        __builder.AddComponentParameter(21, "ValidationEnabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
        __builder.AddComponentParameter(22, "ClearButtonDisplayMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.DataEditorClearButtonDisplayMode>(DevExpress.Blazor.DataEditorClearButtonDisplayMode.Auto));
        __builder.AddComponentParameter(23, "SizeMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.SizeMode?>(DevExpress.Blazor.SizeMode.Small));
        __builder.CloseComponent();
        __builder.CloseElement();
        // Shows the pager only when the items don't fit on one page: with a page size of 25, 25
        // items show no pager and 26 do.
        if (Paging.ItemCount > Paging.PageSize)
        {
            __builder.OpenComponent<DevExpress.Blazor.DxPager>(24);
            __builder.AddComponentParameter(25, "ActivePageIndex", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(Paging.PageIndex));
            // A chosen page goes to Paging.GoToPageAsync. The pager displays Paging.PageIndex, so
            // the active page moves only when Paging reports the new index on a later render.
            __builder.AddComponentParameter(26, "ActivePageIndexChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>((object)this, (Func<int, Task>)(index => Paging.GoToPageAsync(index)))));
            __builder.AddComponentParameter(27, "PageCount", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(Paging.PageCount));
            __builder.AddComponentParameter(28, "NavigationMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.PagerNavigationMode>(DevExpress.Blazor.PagerNavigationMode.InputBox));
            __builder.CloseComponent();
        }
        // Shown even when there is no pager, so the page size can be changed whatever the item
        // count. Changes go to Paging.SetPageSizeAsync.
        __builder.OpenComponent<GridPageSizeSelector>(29);
        __builder.AddComponentParameter(30, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(Paging.PageSize));
        __builder.AddComponentParameter(31, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>((object)this, (Func<int, Task>)(size => Paging.SetPageSizeAsync(size)))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(32, "\r\n    ");
        // The caller's commands sit between the page-size selector and Refresh. Without
        // ChildContent nothing is added here.
        __builder.AddContent(33, ChildContent);
        __builder.AddMarkupContent(34, "\r\n    ");
        __builder.OpenComponent<DevExpress.Blazor.DxButton>(35);
        __builder.AddComponentParameter(36, "CssClass", (object)"grid-icon-btn grid-refresh-btn");
        __builder.AddComponentParameter(37, "RenderStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyle>(DevExpress.Blazor.ButtonRenderStyle.Link));
        // Forwards to Paging.RefreshAsync. As with the other actions, the callback has this as
        // receiver, so the toolbar re-renders after the task completes.
        __builder.AddComponentParameter(38, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(() => Paging.RefreshAsync()))));
        __builder.AddComponentParameter(39, "title", (object)"Refresh");
        __builder.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RenderFragment>)(context => __builder2 =>
        {
            __builder2.AddMarkupContent(41, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" style=\"fill: currentColor;\"><path d=\"M13.65 2.35A7 7 0 1 0 15 8h-1.5a5.5 5.5 0 1 1-1.6-4.9L10 5h5V0l-1.35 2.35Z\"></path></svg>");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    // Opens the search box if it isn't open yet, then pulls the caret into it either way, so
    // Search means "search now" rather than "maybe open".
    private async Task ToggleSearchClicked()
    {
        // Search is opened only when it is closed, so this handler never closes it.
        // ToggleSearchAsync is awaited, so it has finished before the focus script runs.
        if (!Paging.ShowSearch)
            await Paging.ToggleSearchAsync();

        // Awaited, so a failing script call surfaces as an exception from this handler rather than
        // being lost.
        await JS.InvokeVoidAsync("gridToolbar.focusSearchBox");
    }
}
