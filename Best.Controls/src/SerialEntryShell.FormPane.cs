/*
 * Builds two nested divs. The outer one holds the caller's form, and the inner action row holds
 * the caller's actions followed by the draft controls. Both divs close at the end, so the draft
 * controls sit inside the action row. The draft controls read DraftHost's list and its loaded id
 * on each render. Picking an entry sends that draft's Id to OnDraftPicked, and the buttons call
 * SaveDraft and DiscardLoadedDraft.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

// The form pane SerialEntryShell hands to SplitLayout (its sequence numbers 9 to 57): the caller's form,
// then its actions and, where the page keeps drafts, the draft picker with Save draft and Discard draft,
// which call the shell's own OnDraftPicked, SaveDraft and DiscardLoadedDraft.
public partial class SerialEntryShell
{
    private void RenderFormPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "p-3 form-pane-content");
        builder.AddContent(11, FormContent);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-actions d-flex flex-wrap align-items-center gap-2 mt-3");
        builder.AddContent(14, FormActions);

        // All draft controls are skipped when the page has no DraftHost.
        if (DraftHost != null)
        {
            builder.OpenComponent<DxComboBox<DraftItem, int?>>(15);
            builder.AddComponentParameter(16, "Data", DraftHost.DraftItems);
            builder.AddComponentParameter(17, "TextFieldName", nameof(DraftItem.Label));
            builder.AddComponentParameter(18, "ValueFieldName", nameof(DraftItem.Id));
            // Binding Value to LoadedDraftId keeps the picker showing whichever draft is loaded,
            // or its null text when none is.
            builder.AddComponentParameter(19, "Value", DraftHost.LoadedDraftId);
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnDraftPicked));
            // The null text reports the count: 0 drafts gives "No drafts" and 3 gives "Drafts
            // (3)".
            builder.AddComponentParameter(21, "NullText", DraftHost.DraftItems.Count == 0 ? "No drafts" : $"Drafts ({DraftHost.DraftItems.Count})");
            // With the clear button hidden, the picker itself offers no way to clear the
            // selection; the value changes only by picking another draft.
            builder.AddComponentParameter(22, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
            builder.AddComponentParameter(23, "CssClass", "draft-picker");
            // The picker is disabled when the list is empty, because there is nothing to choose.
            builder.AddComponentParameter(24, "Enabled", DraftHost.DraftItems.Count > 0);
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(25);
            builder.AddComponentParameter(26, "Text", "Save draft");
            builder.AddComponentParameter(27, "CssClass", "draft-save-btn");
            builder.AddComponentParameter(28, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(29, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDraft));
            builder.CloseComponent();

            // Discard appears only while a draft is loaded, i.e. when LoadedDraftId has a value.
            if (DraftHost.LoadedDraftId.HasValue)
            {
                builder.OpenComponent<DxButton>(31);
                builder.AddComponentParameter(32, "Text", "Discard draft");
                builder.AddComponentParameter(33, "CssClass", "draft-discard-btn");
                builder.AddComponentParameter(34, "RenderStyle", ButtonRenderStyle.Danger);
                builder.AddComponentParameter(35, "RenderStyleMode", ButtonRenderStyleMode.Text);
                builder.AddComponentParameter(36, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardLoadedDraft));
                builder.CloseComponent();
            }
        }

        // The first close ends the action row opened at 12, and the second ends the pane div
        // opened at 9.
        builder.CloseElement();
        builder.CloseElement();
    }
}
