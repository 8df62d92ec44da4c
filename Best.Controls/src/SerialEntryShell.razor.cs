/*
 * Lays out an entry screen as a split layout with a form pane and a grid pane. The collapse flags
 * and their change callbacks pass straight through to the layout, so the parent owns both flags.
 * The grid pane stacks an optional paging toolbar with export and import buttons, the caller's
 * grid content and an optional add button. The toolbar and an export choice dialog appear only
 * when Paging is set. The draft helpers forward to IDraftHost to load, discard and save drafts.
 */
using System;
using System.Threading.Tasks;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls {
    public partial class SerialEntryShell : ComponentBase {
        private const string ExportIcon =
            "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" style=\"fill: currentColor;\"><use href=\"_content/DevExpress.Blazor.Resources/dx-blazor.svg#dx-uc-upload\"></use></svg>";
        private const string ImportIcon =
            "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" style=\"fill: currentColor;\"><path d=\"M9 8V1H7V8L3 4 1.5 5.5 8 12l6.5-6.5L13 4 9 8ZM2 16v-2h12v2H2Z\"></path></svg>";
        private const string UpIcon =
            "<svg width=\"22\" height=\"22\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M8 2.5l5.5 5.5-1.4 1.4L9 6.3V13.5H7V6.3L3.9 9.4 2.5 8 8 2.5Z\"></path></svg>";
        private const string PlusIcon =
            "<svg width=\"22\" height=\"22\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M7 2h2v5h5v2H9v5H7V9H2V7h5V2Z\"></path></svg>";

        [Parameter] public bool IsLoading { get; set; }
        [Parameter] public string RootId { get; set; }
        [Parameter] public IDraftHost DraftHost { get; set; }
        [Parameter] public IPagedEntryGrid Paging { get; set; }
        [Parameter] public string EditPaneSize { get; set; }
        [Parameter] public bool EditPaneCollapsed { get; set; }
        [Parameter] public EventCallback<bool> EditPaneCollapsedChanged { get; set; }
        [Parameter] public bool GridPaneCollapsed { get; set; }
        [Parameter] public EventCallback<bool> GridPaneCollapsedChanged { get; set; }
        [Parameter] public RenderFragment FormContent { get; set; }
        [Parameter] public RenderFragment GridContent { get; set; }
        [Parameter] public RenderFragment FormActions { get; set; }
        /// <summary>The add-new FAB click; when bound the round + button renders below the grid.</summary>
        [Parameter] public EventCallback AddNew { get; set; }
        [Parameter] public string AddNewTitle { get; set; } = "New entry";
        [Parameter] public string AddNewIcon { get; set; } = "plus";
        /// <summary>
        /// Any icon value except "up", compared case-insensitively and including null, gets the
        /// shortcut suffix. With AddNewTitle "New entry" and icon "plus" the tooltip reads "New
        /// entry (Alt+N)", and with icon "Up" it reads just "New entry".
        /// </summary>
        private string AddNewTooltip => string.Equals(AddNewIcon, "up", StringComparison.OrdinalIgnoreCase)
            ? AddNewTitle : AddNewTitle + " (Alt+N)";

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenComponent<SplitLayout>(0);
            builder.AddComponentParameter(1, "Id", RootId);
            builder.AddComponentParameter(2, "IsLoading", IsLoading);
            builder.AddComponentParameter(3, "FormPaneSize", EditPaneSize);
            builder.AddComponentParameter(4, "FormCollapsed", EditPaneCollapsed);
            // The parent's callback is recreated with this component as its receiver, so the shell
            // renders again after the layout reports a collapse change and the parent's handler
            // runs.
            builder.AddComponentParameter(5, "FormCollapsedChanged", EventCallback.Factory.Create<bool>(this, EditPaneCollapsedChanged));
            builder.AddComponentParameter(6, "GridCollapsed", GridPaneCollapsed);
            builder.AddComponentParameter(7, "GridCollapsedChanged", EventCallback.Factory.Create<bool>(this, GridPaneCollapsedChanged));
            // The panes are passed as method-group render fragments, so each time SplitLayout
            // renders them they are rebuilt from the current parameter values.
            builder.AddAttribute(8, "FormPane", (RenderFragment)RenderFormPane);
            builder.AddAttribute(58, "GridPane", (RenderFragment)RenderGridPane);
            builder.CloseComponent();

            // The dialog is a sibling of the layout, outside both panes, and gets the same Paging
            // object as its export source.
            if (Paging != null) {
                builder.OpenComponent<ExportChoiceDialog>(88);
                builder.AddComponentParameter(89, "Export", Paging);
                builder.CloseComponent();
            }
        }

        private void RenderGridPane(RenderTreeBuilder builder) {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "p-3 grid-pane-content");

            // Without Paging, neither the toolbar nor RenderToolbarButtons is reached, which is
            // what lets that method dereference Paging without a null check.
            if (Paging != null) {
                builder.OpenComponent<GridToolbar>(61);
                builder.AddComponentParameter(62, "Paging", Paging);
                builder.AddAttribute(63, "ChildContent", (RenderFragment)RenderToolbarButtons);
                builder.CloseComponent();
            }

            builder.AddContent(78, GridContent);

            // HasDelegate is false when the parent binds nothing, so leaving AddNew unset leaves
            // the button out entirely.
            if (AddNew.HasDelegate) {
                builder.OpenComponent<DxButton>(79);
                builder.AddComponentParameter(80, "CssClass", "grid-add-fab");
                builder.AddComponentParameter(81, "RenderStyle", ButtonRenderStyle.Primary);
                builder.AddComponentParameter(82, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
                // The tooltip can carry the shortcut hint, while aria-label stays the bare title.
                builder.AddComponentParameter(83, "title", AddNewTooltip);
                builder.AddComponentParameter(84, "aria-label", AddNewTitle);
                // The outer context fragment is not used, and the inner parameter is the builder
                // that receives the icon markup. Any AddNewIcon other than "up" falls through to
                // the plus glyph.
                builder.AddAttribute(85, "ChildContent", (RenderFragment<RenderFragment>)(context => icon => {
                    if (string.Equals(AddNewIcon, "up", StringComparison.OrdinalIgnoreCase)) {
                        icon.AddMarkupContent(86, UpIcon);
                    } else {
                        icon.AddMarkupContent(87, PlusIcon);
                    }
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void RenderToolbarButtons(RenderTreeBuilder builder) {
            builder.OpenComponent<DxButton>(64);
            builder.AddComponentParameter(65, "CssClass", "grid-icon-btn grid-export-btn");
            builder.AddComponentParameter(66, "RenderStyle", ButtonRenderStyle.Link);
            // Enabled takes the value of CanExport at render time, so on screen it changes only
            // when this component renders again.
            builder.AddComponentParameter(67, "Enabled", Paging.CanExport);
            builder.AddComponentParameter(68, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Paging.ExportAsync));
            builder.AddComponentParameter(69, "title", "Export to CSV (Ctrl+E)");
            builder.AddAttribute(70, "ChildContent", (RenderFragment<RenderFragment>)(context => icon =>
                icon.AddMarkupContent(71, ExportIcon)));
            builder.CloseComponent();

            // The import button is added only when the Paging object reports import support.
            if (Paging.SupportsImport) {
                builder.OpenComponent<DxButton>(72);
                builder.AddComponentParameter(73, "CssClass", "grid-icon-btn grid-import-btn");
                builder.AddComponentParameter(74, "RenderStyle", ButtonRenderStyle.Link);
                builder.AddComponentParameter(75, "title", "Import from CSV (Ctrl+I)");
                builder.AddAttribute(76, "ChildContent", (RenderFragment<RenderFragment>)(context => icon =>
                    icon.AddMarkupContent(77, ImportIcon)));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// A null id or a missing DraftHost makes this a no-op, so picking nothing does no harm.
        /// </summary>
        private async Task OnDraftPicked(int? id) {
            if (id.HasValue) {
                if (DraftHost != null) {
                    await DraftHost.LoadDraftAsync(id.Value);
                }
            }
        }

        /// <summary>
        /// Needs a non-null DraftHost and a loaded draft, because LoadedDraftId.Value throws
        /// InvalidOperationException when no draft id is set.
        /// </summary>
        private Task DiscardLoadedDraft() {
            return DraftHost.DiscardDraftAsync(DraftHost.LoadedDraftId.Value);
        }

        /// <summary>
        /// Forwards with no null check, so a missing DraftHost throws here, unlike in
        /// OnDraftPicked.
        /// </summary>
        private Task SaveDraft() {
            return DraftHost.SaveDraftAsync(true);
        }
    }
}
