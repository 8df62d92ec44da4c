/*
 * Serves the /contracting page to signed-in users with interactive server rendering, and renders
 * only a ModuleLanding component whose ModuleKey is "Contracting".
 */
using Best.Core.Components.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages
{
    [Authorize]
    [Route("/contracting")]
    [ContractingHome.InteractiveServerRenderMode]
    public class ContractingHome : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModuleLanding>(0);
            builder.AddComponentParameter(1, "ModuleKey", "Contracting");
            builder.CloseComponent();
        }

        /// <summary>
        /// RenderModeAttribute is abstract, so this nested subclass supplies the interactive server
        /// mode that the attribute on the page class applies.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
