/*
 * Shows each employee's compensatory-day-off balance in a read-only grid, but only when a
 * HumanResourceFeature service is registered and reports Enabled. OnInitializedAsync checks the
 * feature first and calls LoadAsync only when it is on. LoadAsync opens a short-lived
 * HumanResourceDbContext, replaces balances with the result of CompOffs.BalancesAsync and then
 * clears loading. BuildRenderTree reads enabled, loading and balances to choose between not-found
 * content, a skeleton, an empty-state message or the grid. The grid's refresh callback runs
 * LoadAsync again.
 */
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Controls;
using Best.Core.Components;
using DevExpress.Blazor;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Access goes through the "PageAccess" policy, and the nested attribute declared at the bottom of
/// the class sets the render mode to RenderModes.InteractiveNoPrerender.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/comp-off")]
[CompOffPage.InteractiveNoPrerenderMode]
public class CompOffPage : ComponentBase
{
    /// <summary>
    /// Stays false until OnInitializedAsync finds the feature enabled; while it is false the page
    /// renders only NotFoundContent, so a switched-off module looks like a missing page.
    /// </summary>
    private bool enabled;

    /// <summary>
    /// Starts true so the first render, which happens before the awaited load finishes, shows the
    /// skeleton rather than briefly claiming that nobody has worked on a holiday.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Starts as an empty, non-null list; LoadAsync replaces the whole list rather than editing it.
    /// </summary>
    private List<CompOffBalance> balances = new();

