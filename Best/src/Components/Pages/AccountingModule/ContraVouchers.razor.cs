/*
 * Routes /accounting/contra, behind the PageAccess policy and rendered interactively without
 * prerendering, to a page that renders only a VoucherEntry component with its Type fixed to
 * VoucherType.Contra.
 */
using Accounting.Models;
using Best.Core.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/contra")]
[ContraVouchers.NoPrerenderModeAttribute]
public class ContraVouchers: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<VoucherEntry>(0);
        __builder.AddComponentParameter(1, "Type", VoucherType.Contra);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Private and nested, so this render mode applies to this page alone.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
