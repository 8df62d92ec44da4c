/*
 * Renders a compact, plain-styled DevExpress toolbar of numbered links, one for each staff
 * development step, so the pages of the workflow share one navigation bar. Each item shows its
 * position and caption, links to its route and shows a hover tip. The item whose caption equals
 * Current is drawn in primary style. The static Steps array, shared by every instance, sets the
 * items, their order, their numbers and where the group break falls.
 */
using System.Linq;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

public class DevelopmentSteps : ComponentBase
{
    /// <summary>
    /// Matched against Step.Caption with ordinal, case-sensitive string equality, so a page must
    /// pass the caption exactly, e.g. "BE Cases"; null or any unmatched text leaves every item
    /// secondary.
    /// </summary>
    [Parameter] public string Current { get; set; }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DevExpress.Blazor.DxToolbar>(0);
        __builder.AddComponentParameter(1, "CssClass", "dev-steps mb-2");
        __builder.AddComponentParameter(2, "style", "flex: 0 0 auto");
        __builder.AddComponentParameter(3, "ItemRenderStyleMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ToolbarRenderStyleMode>(ToolbarRenderStyleMode.Plain));
        __builder.AddComponentParameter(4, "SizeMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.SizeMode?>(DevExpress.Blazor.SizeMode.Small));
        __builder.AddComponentParameter(5, "Id", "developmentSteps");
        __builder.AddComponentParameter(6, "aria-label", "Staff development workflow");
        __builder.AddAttribute(7, "Items", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            // Select pairs each step with its zero-based index, which becomes the shown number:
            // index 0 gives "1. Trainees", index 6 gives "7. Promotions".
            foreach (var (step, i) in Steps.Select((s, i) => (s, i)))
            {
                // Every item reuses the same sequence numbers inside the loop, so Blazor's diff
                // matches items by their position in the array.
                __builder2.OpenComponent<DevExpress.Blazor.DxToolbarItem>(8);
                __builder2.AddComponentParameter(9, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>($"{i + 1}. {step.Caption}"));
                __builder2.AddComponentParameter(10, "NavigateUrl", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(step.Route));
                __builder2.AddComponentParameter(11, "Tooltip", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(step.Tip));
                __builder2.AddComponentParameter(12, "CssClass", "dev-step");
                // The group boundary: the last two steps stand apart.
                __builder2.AddComponentParameter(13, "BeginGroup", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(i == 5));
                // Colour marks the page in view.
                __builder2.AddComponentParameter(14, "RenderStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyle>(step.Caption == Current ? ButtonRenderStyle.Primary : ButtonRenderStyle.Secondary));
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.CloseComponent();
    }
    /// <summary>
    /// Caption is both the shown label and the key compared with Current.
    /// </summary>
    private sealed record Step(string Caption, string Route, string Tip);

    /// <summary>
    /// The order here fixes each item's number and the hard-coded group break at index 5, so
    /// inserting a step before "BE Cases" shifts that break.
    /// </summary>
    private static readonly Step[] Steps =
    [
        new("Trainees",          "/human-resource/trainees",          "Who is on development"),
        new("Development Plans", "/human-resource/development-plans", "Their milestones and targets"),
        new("Plan Approvals",    "/human-resource/plan-approvals",    "The plan document's signatures"),
        new("Progress Reports",  "/human-resource/progress-reports",  "Rated every 2 or 4 months"),
        new("Review Meetings",   "/human-resource/review-meetings",   "When a report asks for a meeting"),
        new("BE Cases",          "/human-resource/be-cases",          "Below expectation - to the committee"),
        new("Promotions",        "/human-resource/promotions",        "A milestone reached - promote or confirm"),
    ];
}
