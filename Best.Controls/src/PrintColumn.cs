/*
 * Renders one non-sortable, captionless grid column of a fixed width whose cells each hold a
 * GridPrintLink for that row. Each cell casts the row's DataItem to TItem, builds the link's Href
 * through HrefFor (an empty string when HrefFor is not given) and hands the link a print callback
 * bound to that row only when OnPrint has a handler.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls
{
    public class PrintColumn<TItem> : ComponentBase
    {
        [Parameter] public Func<TItem, string>? HrefFor { get; set; }

        [Parameter] public string Title { get; set; } = "Print";

        [Parameter] public string Width { get; set; } = "44px";

        [Parameter] public EventCallback<TItem> OnPrint { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "Caption", "");
            builder.AddComponentParameter(2, "Width", Width);
            builder.AddComponentParameter(3, "AllowSort", false);
            builder.AddAttribute(4, "CellDisplayTemplate", RenderCell);
            builder.CloseComponent();
        }

        private RenderFragment<GridDataColumnCellDisplayTemplateContext> RenderCell => context => builder =>
        {
            // The grid's DataItem must be a TItem; any other row type makes this cast throw.
            var item = (TItem)context.DataItem;

            builder.OpenComponent<GridPrintLink>(5);
            builder.AddComponentParameter(6, "Href", HrefFor?.Invoke(item) ?? string.Empty);
            builder.AddComponentParameter(7, "Title", Title);
            // Passing a default EventCallback when no handler is attached leaves the link without
            // a print handler, rather than giving it a callback that does nothing.
            builder.AddComponentParameter(8, "OnPrint", OnPrint.HasDelegate
                ? PrintCallback(item)
                : default(EventCallback));
            builder.CloseComponent();
        };

        /// <summary>
        /// Wraps OnPrint so the link's parameterless click carries this row; the wrapper has no
        /// receiver of its own, and OnPrint.InvokeAsync still dispatches through the parent's
        /// callback.
        /// </summary>
        private EventCallback PrintCallback(TItem item)
            => new EventCallback(null, (Func<Task>)(() => OnPrint.InvokeAsync(item)));
    }
}
