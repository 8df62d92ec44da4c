/*
 * Serves the /database page to users in the SuperAdmin role, with interactive server rendering. It
 * renders a PageHeader titled "Backup or Restore" above a DatabaseAdmin component.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Best.Core.Components.Layout;

namespace Best.Components.Pages
{
    /// <summary>
    /// Naming a role narrows access beyond signing in, so an authenticated user who is not in
    /// SuperAdmin is still refused.
    /// </summary>
    [Authorize(Roles = "SuperAdmin")]
    [Route("/database")]
    [Database.InteractiveServerRenderMode]
    public class Database : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageHeader>(0);
            builder.AddComponentParameter(1, "Title", "Backup or Restore");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\r\n\r\n");
            builder.OpenComponent<DatabaseAdmin>(3);
            builder.CloseComponent();
        }

        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
