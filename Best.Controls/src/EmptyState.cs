using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls
{
    /// <summary>
    /// A one-line "nothing here" placeholder, small and muted by default (<see cref="Small"/>).
    /// </summary>
    public class EmptyState : ComponentBase
    {
        [Parameter] public string? Text { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        /// <summary>Use the smaller text size. True by default; pass <c>false</c> for full size.</summary>
        [Parameter] public bool Small { get; set; } = true;
        [Parameter] public string? Id { get; set; }
        [Parameter] public string? CssClass { get; set; }

        /// <summary>Additional attributes (e.g. data-*) applied to the rendered paragraph.</summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

        /// <summary>
        /// With Small off and no CssClass the result is just "text-muted"; TrimEnd removes the
        /// trailing space left by an empty CssClass.
        /// </summary>
        private string? ClassText => ("text-muted" + (Small ? " small" : null) + " " + CssClass).TrimEnd();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", ClassText);
            // A null Id leaves the id attribute out.
            builder.AddAttribute(2, "id", Id);
            builder.AddMultipleAttributes(3, AdditionalAttributes);
            // ChildContent wins over Text when both are given.
            if (ChildContent is not null)
                builder.AddContent(4, ChildContent);
            else
                builder.AddContent(5, Text);
            builder.CloseElement();
        }
    }
}
