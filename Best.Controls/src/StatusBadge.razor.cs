/*
 * Renders a span badge whose class joins "hr-badge", a tone class and the optional CssClass.
 * ChildContent is shown in preference to Text, and any unmatched attributes are passed through
 * onto the span.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls;

public class StatusBadge : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", ClassText);
        __builder.AddAttribute(2, "id", Id);
        // Added after class and id, so a "class" or "id" among the captured attributes replaces
        // the value set above.
        __builder.AddMultipleAttributes(3, AdditionalAttributes);
        if (ChildContent != null)
        {
            __builder.AddContent(4, ChildContent);
        }
        else
        {
            __builder.AddContent(5, Text);
        }

        __builder.CloseElement();
    }

    [Parameter] public string Text { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string Id { get; set; }
    [Parameter] public BadgeTone Tone { get; set; } = BadgeTone.Muted;
    /// <summary>Ekstra CSS s&#x131;n&#x131;flar&#x131;.</summary>
    [Parameter] public string CssClass { get; set; }
    /// <summary>Ekstra HTML attribute'lar&#x131;.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }

    /// <summary>
    /// Tone Ok with CssClass null gives "hr-badge hr-badge-ok " before TrimEnd and "hr-badge
    /// hr-badge-ok" after it; unknown tone values fall back to "hr-badge-muted".
    /// </summary>
    private string ClassText => ("hr-badge " + ToneClass(Tone) + " " + CssClass).TrimEnd();

    /// <summary>Ton&#x131;n CSS s&#x131;n&#x131;f&#x131;.</summary>
    public static string ToneClass(BadgeTone tone) => tone switch
    {
        BadgeTone.Ok => "hr-badge-ok",
        BadgeTone.Warn => "hr-badge-warn",
        BadgeTone.Danger => "hr-badge-danger",
        BadgeTone.Info => "hr-badge-info",
        _ => "hr-badge-muted"
    };
}
