using Best.Core.Components.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages;

/// <summary>The management dashboard for the PointOfSale module, as mounted at its own route.</summary>
/// <remarks>
/// The shell's navigation menu keeps each module at its own path, so the module's page is
/// mounted there instead of on the shared <c>Home</c>. It is the same single dashboard every
/// module mounts, so this component only sets the route and the key.
/// </remarks>
[Authorize]
[Route("/point-of-sale")]
[PointOfSaleHome.InteractiveServer]
public class PointOfSaleHome : ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModuleLanding>(0);
        // The key must match the name the landing component uses for the PointOfSale module; the
        // route is hyphenated, the key is not.
        __builder.AddComponentParameter(1, "ModuleKey", "PointOfSale");
        __builder.CloseComponent();
    }

    /// <summary>Renders the page interactively on the server.</summary>
    private sealed class InteractiveServerAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
