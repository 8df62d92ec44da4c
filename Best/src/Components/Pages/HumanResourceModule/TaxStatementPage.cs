/*
 * Shows a year-by-year tax statement for the human resource module: a tax-year picker, totals for
 * the year, and a grid with one row per employee, read through TaxStatements from a
 * HumanResourceDbContext. OnInitializedAsync first decides whether the module is on, then picks
 * the current financial year, builds the year list and loads the rows. Only after that does it
 * clear the loading flag that BuildRenderTree uses to choose between a skeleton and the real
 * content. Changing the year, or refreshing the grid, runs LoadAsync again, which replaces the
 * rows field. Every render then recomputes the totals from those rows.
 */
#pragma warning disable 1591

namespace Best.Components.Pages.HumanResourceModule
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Configuration;
    using Microsoft.JSInterop;
    using DevExpress.Blazor;
    using DevExpress.Data;
    using Best.Components;
    using Best.Core;
    using Best.Core.Security;
    using Best.Core.Components;
    using Best.Core.Components.Entry;
    using Best.Core.Components.Layout;
    using Best.Core.Components.Pages;
    using HumanResource;
    using HumanResource.Services;
    using HumanResource.Data;
    using Microsoft.EntityFrameworkCore;
    using Best.Controls;
using Microsoft.AspNetCore.Authorization;

    /// <summary>
    /// Route and access rules for the page: the "PageAccess" policy guards it, and the nested
    /// attribute class further down sets its render mode.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
    [Microsoft.AspNetCore.Components.RouteAttribute("/human-resource/tax-statement")]
    [TaxStatementPage.__PrivateComponentRenderModeAttribute]
    public class TaxStatementPage : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the page on every render from four fields: enabled, loading, yearStart and rows.
        /// The sequence numbers passed to each builder call must stay fixed and unique, because
        /// Blazor's diff pairs old and new frames by them. enabled is set before the first await in
        /// OnInitializedAsync, so the first render already knows whether the module is on.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            // A switched-off module renders only the shared not-found content and none of the
            // markup below.
            if (!enabled) {
                __builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
                __builder.CloseComponent();
                return;
            }
            // Sets the browser tab title, separately from the visible header that follows.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(3, "Annual Tax Statement");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\r\n");
            __builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(5);
            __builder.AddComponentParameter(6, "Title", "Annual Tax Statement");
            __builder.CloseComponent();
            __builder.AddMarkupContent(7, "\r\n\r\n");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "p-3");
            __builder.AddAttribute(10, "id", "taxStatement");
            // Static help text, the same for every year and employee.
            __builder.AddMarkupContent(11, "<p class=\"text-muted small mb-2\">\r\n        Salary paid and tax deducted in a tax year (April to March), added up from the finalised payroll runs. The Estimate is worked out from the\r\n        employee\'s pay rate and tax declarations for the whole year - it is a guide, shown only for an employee with a declaration for the year.\r\n        TDS short / excess is the estimate less the TDS deducted so far. Print a row for the employee\'s own records - it is not Form 16.\r\n    </p>");
            // loading starts true, so the first render shows a one-row table skeleton until
            // OnInitializedAsync has stored the rows.
            if (loading) {
                __builder.OpenComponent<Best.Controls.Skeleton>(12);
                __builder.AddComponentParameter(13, "Kind", Best.Controls.Skeleton.SkeletonKind.Table);
                __builder.AddComponentParameter(14, "Count", 1);
                __builder.CloseComponent();
            } else {
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "d-flex align-items-end gap-3 flex-wrap mb-2");
                __builder.OpenElement(17, "div");
                __builder.AddAttribute(18, "style", "min-width: 220px;");
                __builder.AddMarkupContent(19, "<label class=\"form-label mb-1 small\" for=\"taxStatementYearInput\">Tax year</label>\r\n                ");
                // Year picker: the items are YearChoice records, shown by Display and keyed by
                // YearStart. Its value is yearStart and is passed one way only. A pick reaches
                // YearChangedAsync through an EventCallback bound to this component, so the page
                // re-renders once the rows have loaded.
                __Blazor.Best.Components.Pages.HumanResourceModule.TaxStatementPage.TypeInference.CreateDxComboBox_0(__builder, 20, 21, 
                                    years
                , 22, "Display", 23, "YearStart", 24, 
                         yearStart
                , 25, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, 
                                                                           year => YearChangedAsync(year)
                ), 26, "taxStatementYearInput", 27, new System.Nullable<System.Boolean>(false), 28, 
                             DataEditorClearButtonDisplayMode.Auto
                , 29, 
                       DataGridFilteringMode.Contains
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n            ");
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "ms-auto d-flex gap-4 small flex-wrap");
                __builder.AddAttribute(33, "id", "taxStatementTotals");
                __builder.OpenElement(34, "span");
                __builder.AddContent(35, "Gross: ");
                __builder.OpenElement(36, "strong");
                // Each total sums the loaded rows again on every render, formatted with "N2"
                // (group separators, two decimals in the current culture). With no rows every
                // total reads 0.00, since Sum of an empty sequence is zero.
                __builder.AddContent(37, 
                   rows.Sum(r => r.Gross).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(38, "\r\n                ");
                __builder.OpenElement(39, "span");
                __builder.AddContent(40, "PF: ");
                __builder.OpenElement(41, "strong");
                __builder.AddContent(42, 
                   rows.Sum(r => r.Pf).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(43, "\r\n                ");
                __builder.OpenElement(44, "span");
                __builder.AddContent(45, "ESI: ");
                __builder.OpenElement(46, "strong");
                __builder.AddContent(47, 
                   rows.Sum(r => r.Esi).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(48, "\r\n                ");
                __builder.OpenElement(49, "span");
                __builder.AddContent(50, "Professional tax: ");
                __builder.OpenElement(51, "strong");
                __builder.AddContent(52, 
                   rows.Sum(r => r.ProfessionalTax).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(53, "\r\n                ");
                __builder.OpenElement(54, "span");
                __builder.AddContent(55, "TDS: ");
                __builder.OpenElement(56, "strong");
                // TDS here is the tax deducted so far, summed over rows, not the estimate column.
                __builder.AddContent(57, 
                   rows.Sum(r => r.Tds).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(58, "\r\n                ");
                __builder.OpenElement(59, "span");
                __builder.AddContent(60, "Net pay: ");
                __builder.OpenElement(61, "strong");
                __builder.AddContent(62, 
                   rows.Sum(r => r.NetPay).ToString("N2")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // No rows for the chosen year shows an empty-state message naming that year's
                // label, in place of the grid.
                if (rows.Count == 0) {
                    __builder.OpenComponent<Best.Controls.EmptyState>(63);
                    __builder.AddComponentParameter(64, "Text", "No payroll run of " + TaxStatements.YearLabel(yearStart) + " is finalised yet - finalise a run under Payroll.");
                    __builder.AddComponentParameter(65, "Id", "taxStatementEmpty");
                    __builder.CloseComponent();
                } else {
                    // The grid receives the rows list itself, cast to the read-only interface, so
                    // a later load must assign a new list for the grid to see it.
                    __builder.OpenComponent<Best.Core.Components.Entry.StandardGrid<HumanResource.Services.TaxStatementRow>>(66);
                    __builder.AddComponentParameter(67, "Items", (IReadOnlyList<HumanResource.Services.TaxStatementRow>)rows);
                    // The grid's refresh runs LoadAsync for the year selected now. Because the
                    // callback is bound to this page, the page re-renders afterwards.
                    __builder.AddComponentParameter(68, "OnRefresh", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, 
                                                                 LoadAsync
                    ));
                    __builder.AddComponentParameter(69, "CssClass", "hr-tax-statement-grid");
                    __builder.AddComponentParameter(70, "FocusedRowEnabled", false);
                    // Search matches one string built from code, employee name and department. For
                    // example, a row with code E07 in Finance can be found by "E07" or "Finance".
                    __builder.AddComponentParameter(71, "SearchText", (Func<HumanResource.Services.TaxStatementRow, string>)(r => $"{r.EmployeeCode} {r.Employee} {r.Department}"));
                    __builder.AddAttribute(72, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(73);
                        __builder2.AddComponentParameter(74, "VisibleIndex", 0);
                        __builder2.AddComponentParameter(75, "FieldName", "EmployeeCode");
                        __builder2.AddComponentParameter(76, "Caption", "Code");
                        __builder2.AddComponentParameter(77, "Width", "80px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(78, "\r\n                    ");
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(79);
                        __builder2.AddComponentParameter(80, "VisibleIndex", 1);
                        __builder2.AddComponentParameter(81, "FieldName", "Employee");
                        __builder2.AddComponentParameter(82, "MinWidth", 160);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(83, "\r\n                    ");
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(84);
                        __builder2.AddComponentParameter(85, "VisibleIndex", 2);
                        __builder2.AddComponentParameter(86, "FieldName", "Department");
                        __builder2.AddComponentParameter(87, "Width", "140px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(88, "\r\n                    ");
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(89);
                        __builder2.AddComponentParameter(90, "VisibleIndex", 3);
                        __builder2.AddComponentParameter(91, "FieldName", "MonthsPaid");
                        __builder2.AddComponentParameter(92, "Caption", "Months paid");
                        __builder2.AddComponentParameter(93, "Width", "100px");
                        __builder2.AddComponentParameter(94, "TextAlignment", global::DevExpress.Blazor.GridTextAlignment.Right);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(95, "\r\n                    ");
                        // Money columns use the shared AmountColumn, which takes only index,
                        // field, caption and width here.
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(96);
                        __builder2.AddComponentParameter(97, "VisibleIndex", 4);
                        __builder2.AddComponentParameter(98, "FieldName", "Gross");
                        __builder2.AddComponentParameter(99, "Width", "115px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(100, "\r\n                    ");
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(101);
                        __builder2.AddComponentParameter(102, "VisibleIndex", 5);
                        __builder2.AddComponentParameter(103, "FieldName", "Pf");
                        __builder2.AddComponentParameter(104, "Caption", "PF");
                        __builder2.AddComponentParameter(105, "Width", "100px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(106, "\r\n                    ");
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(107);
                        __builder2.AddComponentParameter(108, "VisibleIndex", 6);
                        __builder2.AddComponentParameter(109, "FieldName", "Esi");
                        __builder2.AddComponentParameter(110, "Caption", "ESI");
                        __builder2.AddComponentParameter(111, "Width", "95px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(112, "\r\n                    ");
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(113);
                        __builder2.AddComponentParameter(114, "VisibleIndex", 7);
                        __builder2.AddComponentParameter(115, "FieldName", "ProfessionalTax");
                        __builder2.AddComponentParameter(116, "Caption", "Prof. tax");
                        __builder2.AddComponentParameter(117, "Width", "95px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(118, "\r\n                    ");
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(119);
                        __builder2.AddComponentParameter(120, "VisibleIndex", 8);
                        __builder2.AddComponentParameter(121, "FieldName", "Tds");
                        __builder2.AddComponentParameter(122, "Caption", "TDS deducted");
                        __builder2.AddComponentParameter(123, "Width", "115px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(124, "\r\n                    ");
                        __builder2.OpenComponent<Best.Controls.AmountColumn>(125);
                        __builder2.AddComponentParameter(126, "VisibleIndex", 9);
                        __builder2.AddComponentParameter(127, "FieldName", "NetPay");
                        __builder2.AddComponentParameter(128, "Caption", "Net pay");
                        __builder2.AddComponentParameter(129, "Width", "115px");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(130, "\r\n                    ");
                        // Declared and Estimate are plain data columns with their own "N2" format
                        // and right alignment.
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(131);
                        __builder2.AddComponentParameter(132, "VisibleIndex", 10);
                        __builder2.AddComponentParameter(133, "FieldName", "DeclaredDeductions");
                        __builder2.AddComponentParameter(134, "Caption", "Declared");
                        __builder2.AddComponentParameter(135, "Width", "110px");
                        __builder2.AddComponentParameter(136, "DisplayFormat", "N2");
                        __builder2.AddComponentParameter(137, "TextAlignment", global::DevExpress.Blazor.GridTextAlignment.Right);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(138, "\r\n                    ");
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(139);
                        __builder2.AddComponentParameter(140, "VisibleIndex", 11);
                        __builder2.AddComponentParameter(141, "FieldName", "EstimatedTax");
                        __builder2.AddComponentParameter(142, "Caption", "Estimate");
                        __builder2.AddComponentParameter(143, "Width", "110px");
                        __builder2.AddComponentParameter(144, "DisplayFormat", "N2");
                        __builder2.AddComponentParameter(145, "TextAlignment", global::DevExpress.Blazor.GridTextAlignment.Right);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(146, "\r\n                    ");
                        // The short/excess value comes in as text, so a sort would order it as
                        // strings rather than amounts. Sorting is turned off for this column.
                        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(147);
                        __builder2.AddComponentParameter(148, "VisibleIndex", 12);
                        __builder2.AddComponentParameter(149, "FieldName", "ShortOrExcessText");
                        __builder2.AddComponentParameter(150, "Caption", "TDS short / excess");
                        __builder2.AddComponentParameter(151, "Width", "150px");
                        __builder2.AddComponentParameter(152, "TextAlignment", global::DevExpress.Blazor.GridTextAlignment.Right);
                        __builder2.AddComponentParameter(153, "AllowSort", new System.Nullable<System.Boolean>(false));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(154, "\r\n                    ");
                        // Print link per row, built from the year selected at render time. For
                        // example, employee 42 in the year starting 2025 gives
                        // /human-resource/tax-statement/print/42/2025.
                        __builder2.OpenComponent<Best.Controls.PrintColumn<HumanResource.Services.TaxStatementRow>>(155);
                        __builder2.AddComponentParameter(156, "HrefFor", (Func<HumanResource.Services.TaxStatementRow, string>)(r => $"{PrintRoute}/{r.EmployeeId}/{yearStart}"));
                        __builder2.AddComponentParameter(157, "Title", "Preview and print the employee's statement");
                        __builder2.CloseComponent();
                    }
                    ));
                    __builder.CloseComponent();
                }
            }
            __builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore

    // The print route - {PrintRoute}/{employee}/{year} previews one employee's
    // tax statement for a tax year.
    public const string PrintRoute = "/human-resource/tax-statement/print";

    /// <summary>
    /// False until OnInitializedAsync finds the feature switched on. While false, BuildRenderTree
    /// renders only the not-found content.
    /// </summary>
    bool enabled;
    /// <summary>
    /// Starts true so nothing reads the totals or the grid before the first load. Set false only
    /// once, after the first LoadAsync.
    /// </summary>
    bool loading = true;

    // The tax years (FY start years) the grid can be pointed at - the years already
    // stored plus the current year, most recent first.
    List<YearChoice> years = new();

    /// <summary>
    /// Financial-year start year (2025 means April 2025 to March 2026). LoadAsync, the print links
    /// and the empty message all read it, so it must be set before LoadAsync runs.
    /// </summary>
    int yearStart;

    /// <summary>
    /// Replaced wholesale by each LoadAsync. It starts as an empty list, so the totals can sum it
    /// safely at any time.
    /// </summary>
    List<TaxStatementRow> rows = new();

    /// <summary>
    /// Resolved from the service provider on each access. Each load creates its own short-lived
    /// context from it and disposes it, so no context outlives a single query.
    /// </summary>
    IDbContextFactory<HumanResourceDbContext> DbFactory => Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();

    /// <summary>
    /// Runs once per page instance. The order matters: the feature check, then the default year,
    /// then the year list, then the rows, then clearing loading. LoadAsync needs yearStart, and the
    /// content needs rows before loading goes false.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // When the module is switched off, show the shared Not found page
        // rather than the grid.
        enabled = Services.GetService<HumanResourceFeature>() is { Enabled: true };
        // Leaving early keeps loading true and rows empty, which is harmless because
        // BuildRenderTree tests enabled first. A missing HumanResourceFeature service fails the
        // property pattern, so it counts as switched off.
        if (!enabled)
        {
            return;
        }

        // The current tax year is the default.
        yearStart = TaxEstimator.FinancialYearOf(Clock.GetLocalNow().Date);

        // The dropdown holds the years worth a look: the ones already stored
        // plus the current year, most recent first.
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            // Reads the years that already have stored statements, using the same context that is
            // disposed right after this block.
            var stored = await TaxStatements.YearsAsync(context);
            // Adds the current year, drops duplicates and sorts newest first. For example, stored
            // years 2023 and 2024 with a current year of 2025 give 2025, 2024, 2023. If 2025 is
            // already stored, Distinct keeps only one entry for it.
            years = stored.Append(yearStart).Distinct().OrderByDescending(y => y)
                .Select(y => new YearChoice(y, TaxStatements.YearLabel(y))).ToList();
        }

        // The first load runs before loading is cleared, so the skeleton stays until rows hold the
        // chosen year's data.
        await LoadAsync();
        loading = false;
    }

    /// <summary>
    /// Handles a pick from the year combo box.
    /// </summary>
    async Task YearChangedAsync(int year)
    {
        // Stores the new year before loading, because LoadAsync reads the field rather than taking
        // the year as an argument.
        yearStart = year;
        await LoadAsync();
    }

    /// <summary>
    /// Opens a fresh context, asks TaxStatements for the rows of the current yearStart, and
    /// replaces the rows field. It is shared by the first load, year changes and grid refresh. It
    /// does not touch loading or trigger a render itself; the callers' event or lifecycle handling
    /// re-renders afterwards.
    /// </summary>
    async Task LoadAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        rows = await TaxStatements.RowsAsync(context, yearStart);
    }

    // A tax year choice - YearStart is the financial year's start (2025 = the
    // 1 April 2025 to 31 March 2026 year); Display is the label shown.
    public sealed record YearChoice(int YearStart, string Display);
#nullable disable

        /// <summary>
        /// Supplies the local current date used to pick the default financial year.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private TimeProvider Clock { get; set; }

        /// <summary>
        /// Used both for the optional feature lookup (GetService, which may return null) and for
        /// the required database factory (GetRequiredService).
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private IServiceProvider Services { get; set; }

        /// <summary>
        /// Sets the page's render mode to Best.Core's RenderModes.InteractiveNoPrerender.
        /// </summary>
        private sealed class __PrivateComponentRenderModeAttribute : Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            private static Microsoft.AspNetCore.Components.IComponentRenderMode ModeImpl => Best.Core.Components.RenderModes.InteractiveNoPrerender;

            public override Microsoft.AspNetCore.Components.IComponentRenderMode Mode => ModeImpl;
        }
    }
}
namespace __Blazor.Best.Components.Pages.HumanResourceModule.TaxStatementPage
{
    #line hidden
    /// <summary>
    /// Helper that opens the combo box so that its generic TData and TValue are taken from the
    /// arguments. Here TData is YearChoice, from the years list, and TValue is int, from yearStart.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Each value is passed with its own sequence number, so the frames it writes keep the same
        /// sequence numbers the page uses.
        /// </summary>
        public static void CreateDxComboBox_0<TData, TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TData> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, TValue __arg3, int __seq4, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg4, int __seq5, global::System.String __arg5, int __seq6, global::System.Nullable<global::System.Boolean> __arg6, int __seq7, global::DevExpress.Blazor.DataEditorClearButtonDisplayMode __arg7, int __seq8, global::DevExpress.Blazor.DataGridFilteringMode __arg8)
        {
        __builder.OpenComponent<global::DevExpress.Blazor.DxComboBox<TData, TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Data", __arg0);
        __builder.AddComponentParameter(__seq1, "TextFieldName", __arg1);
        __builder.AddComponentParameter(__seq2, "ValueFieldName", __arg2);
        // Value and ValueChanged make the combo box controlled: the shown value changes only when
        // the page stores the picked year and re-renders.
        __builder.AddComponentParameter(__seq3, "Value", __arg3);
        __builder.AddComponentParameter(__seq4, "ValueChanged", __arg4);
        __builder.AddComponentParameter(__seq5, "Id", __arg5);
        __builder.AddComponentParameter(__seq6, "ReadOnly", __arg6);
        __builder.AddComponentParameter(__seq7, "ClearButtonDisplayMode", __arg7);
        __builder.AddComponentParameter(__seq8, "FilteringMode", __arg8);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
