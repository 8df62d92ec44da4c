/*
 * Lists the current Aadhaar and PAN numbers of all employees in a searchable grid, or shows
 * not-found content while the Human Resource feature is off. On initialization the page reads the
 * feature flag from the service provider and, if it is on, loads the records once through a fresh
 * database context. The loaded list stays in memory, and the page filters it again on every render
 * using the text in the search box. The grid's refresh callback reruns the same load, so a refresh
 * picks up new rows without reloading the page.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using HumanResource;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule
{
    /// <summary>
    /// A listing of every employee's current Aadhaar and PAN numbers, shown in full rather than masked. Reached only by users allowed through the
    /// page-access policy; while the Human Resource feature is switched off the page shows the not-found content instead.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/human-resource/document-numbers")]
    [NoPrerenderRenderMode]
    public class DocumentNumbers : ComponentBase
    {
        /// <summary>
        /// Resolving services from the provider, rather than injecting them directly, lets the page
        /// treat an unregistered HumanResourceFeature as disabled instead of failing at injection.
        /// </summary>
        [Inject] private IServiceProvider Services { get; set; } = null!;

        private bool enabled;
        /// <summary>
        /// Starts true so the first render, made while the load is still awaited, shows the
        /// skeleton; only initialization clears it.
        /// </summary>
        private bool loading = true;
        private List<EmployeeDocument> documents = [];
        private string? search;

        /// <summary>The in-memory search over employee name, employee code or document number — all client-side since the list is held fully.</summary>
        private List<EmployeeDocument> Visible => documents
            .Where(d => string.IsNullOrWhiteSpace(search)
                        || (d.Employee?.Name ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || (d.Employee?.SerialNumber ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || (d.DocumentNumber ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The literal numbers passed to the builder are Blazor sequence numbers used for
            // diffing, so each call site must keep its own fixed number, and an early return like
            // this one cannot disturb them.
            if (!enabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Document Numbers")));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenComponent<PageHeader>(5);
            builder.AddComponentParameter(6, "Title", "Document Numbers");
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n\r\n");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "p-3");
            builder.AddAttribute(10, "id", "documentNumbers");
            builder.AddMarkupContent(11, "<p class=\"text-muted small mb-2\">\r\n        The current Aadhaar and PAN numbers in full. Everywhere else in Human Resource they are shown masked (all but the last four characters); only the roles\r\n        the Super Admin allows this screen to (Administration &gt; Page Authorization) see them here and in the Documents panel.\r\n    </p>\r\n\r\n    ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex align-items-end gap-2 flex-wrap mb-2");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "min-width: 280px;");
            builder.AddMarkupContent(16, "<label class=\"form-label mb-1 small\" for=\"numbersSearchInput\">Search</label>\r\n            ");
            builder.OpenComponent<DxTextBox>(17);
            builder.AddComponentParameter(18, "Text", search);
            // Each change assigns search, and the event callback tied to this component triggers a
            // re-render that recomputes Visible; with BindValueMode.OnInput that happens on every
            // keystroke.
            builder.AddComponentParameter(19, "TextChanged", EventCallback.Factory.Create<string>(this, (string text) => { search = text; }));
            builder.AddComponentParameter(20, "InputId", "numbersSearchInput");
            builder.AddComponentParameter(21, "BindValueMode", BindValueMode.OnInput);
            builder.AddComponentParameter(22, "NullText", "#employee or number");
            builder.AddComponentParameter(23, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n        ");

            // Computes the filtered list once per render so the count and the grid use the same
            // rows and the filter is not run twice.
            List<EmployeeDocument> visible = Visible;
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "small text-muted ms-auto");
            builder.AddContent(27, visible.Count);
            builder.AddContent(28, " number");
            // Pluralizes the count: 1 gives "1 number", while 0 or 3 give "0 numbers" or "3
            // numbers"; the null adds nothing.
            builder.AddContent(29, visible.Count == 1 ? null : "s");
            builder.CloseElement();
            builder.CloseElement();

            // Loading is checked before emptiness, so an empty list during the first load shows
            // the skeleton rather than the empty message; the count beside it reads "0 numbers"
            // until the data arrives.
            if (loading)
            {
                builder.OpenComponent<Skeleton>(30);
                builder.AddComponentParameter(31, "Kind", Skeleton.SkeletonKind.Table);
                builder.AddComponentParameter(32, "Count", 1);
                builder.CloseComponent();
            }
            else if (visible.Count == 0)
            {
                builder.AddMarkupContent(33, "<div class=\"alert alert-info py-2\" id=\"noDocumentNumbers\" role=\"status\">No Aadhaar or PAN number has been recorded yet.</div>");
            }
            else
            {
                builder.OpenComponent<StandardGrid<EmployeeDocument>>(34);
                builder.AddComponentParameter(35, "Items", (IReadOnlyList<EmployeeDocument>)visible);
                // Refreshing from the grid only replaces the documents list; the loading flag is
                // not set again, so the current rows stay visible while the reload runs.
                builder.AddComponentParameter(36, "OnRefresh", EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
                builder.AddComponentParameter(37, "CssClass", "hr-numbers-grid");
                builder.AddComponentParameter(38, "FocusedRowEnabled", false);
                // Builds one space-joined string per row from code, name, type label, number and
                // the short culture date of ValidUntil; missing parts become empty strings inside
                // the interpolation.
                builder.AddComponentParameter(39, "SearchText", new Func<EmployeeDocument, string>(d =>
                    $"{d.Employee?.SerialNumber} {d.Employee?.Name} {d.TypeLabel} {d.DocumentNumber} {d.ValidUntil?.ToString("d")}"));
                builder.AddAttribute(40, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<DxGridDataColumn>(41);
                    columns.AddComponentParameter(42, "Caption", "Code");
                    columns.AddComponentParameter(43, "Width", "100px");
                    columns.AddAttribute(44, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        content.AddContent(45, ((EmployeeDocument)cell.DataItem).Employee?.SerialNumber)));
                    columns.CloseComponent();
                    columns.AddMarkupContent(46, "\r\n                ");

                    columns.OpenComponent<DxGridDataColumn>(47);
                    columns.AddComponentParameter(48, "Caption", "Employee");
                    columns.AddComponentParameter(49, "MinWidth", 180);
                    columns.AddAttribute(50, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        content.AddContent(51, ((EmployeeDocument)cell.DataItem).Employee?.Name)));
                    columns.CloseComponent();
                    columns.AddMarkupContent(52, "\r\n                ");

                    columns.OpenComponent<DxGridDataColumn>(53);
                    columns.AddComponentParameter(54, "Caption", "Document");
                    columns.AddComponentParameter(55, "Width", "150px");
                    columns.AddAttribute(56, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        content.AddContent(57, ((EmployeeDocument)cell.DataItem).TypeLabel)));
                    columns.CloseComponent();
                    columns.AddMarkupContent(58, "\r\n                ");

                    columns.OpenComponent<DxGridDataColumn>(59);
                    columns.AddComponentParameter(60, "Caption", "Number");
                    columns.AddComponentParameter(61, "Width", "220px");
                    columns.AddAttribute(62, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                    {
                        content.OpenElement(63, "span");
                        content.AddAttribute(64, "class", "hr-full-number");
                        // The number is written unmasked, wrapped in a span with its own class so
                        // it can be styled apart from the other cells.
                        content.AddContent(65, ((EmployeeDocument)cell.DataItem).DocumentNumber);
                        content.CloseElement();
                    }));
                    columns.CloseComponent();
                    columns.AddMarkupContent(66, "\r\n                ");

                    columns.OpenComponent<DxGridDataColumn>(67);
                    columns.AddComponentParameter(68, "Caption", "Valid until");
                    columns.AddComponentParameter(69, "Width", "110px");
                    columns.AddAttribute(70, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        content.AddContent(71, ((EmployeeDocument)cell.DataItem).ValidUntil?.ToString("d"))));
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // GetService returns null when the feature is not registered, and comparing to true
            // treats that the same as a disabled feature. Returning early leaves loading true, but
            // the render then stops at the not-found branch.
            enabled = Services.GetService<HumanResourceFeature>()?.Enabled == true;
            if (!enabled)
                return;
            await LoadAsync();
            loading = false;
        }

        private async Task LoadAsync()
        {
            // Each load gets its own short-lived context from the factory, which is disposed when
            // the method ends, so repeated refreshes never share a context.
            IDbContextFactory<HumanResourceDbContext> factory = Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
            await using HumanResourceDbContext context = await factory.CreateDbContextAsync();
            // AsNoTracking suits this read-only list, and Include fills Employee for the code and
            // name columns. Only records that are not superseded, are of type Aadhaar or PAN, and
            // have a number are kept.
            List<EmployeeDocument> loaded = await context.EmployeeDocuments.AsNoTracking()
                .Include(d => d.Employee).Where(d => !d.IsSuperseded && (d.DocumentType == EmployeeDocumentType.Aadhaar || d.DocumentType == EmployeeDocumentType.Pan) && d.DocumentNumber != null)
                .ToListAsync();
            // Sorts in memory by employee code, then by the enum's underlying order, so an
            // employee's two documents sit together. A null code sorts first under the default
            // string comparer.
            documents = loaded.OrderBy(d => d.Employee?.SerialNumber).ThenBy(d => d.DocumentType).ToList();
        }

        /// <summary>
        /// Gives the page the interactive render mode with prerendering turned off, so it is not
        /// first rendered as static HTML and initialization, including the database load, happens
        /// in the interactive render.
        /// </summary>
        private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
