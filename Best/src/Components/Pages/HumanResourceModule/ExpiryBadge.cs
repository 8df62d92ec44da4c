/*
 * Renders a document's expiry status as a StatusBadge, so the caller must supply the current date
 * and no system clock is read. DocumentRules.ExpiryOf classifies the date into expired, expiring
 * soon or valid. The expired and expiring branches show DocumentRules.ExpiryText as child content,
 * while the valid branch shows a fixed label.
 */
using System;
using Best.Controls;
using HumanResource.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.HumanResourceModule
{
    public class ExpiryBadge : ComponentBase
    {
        /// <summary>The document's valid-until date.</summary>
        [Parameter] public DateTime? ValidUntil { get; set; }
        /// <summary>The injected clock (DateTime.Now never appears here).</summary>
        [Parameter, EditorRequired] public DateTime Today { get; set; }

        /// <summary>
        /// Recomputed on every read, so each render reflects the current ValidUntil and Today
        /// parameters.
        /// </summary>
        DocumentExpiryState state => DocumentRules.ExpiryOf(ValidUntil, Today, 30);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // There is no default branch, so a state outside these three cases renders nothing.
            switch (state)
            {
                case DocumentExpiryState.Expired:
                    // Each branch uses its own sequence numbers, so the renderer's diff treats the
                    // badges as separate subtrees when the state changes.
                    builder.OpenComponent<StatusBadge>(0);
                    builder.AddComponentParameter(1, "Tone", BadgeTone.Danger);
                    builder.AddComponentParameter(2, "data-state", "expired");
                    builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(4, DocumentRules.ExpiryText(ValidUntil, Today))));
                    builder.CloseComponent();
                    break;
                case DocumentExpiryState.ExpiringSoon:
                    builder.OpenComponent<StatusBadge>(5);
                    builder.AddComponentParameter(6, "Tone", BadgeTone.Warn);
                    builder.AddComponentParameter(7, "data-state", "expiring");
                    builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(9, DocumentRules.ExpiryText(ValidUntil, Today))));
                    builder.CloseComponent();
                    break;
                case DocumentExpiryState.Valid:
                    builder.OpenComponent<StatusBadge>(10);
                    builder.AddComponentParameter(11, "Tone", BadgeTone.Ok);
                    builder.AddComponentParameter(12, "data-state", "valid");
                    // Unlike the other branches, this one passes a fixed Text parameter instead of
                    // a ChildContent fragment.
                    builder.AddComponentParameter(13, "Text", "Valid");
                    builder.CloseComponent();
                    break;
            }
        }
    }
}
