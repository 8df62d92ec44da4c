using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Core.Components;

/// <summary>The render modes the site's pages declare.</summary>
public static class RenderModes
{
    /// <summary>
    /// Interactive on the server, without a first static render: a page's data loads once, inside
    /// the circuit, where its toasts, dialogs and the signed-in user are at hand.
    /// </summary>
    public static IComponentRenderMode InteractiveNoPrerender { get; } = new InteractiveServerRenderMode(prerender: false);
}