    /// <summary>
    /// GetService is used for the feature, so a missing registration means disabled rather than an
    /// exception; GetRequiredService is used for the context factory, which must exist once the
    /// feature is on.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Returns before the title, header or any data is emitted, so a disabled module shows
        // nothing but the not-found content.
        if (!enabled) { __builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0); __builder.CloseComponent(); return; }
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(3, "Comp-off");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n");
        __builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(5);
        __builder.AddComponentParameter(6, "Title", "Comp-off");
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n\r\n");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "p-3");
        __builder.AddAttribute(10, "id", "compOff");
        __builder.AddMarkupContent(11, "<p class=\"text-muted small mb-2\">\r\n        An employee marked Present on a company holiday earns one compensatory day off - half a day for Half day. They take it as a leave of type <strong>Comp Off</strong> on the Leave screen;\r\n        a leave cannot be for more days than are left here. The holidays are kept under Holidays.\r\n    </p>");
        // Loading is tested first, so the empty list held during loading never reaches the
        // empty-state branch.
        if (loading)
        {
            __builder.OpenComponent<Best.Controls.Skeleton>(12);
            __builder.AddComponentParameter(13, "Kind", Best.Controls.Skeleton.SkeletonKind.Table);
            __builder.AddComponentParameter(14, "Count", 1);
            __builder.CloseComponent();
        }
        else if (balances.Count == 0)
        {
            __builder.OpenComponent<Best.Controls.EmptyState>(15);
            __builder.AddComponentParameter(16, "Text", "Nobody has worked on a holiday yet.");
            __builder.AddComponentParameter(17, "Id", "compOffEmpty");
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Best.Core.Components.Entry.StandardGrid<HumanResource.Services.CompOffBalance>>(18);
            __builder.AddComponentParameter(19, "Items", (IReadOnlyList<HumanResource.Services.CompOffBalance>)balances);
            // Binding OnRefresh to LoadAsync makes a grid refresh query the database again instead
            // of re-sorting the old list; the callback is created with this component as its
            // receiver so the page re-renders after the load.
            __builder.AddComponentParameter(20, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            __builder.AddComponentParameter(21, "CssClass", "hr-compoff-grid");
            __builder.AddComponentParameter(22, "FocusedRowEnabled", false);
            // Search matches against a single string built per row from the code, name, department
            // and WorkedOn values joined by spaces, so typing any part of one of those four fields
            // finds the row.
            __builder.AddComponentParameter(23, "SearchText", (System.Func<HumanResource.Services.CompOffBalance, string>)((HumanResource.Services.CompOffBalance b) => $"{b.EmployeeCode} {b.Employee} {b.Department} {b.WorkedOn}"));
            __builder.AddAttribute(24, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(25);
                __builder2.AddComponentParameter(26, "VisibleIndex", 0);
                __builder2.AddComponentParameter(27, "FieldName", "EmployeeCode");
                __builder2.AddComponentParameter(28, "Caption", "Code");
                __builder2.AddComponentParameter(29, "Width", "80px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(30, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(31);
                __builder2.AddComponentParameter(32, "VisibleIndex", 1);
                __builder2.AddComponentParameter(33, "FieldName", "Employee");
                __builder2.AddComponentParameter(34, "MinWidth", 170);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(35, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(36);
                __builder2.AddComponentParameter(37, "VisibleIndex", 2);
                __builder2.AddComponentParameter(38, "FieldName", "Department");
                __builder2.AddComponentParameter(39, "Width", "150px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(40, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(41);
                __builder2.AddComponentParameter(42, "VisibleIndex", 3);
                __builder2.AddComponentParameter(43, "FieldName", "Earned");
                __builder2.AddComponentParameter(44, "Width", "90px");
                // "0.#" shows at most one decimal, so a half day earned appears as 0.5 and two
                // whole days as 2 rather than 2.0; the same format is used on all four day-count
                // columns.
                __builder2.AddComponentParameter(45, "DisplayFormat", "0.#");
                __builder2.AddComponentParameter(46, "TextAlignment", DevExpress.Blazor.GridTextAlignment.Right);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(47, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(48);
                __builder2.AddComponentParameter(49, "VisibleIndex", 4);
                __builder2.AddComponentParameter(50, "FieldName", "Taken");
                __builder2.AddComponentParameter(51, "Width", "90px");
                __builder2.AddComponentParameter(52, "DisplayFormat", "0.#");
                __builder2.AddComponentParameter(53, "TextAlignment", DevExpress.Blazor.GridTextAlignment.Right);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(54, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(55);
                __builder2.AddComponentParameter(56, "VisibleIndex", 5);
                __builder2.AddComponentParameter(57, "FieldName", "Waiting");
                // The caption reads "Applied" while the bound property is Waiting; FieldName must
                // stay the CompOffBalance property name even when the caption differs.
                __builder2.AddComponentParameter(58, "Caption", "Applied");
                __builder2.AddComponentParameter(59, "Width", "90px");
                __builder2.AddComponentParameter(60, "DisplayFormat", "0.#");
                __builder2.AddComponentParameter(61, "TextAlignment", DevExpress.Blazor.GridTextAlignment.Right);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(62, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(63);
                __builder2.AddComponentParameter(64, "VisibleIndex", 6);
                __builder2.AddComponentParameter(65, "FieldName", "Balance");
                // Balance is captioned "Left", matching the wording of the help text above the
                // grid.
                __builder2.AddComponentParameter(66, "Caption", "Left");
                __builder2.AddComponentParameter(67, "Width", "90px");
                __builder2.AddComponentParameter(68, "DisplayFormat", "0.#");
                __builder2.AddComponentParameter(69, "TextAlignment", DevExpress.Blazor.GridTextAlignment.Right);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(70, "\r\n                ");
                __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(71);
                __builder2.AddComponentParameter(72, "VisibleIndex", 7);
                __builder2.AddComponentParameter(73, "FieldName", "WorkedOn");
                __builder2.AddComponentParameter(74, "Caption", "Worked on");
                __builder2.AddComponentParameter(75, "MinWidth", 280);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A null result, meaning no registration, is treated the same as a feature that is
        // switched off.
        var f = Services.GetService<HumanResource.HumanResourceFeature>();
        enabled = f is not null && f.Enabled;
        if (enabled)
        {
            // Loading is skipped entirely when disabled, so a switched-off module makes no
            // database query.
            await LoadAsync();
        }
    }
    /// <summary>
    /// Used both for the initial load and for the grid's refresh, so each call creates its own
    /// context rather than holding one across the component's lifetime.
    /// </summary>
    private async Task LoadAsync()
    {
        var factory = Services.GetRequiredService<IDbContextFactory<HumanResource.Data.HumanResourceDbContext>>();
        // The context is disposed when the method returns, after BalancesAsync has already
        // produced the list that is assigned to balances.
        await using var context = await factory.CreateDbContextAsync();

        balances = await CompOffs.BalancesAsync(context);
        // Cleared only after balances is assigned, so the next render sees either the final list
        // or, when it has no rows, the empty state.
        loading = false;
    }

    /// <summary>
    /// Blazor reads the component's render mode from a RenderModeAttribute subclass; this one
    /// returns RenderModes.InteractiveNoPrerender through Mode.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
