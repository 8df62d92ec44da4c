using Best.Core.Components.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages;

/// <summary>The management dashboard for the Education module, as mounted at its own route.</summary>
/// <remarks>
/// The shell's navigation menu keeps each module at its own path, so the module's page is
/// mounted there. It is the same single dashboard every module mounts, so this component
/// only sets the route and the key.
/// </remarks>
[Authorize]
[Route("/education")]
[EducationHome.InteractiveServer]
public class EducationHome : ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The route and the key are all this page adds; the dashboard itself is the shared landing
        // component.
        __builder.OpenComponent<ModuleLanding>(0);
        // The key must match the name the landing component uses for the Education module.
        __builder.AddComponentParameter(1, "ModuleKey", "Education");
        __builder.CloseComponent();
    }

    /// <summary>Renders the page interactively on the server.</summary>
    private sealed class InteractiveServerAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
