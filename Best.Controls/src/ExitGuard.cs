using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace Best.Controls
{
    /// <summary>
    /// Arms the browser's native "Leave this page?" prompt for as long as the host component is
    /// alive – drop it into any page:
    /// <code>
    /// &lt;ExitGuard /&gt;
    /// </code>
    /// Disposal (navigating away) disarms the prompt again.
    /// </summary>
    public class ExitGuard : ComponentBase, IAsyncDisposable
    {
        [Inject] private IConfiguration Configuration { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;

        private bool enabled;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Renders nothing – a pure effect.
        }

        /// <summary>
        /// Runs only on the first render because JS interop is unavailable before it; the enabled
        /// flag prevents arming twice. A missing "ExitGuard:Enabled" setting counts as true.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender && !enabled && Configuration.GetValue<bool>("ExitGuard:Enabled", true))
            {
                enabled = true;
                await JS.InvokeVoidAsync("exitGuard.enable");
            }
        }

        /// <summary>
        /// Only disarms what this instance armed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!enabled)
                return;
            try
            {
                await JS.InvokeVoidAsync("exitGuard.disable");
            }
            catch (Exception ex) when (ex is JSDisconnectedException or InvalidOperationException or TaskCanceledException)
            {
                // navigating away – the page unload itself disarms the prompt
            }
        }
    }
}
