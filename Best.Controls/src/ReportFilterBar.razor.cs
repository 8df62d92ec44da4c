/*
 * Holds the parameters and startup logic of a generic report filter bar. It takes two-way-bound
 * From/To dates or a single "as on" date, plus optional filter content and Load, Export and Print
 * actions, each with its own text, CSS class and enabled flag. After the first render it calls a
 * JavaScript keyboard helper, identified by an id built from IdPrefix.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Best.Controls;

public partial class ReportFilterBar<TDate> : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Set your own id prefix</summary>
    [Parameter, EditorRequired] public string IdPrefix { get; set; } = string.Empty;
    [Parameter] public TDate From { get; set; } = default!;
    [Parameter] public EventCallback<TDate> FromChanged { get; set; }
    [Parameter] public Expression<Func<TDate>> FromExpression { get; set; } = default!;
    [Parameter] public string FromNullText { get; set; } = null!;
    [Parameter] public TDate To { get; set; } = default!;
    [Parameter] public EventCallback<TDate> ToChanged { get; set; }
    [Parameter] public Expression<Func<TDate>> ToExpression { get; set; } = default!;
    [Parameter] public string ToNullText { get; set; } = null!;
    [Parameter] public TDate AsOn { get; set; } = default!;
    [Parameter] public EventCallback<TDate> AsOnChanged { get; set; }
    [Parameter] public Expression<Func<TDate>> AsOnExpression { get; set; } = default!;
    [Parameter] public string AsOnNullText { get; set; } = null!;
    [Parameter] public string AsOnCaption { get; set; } = "As on";
    [Parameter] public RenderFragment Filters { get; set; } = default!;
    [Parameter] public EventCallback OnLoad { get; set; }
    [Parameter] public string LoadCssClass { get; set; }
    [Parameter] public string LoadText { get; set; } = "Load";
    [Parameter] public bool LoadEnabled { get; set; } = true;
    [Parameter] public EventCallback OnExport { get; set; }
    [Parameter] public string ExportCssClass { get; set; }
    [Parameter] public string ExportText { get; set; } = "Export to Excel";
    [Parameter] public bool ExportEnabled { get; set; } = true;
    [Parameter] public string PrintUrl { get; set; }
    [Parameter] public string PrintCssClass { get; set; }
    [Parameter] public string PrintText { get; set; } = "Print / PDF";
    [Parameter] public bool PrintEnabled { get; set; } = true;
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// True when the host binds AsOn, because a binding supplies the callback, the expression or
    /// both; unbound From/To alone leave it false.
    /// </summary>
    private bool IsSingleDate => AsOnChanged.HasDelegate || AsOnExpression is not null;

    /// <summary>
    /// For example, IdPrefix "sales" gives "salesFilterBar".
    /// </summary>
    public string BarId => IdPrefix + "FilterBar";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render has put the bar's element in the DOM; later renders
        // skip the setup.
        if (!firstRender) return;
        try
        {
            // Passes the bar id and the same selector twice as the helper's two further arguments.
            await JS.InvokeVoidAsync("formKeyboard.init", BarId, "[data-vk-filter-none]", "[data-vk-filter-none]");
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }
}
