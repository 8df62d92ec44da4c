/*
 * Serves the authorized /accounting route as an interactive server page that renders only the
 * ModuleLanding component, given "Accounting" as its ModuleKey.
 */
using Best.Core.Components.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages.AccountingModule;

[Authorize]
[Route("/accounting")]
[AccountingHome.InteractiveServerMode]
public class AccountingHome : ComponentBase {
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<ModuleLanding>(0);
        // The parameter is named by string, so it must match ModuleLanding's parameter name
        // exactly.
        builder.AddComponentParameter(1, "ModuleKey", "Accounting");
        builder.CloseComponent();
    }

    /// <summary>
    /// Subclassing RenderModeAttribute lets the page declare its render mode as an attribute, and
    /// Mode supplies interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
