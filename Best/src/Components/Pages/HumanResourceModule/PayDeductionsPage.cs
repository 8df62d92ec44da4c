/*
 * Renders a Blazor page with three tabs over the human resource database. The first tab is a
 * per-employee statement of PF, ESI, professional tax, savings and income tax for a chosen payroll
 * run. The second shows savings fund balances, and the third is an edit form for statutory rates,
 * thresholds and ledger codes. OnInitializedAsync loads the run list, settings, statement and
 * balances into fields, and BuildRenderTree and its tab methods draw from those fields on every
 * render. Handlers that read or write the database each create their own short-lived context from
 * the factory, while the CSV export works from the statement already in memory. The render tree is
 * built by hand, and small helpers wrap each piece in its own region so their sequence numbers can
 * restart at 0.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using HumanResource;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Access needs the PageAccess authorization policy. The last attribute applies the nested
/// InteractiveNoPrerender attribute declared at the end of the class, which sets the page's render
/// mode.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/pf-esi-savings")]
[PayDeductionsPage.InteractiveNoPrerender]
public class PayDeductionsPage : ComponentBase
{
    /// <summary>
    /// Markup strings are added raw with AddMarkupContent, so they must stay valid HTML.
    /// </summary>
    private const string FilesNote =
        "<p class=\"text-muted small mb-2\" id=\"deductionsFilesNote\">The PF file (ECR) and the ESI file are made from a finalised run and "
        + "follow the published upload layouts - check them against the portal's current template before the first upload.</p>";

    /// <summary>
    /// Shown at the top of the Savings tab, above either the balances or the empty state.
    /// </summary>
    private const string SavingsNote =
        "<p class=\"text-muted small mt-2 mb-1\">What is held for each employee in the Festival Fund and Kitty Savings: taken from pay by "
        + "finalised payroll runs, less what was paid back. An employee joins a fund with a monthly amount on the Employees screen; "
        + "they get savings back through Savings Withdrawals (paid with the next payroll run) or a Salary Payment of kind "
        + "Festival Fund Payout / Kitty Savings Payout.</p>";

    /// <summary>
    /// Shown inside the settings form, under the field groups and above the validation summary and
    /// Save button.
    /// </summary>
    private const string RatesNote =
        "<p class=\"text-muted small mt-2 mb-2\">PF is worked out on the basic pay (up to the limit; 0 = the whole basic pay) and rounded "
        + "to the rupee. ESI is worked out on the gross pay of an employee whose gross is within the limit, rounded up to the next "
        + "rupee. A rate of 0 switches a contribution off. Professional tax is the tax of the slab the month's gross pay falls in. "
        + "The rates apply to runs generated from now on - a finalised run keeps its figures.</p>";

    /// <summary>
    /// Set once in OnInitializedAsync from the HumanResourceFeature service. While false, no data
    /// is loaded and only the not-found view renders.
    /// </summary>
    private bool enabled;
    /// <summary>
    /// Starts true so the first render shows the skeleton. OnInitializedAsync clears it only after
    /// every load has finished.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Decides whether the ledger code group appears in the settings form.
    /// </summary>
    private bool hasAccounting;
    /// <summary>
    /// Index of the open tab: 0 is the statement, 1 is savings and 2 is rates and accounts. The
    /// page opens on the statement.
    /// </summary>
    private int tab;
    /// <summary>
    /// Newest period first. Each entry carries whether its run is finalised, which RunFinalised
    /// reads.
    /// </summary>
    private List<RunChoice> runs = new();
    /// <summary>
    /// Rows of the run in runId, and empty when runId is 0. The grid, the totals and the CSV export
    /// all read this one list.
    /// </summary>
    private List<StatutoryRow> statement = new();
    /// <summary>
    /// True only when the chosen run is in the list and finalised. The PF and ESI file buttons are
    /// disabled otherwise.
    /// </summary>
    private bool RunFinalised => runs.FirstOrDefault(r => r.Id == runId)?.Finalised == true;
    /// <summary>
    /// Savings fund balances for all employees. They are not tied to the chosen run.
    /// </summary>
    private List<SavingsBalance> balances = new();
    /// <summary>
    /// The object the settings EditForm edits in place. Edits stay in memory until
    /// SaveSettingsAsync stores them, and then this field is replaced by the stored record.
    /// </summary>
    private StatutorySettings settings = new();
    /// <summary>
    /// Id of the chosen run, where 0 means none is chosen. RunFinalised, the statement loads, both
    /// upload files and the CSV file name all go by this value.
    /// </summary>
    private int runId;

    /// <summary>
    /// Services are resolved through the provider, so optional ones such as the feature flag and
    /// the accounting service can be looked up with GetService and come back null when absent.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IToastNotificationService Toasts { get; set; } = default!;

    /// <summary>
    /// May be null when no cascading authentication state is provided. SaveSettingsAsync handles
    /// that case.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Resolved on each access. Each database handler creates and disposes its own context from the
    /// factory, so overlapping events do not share a context.
    /// </summary>
    private IDbContextFactory<HumanResourceDbContext> DbFactory =>
        Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();

    /// <summary>
    /// Renders one of three states: the not-found view when the module is off, the skeleton while
    /// loading, or the tabs. Each element has its own fixed sequence number so Blazor can diff
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With the module switched off, the page renders a not-found view. This also hides that
        // the route exists.
        if (!enabled)
        {
            builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            builder.CloseComponent();
            // Returning here skips the title and header, so nothing of the page shows.
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        // The title fragment sets the browser tab title to the same text as the page header.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "PF, ESI and Savings")));
        builder.CloseComponent();

        builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "PF, ESI and Savings");
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "p-3");
        // This id marks the container that OnAfterRenderAsync binds the keyboard script to.
        builder.AddAttribute(7, "id", "payDeductions");
        // The skeleton shows until OnInitializedAsync has loaded runs, settings, statement and
        // balances.
        if (loading)
        {
            builder.OpenComponent<Best.Controls.Skeleton>(8);
            builder.AddComponentParameter(9, "Kind", Best.Controls.Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(10, "Count", 1);
            builder.CloseComponent();
        }
        else
        {
            // The tab index is kept in the page, so re-renders after loading or saving stay on the
            // same tab.
            builder.OpenComponent<DxTabs>(11);
            builder.AddComponentParameter(12, "CssClass", "hr-deductions-tabs");
            builder.AddComponentParameter(13, "ActiveTabIndex", tab);
            // The callback is created with this page as receiver, so switching tabs re-renders the
            // page with the new index.
            builder.AddComponentParameter(14, "ActiveTabIndexChanged",
                EventCallback.Factory.Create<int>(this, value => tab = value));
            // Each tab is wrapped in its own region by AddTabPage, so the fixed sequence numbers
            // inside each tab do not clash.
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(tabs =>
            {
                AddTabPage(tabs, 0, "Monthly statement", StatementTab);
                // The caption shows the balance count, e.g. three balance rows give Savings (3).
                // It follows LoadSavingsAsync because the caption is rebuilt on each render.
                AddTabPage(tabs, 1, $"Savings ({balances.Count})", SavingsTab);
                AddTabPage(tabs, 2, "Rates and accounts", SettingsTab);
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the toolbar (run picker, buttons and totals), the upload note, and then either an
    /// empty state or the grid. It reads only fields and loads nothing itself.
    /// </summary>
    private void StatementTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-end gap-3 flex-wrap mt-2 mb-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "min-width: 320px;");
        // The label's for attribute matches the InputId given to the combo box, so clicking the
        // label focuses the picker.
        builder.AddMarkupContent(4, "<label class=\"form-label mb-1 small\" for=\"deductionsRunInput\">Payroll run</label>");
        builder.OpenComponent<DxComboBox<RunChoice, int>>(5);
        // Data, TextFieldName and ValueFieldName refer to RunChoice's properties by name as
        // strings. Renaming Id or Display means changing these strings too.
        builder.AddComponentParameter(6, "Data", runs);
        builder.AddComponentParameter(7, "TextFieldName", "Display");
        builder.AddComponentParameter(8, "ValueFieldName", "Id");
        builder.AddComponentParameter(9, "Value", runId);
        // Picking a run calls RunChangedAsync with its id, and clearing the picker passes 0.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, RunChangedAsync));
        builder.AddComponentParameter(11, "InputId", "deductionsRunInput");
        builder.AddComponentParameter(12, "NullText", "Pick the month's run");
        // Only a run from the list can be picked. The clear button can still set the value back to
        // 0, and 0 loads an empty statement.
        builder.AddComponentParameter(13, "AllowUserInput", (bool?)false);
        builder.AddComponentParameter(14, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(15, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        // The CSV export works on any run, drafts included. The upload files need a finalised run.
        AddButton(builder, 16, "Export to CSV", "deductionsExportBtn", ExportAsync, statement.Count > 0, null);
        // RunFinalised is false when no run is chosen, so both upload buttons are disabled after
        // the picker is cleared or while a draft run is chosen.
        AddButton(builder, 17, "PF file (ECR)", "deductionsPfFileBtn", DownloadPfFileAsync, RunFinalised,
            RunFinalised ? "Download the month's PF ECR text file" : "Finalise the payroll run first");
        AddButton(builder, 18, "ESI file", "deductionsEsiFileBtn", DownloadEsiFileAsync, RunFinalised,
            RunFinalised ? "Download the month's ESI contribution file" : "Finalise the payroll run first");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "ms-auto d-flex gap-4 small flex-wrap");
        builder.AddAttribute(21, "id", "deductionsTotals");
        // Totals are summed from the rows in memory, so they match the grid and the CSV exactly.
        AddTotal(builder, 22, null, "PF: ", statement.Sum(r => r.PfTotal),
            $" (employees {statement.Sum(r => r.PfEmployee):N2} + employer {statement.Sum(r => r.PfEmployer):N2})");
        AddTotal(builder, 23, null, "ESI: ", statement.Sum(r => r.EsiTotal),
            $" (employees {statement.Sum(r => r.EsiEmployee):N2} + employer {statement.Sum(r => r.EsiEmployer):N2})");
        // Only the professional tax total gets an id.
        AddTotal(builder, 24, "deductionsPtTotal", "Professional tax: ", statement.Sum(r => r.ProfessionalTax));
        // Savings adds both funds per row before summing.
        AddTotal(builder, 25, null, "Savings: ", statement.Sum(r => r.FestivalFund + r.KittySavings));
        AddTotal(builder, 26, null, "Income tax: ", statement.Sum(r => r.Tds));
        builder.CloseElement();
        builder.CloseElement();

        // The note shows under the toolbar whether or not there are rows.
        builder.AddMarkupContent(27, FilesNote);

        // These checks come after the buttons and totals, so the toolbar still renders with zero
        // totals when there is nothing to show.
        if (runs.Count == 0)
        {
            // With no runs, the statement is also empty, so this message takes the place of the
            // empty-statement one below.
            AddEmptyState(builder, 28, "There is no payroll run yet - make one under Payroll.", "deductionsNoRun");
            return;
        }

        if (statement.Count == 0)
        {
            // Also reached after the picker is cleared. runId becomes 0 and LoadStatementAsync
            // sets an empty list, so this message shows while runs is not empty.
            AddEmptyState(builder, 29,
                "This run took no PF, ESI, professional tax, savings or income tax. Tick Under PF / Under ESI or type the monthly amounts on the employees, then generate the run's lines again.",
                "deductionsEmpty");
            return;
        }

        // The grid's refresh button reloads only the statement, not the run list.
        builder.OpenComponent<Best.Core.Components.Entry.StandardGrid<StatutoryRow>>(30);
        // The list is passed as IReadOnlyList, which is the type given to the grid's Items
        // parameter here.
        builder.AddComponentParameter(31, "Items", (IReadOnlyList<StatutoryRow>)statement);
        builder.AddComponentParameter(32, "OnRefresh", EventCallback.Factory.Create(this, LoadStatementAsync));
        builder.AddComponentParameter(33, "CssClass", "hr-statutory-grid");
        builder.AddComponentParameter(34, "FocusedRowEnabled", false);
        // Search matches against one string per row built from these fields. Department and PF
        // number are searchable even though the grid shows no column for them.
        builder.AddComponentParameter(35, "SearchText", new Func<StatutoryRow, string>(r =>
            $"{r.EmployeeCode} {r.Employee} {r.Department} {r.Uan} {r.PfNumber} {r.EsiNumber}"));
        builder.AddAttribute(36, "Columns", (RenderFragment)(columns =>
        {
            // VisibleIndex equals the region sequence here, so columns show in the order they are
            // added. AmountColumn is used for every money field.
            AddColumn<DxGridDataColumn>(columns, 0, 0, "EmployeeCode", "Code", "80px");
            AddColumn<DxGridDataColumn>(columns, 1, 1, "Employee", minWidth: 160);
            AddColumn<DxGridDataColumn>(columns, 2, 2, "Uan", "UAN", "125px");
            AddColumn<Best.Controls.AmountColumn>(columns, 3, 3, "PfWages", "PF wages", "105px");
            AddColumn<Best.Controls.AmountColumn>(columns, 4, 4, "PfEmployee", "PF employee", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 5, 5, "PfEmployer", "PF employer", "110px");
            AddColumn<DxGridDataColumn>(columns, 6, 6, "EsiNumber", "ESI no", "115px");
            AddColumn<Best.Controls.AmountColumn>(columns, 7, 7, "EsiWages", "ESI wages", "105px");
            AddColumn<Best.Controls.AmountColumn>(columns, 8, 8, "EsiEmployee", "ESI employee", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 9, 9, "EsiEmployer", "ESI employer", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 10, 10, "ProfessionalTax", "Prof. tax", "95px");
            AddColumn<Best.Controls.AmountColumn>(columns, 11, 11, "FestivalFund", "Festival fund", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 12, 12, "KittySavings", "Kitty savings", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 13, 13, "Tds", "TDS", "95px");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the fund note, and then either an empty state or the two fund totals followed by the
    /// balance grid.
    /// </summary>
    private void SavingsTab(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, SavingsNote);

        if (balances.Count == 0)
        {
            AddEmptyState(builder, 1,
                "Nobody is in a savings fund yet - type a monthly Festival fund or Kitty savings amount on the employee.",
                "savingsEmpty");
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex gap-4 small mb-1");
        builder.AddAttribute(4, "id", "savingsTotals");
        // Each total filters by fund kind first, so a Festival Fund row never adds to the Kitty
        // Savings total, and a Kitty Savings row never adds to the Festival Fund total.
        AddTotal(builder, 5, null, "Festival Fund held: ",
            balances.Where(b => b.Fund == SavingsFundKind.FestivalFund).Sum(b => b.Balance));
        AddTotal(builder, 6, null, "Kitty Savings held: ",
            balances.Where(b => b.Fund == SavingsFundKind.KittySavings).Sum(b => b.Balance));
        builder.CloseElement();

        builder.OpenComponent<Best.Core.Components.Entry.StandardGrid<SavingsBalance>>(7);
        builder.AddComponentParameter(8, "Items", (IReadOnlyList<SavingsBalance>)balances);
        // Refresh reloads only the balances, not the statement or the run list.
        builder.AddComponentParameter(9, "OnRefresh", EventCallback.Factory.Create(this, LoadSavingsAsync));
        builder.AddComponentParameter(10, "CssClass", "hr-savings-grid");
        builder.AddComponentParameter(11, "FocusedRowEnabled", false);
        // Search covers the code, name, department and the fund's display name.
        builder.AddComponentParameter(12, "SearchText", new Func<SavingsBalance, string>(b =>
            $"{b.EmployeeCode} {b.Employee} {b.Department} {b.FundName}"));
        builder.AddAttribute(13, "Columns", (RenderFragment)(columns =>
        {
            AddColumn<DxGridDataColumn>(columns, 0, 0, "EmployeeCode", "Code", "80px");
            AddColumn<DxGridDataColumn>(columns, 1, 1, "Employee", minWidth: 170);
            AddColumn<DxGridDataColumn>(columns, 2, 2, "Department", width: "150px");
            AddColumn<DxGridDataColumn>(columns, 3, 3, "FundName", "Fund", "130px");
            AddColumn<Best.Controls.AmountColumn>(columns, 4, 4, "Monthly", "A month", "105px");
            AddColumn<Best.Controls.AmountColumn>(columns, 5, 5, "Collected", "Saved so far", "115px");
            AddColumn<Best.Controls.AmountColumn>(columns, 6, 6, "PaidOut", "Paid back", "110px");
            AddColumn<Best.Controls.AmountColumn>(columns, 7, 7, "Balance", "Held", "110px");
            // Sorting is turned off for this column because it holds display text, not a value
            // that sorts.
            AddColumn<DxGridDataColumn>(columns, 8, 8, "RequestedText", "Asked back", "120px", allowSort: false);
            AddColumn<Best.Controls.DateColumn>(columns, 9, 9, "LastCollected", "Last saved");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the settings editors in an EditForm whose model is the settings field.
    /// </summary>
    private void SettingsTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "Model", settings);
        // OnValidSubmit runs SaveSettingsAsync only after the data annotation checks on the
        // settings pass.
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveSettingsAsync));
        builder.AddAttribute(3, "class", "mt-2");
        builder.AddAttribute(4, "id", "deductionsSettingsForm");
        // Every render rebuilds the form from the settings field. A save swaps that field for the
        // stored record.
        builder.AddAttribute(5, "ChildContent", (RenderFragment<EditContext>)(_ => SettingsForm));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out, in order, the validator, the field groups, the rates note, the validation summary
    /// and the Save button.
    /// </summary>
    private void SettingsForm(RenderTreeBuilder builder)
    {
        // Checks the data annotation attributes on the settings model as fields change and when
        // the form is submitted.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayout>(1);
        builder.AddComponentParameter(2, "CssClass", "w-100 floating-form");
        // Vertical puts each caption above its editor.
        builder.AddComponentParameter(3, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)SettingsLayout);
        builder.CloseComponent();

        builder.AddMarkupContent(5, RatesNote);

        // Lists every validation message in one place under the form.
        builder.OpenComponent<ValidationSummary>(6);
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(7);
        builder.AddComponentParameter(8, "Text", "Save");
        // Submits the enclosing EditForm, which validates before SaveSettingsAsync runs.
        builder.AddComponentParameter(9, "SubmitFormOnClick", true);
        // The deductions-save-btn class is the selector passed to the keyboard script in
        // OnAfterRenderAsync.
        builder.AddComponentParameter(10, "CssClass", "save-btn deductions-save-btn");
        builder.AddComponentParameter(11, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(12, "title", "Save (Ctrl+S)");
        builder.AddComponentParameter(13, "data-vk-primary", "true");
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds four groups, or five when accounting is present. Each editor gets its value, a setter
    /// and an expression for one settings property, and all three must name the same member or
    /// validation and editing part ways.
    /// </summary>
    private void SettingsLayout(RenderTreeBuilder builder)
    {
        AddGroup(builder, 0, "Provident Fund", null, group =>
        {
            // The item widths in this group add up to 2 + 2 + 4 + 4 = 12, one full medium-width
            // row. The ESI group uses the same split.
            AddItem(group, 0, "Employee %", 2, false,
                SpinEdit("pfEmployeePercentInput", 0m, 100m, "0.##", settings.PfEmployeePercent,
                    value => settings.PfEmployeePercent = value, () => settings.PfEmployeePercent));
            AddItem(group, 1, "Employer %", 2, false,
                SpinEdit("pfEmployerPercentInput", 0m, 100m, "0.##", settings.PfEmployerPercent,
                    value => settings.PfEmployerPercent = value, () => settings.PfEmployerPercent));
            // A ceiling of 0 is accepted here. The rates note describes 0 as meaning the whole
            // basic pay.
            AddItem(group, 2, "On basic pay up to (a month)", 4, false,
                SpinEdit("pfCeilingInput", 0m, 9999999999999m, "N2", settings.PfWageCeiling,
                    value => settings.PfWageCeiling = value, () => settings.PfWageCeiling));
            AddItem(group, 3, "PF establishment code", 4, false,
                TextBox("pfEstablishmentInput", "#as on the PF challan", settings.PfEstablishmentCode,
                    value => settings.PfEstablishmentCode = value, () => settings.PfEstablishmentCode));
        });

        AddGroup(builder, 1, "ESI", null, group =>
        {
            AddItem(group, 0, "Employee %", 2, false,
                SpinEdit("esiEmployeePercentInput", 0m, 100m, "0.##", settings.EsiEmployeePercent,
                    value => settings.EsiEmployeePercent = value, () => settings.EsiEmployeePercent));
            AddItem(group, 1, "Employer %", 2, false,
                SpinEdit("esiEmployerPercentInput", 0m, 100m, "0.##", settings.EsiEmployerPercent,
                    value => settings.EsiEmployerPercent = value, () => settings.EsiEmployerPercent));
            // Labelled for gross pay, whereas the PF ceiling is labelled for basic pay.
            AddItem(group, 2, "For gross pay up to (a month)", 4, false,
                SpinEdit("esiLimitInput", 0m, 9999999999999m, "N2", settings.EsiWageLimit,
                    value => settings.EsiWageLimit = value, () => settings.EsiWageLimit));
            AddItem(group, 3, "ESI employer code", 4, false,
                TextBox("esiEmployerCodeInput", "#the company's ESI code", settings.EsiEmployerCode,
                    value => settings.EsiEmployerCode = value, () => settings.EsiEmployerCode));
        });

        // The group gets its own CSS class, pt-slabs-card, and it is the only group given one.
        AddGroup(builder, 2, "Professional tax (by the month's gross pay)", "pt-slabs-card", group =>
        {
            // Each slab takes its index into the input id, so the ids stay unique. The lambdas
            // capture the slab object, not the index, so removing a slab edits the right row.
            for (int index = 0; index < settings.ProfessionalTaxSlabs.Count; index++)
            {
                ProfessionalTaxSlab slab = settings.ProfessionalTaxSlabs[index];
                // beginRow is true on the first field of each slab, so every slab starts its own
                // row of 3 + 3 + 1 columns.
                AddItem(group, 0, "Monthly gross from", 3, true,
                    SpinEdit($"ptSlabFromInput{index}", 0m, 9999999999999m, "N2", slab.FromGross,
                        value => slab.FromGross = value, () => slab.FromGross, "amount-field pt-slab-from"));
                AddItem(group, 1, "Tax a month", 3, false,
                    SpinEdit($"ptSlabTaxInput{index}", 0m, 9999999999999m, "N2", slab.MonthlyTax,
                        value => slab.MonthlyTax = value, () => slab.MonthlyTax, "amount-field pt-slab-tax"));
                // Removing a slab changes only the list in memory. It is stored only on Save.
                AddItem(group, 2, null, 1, false, remove =>
                {
                    remove.OpenComponent<Best.Controls.RowRemoveButton>(0);
                    remove.AddComponentParameter(1, "CssClass", "pt-slab-remove");
                    remove.AddComponentParameter(2, "Click", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => settings.ProfessionalTaxSlabs.Remove(slab)));
                    remove.AddComponentParameter(3, "Title", "Remove this slab");
                    remove.CloseComponent();
                });
            }

            // The add row spans all 12 columns and begins a new row, so it sits under the last
            // slab.
            AddItem(group, 3, null, 12, true, add =>
            {
                add.OpenComponent<Best.Controls.AddRowButton>(0);
                add.AddComponentParameter(1, "Text", "Add slab");
                add.AddComponentParameter(2, "CssClass", "pt-slab-add");
                add.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => settings.ProfessionalTaxSlabs.Add(new ProfessionalTaxSlab())));
                add.AddComponentParameter(4, "Title", "Add a professional tax slab");
                add.CloseComponent();
                add.OpenElement(5, "span");
                add.AddAttribute(6, "class", "text-muted small ms-2");
                add.AddAttribute(7, "id", "ptSlabsHint");
                // The hint depends on the slab count at render time. It switches after the first
                // slab is added or the last one removed.
                add.AddContent(8, settings.ProfessionalTaxSlabs.Count == 0
                    ? "No slabs - no professional tax is taken. Add your state's slabs to switch it on."
                    : "An employee pays the tax of the highest slab at or below the month's gross pay; gross below the first slab pays nothing. Untick Professional tax on an employee to leave them out.");
                add.CloseElement();
            });
        });

        AddGroup(builder, 3, "Income tax, allowance claims, overtime and leaving", null, group =>
        {
            AddItem(group, 0, "TAN", 4, false,
                TextBox("tanInput", "#the company's TAN, 10 characters", settings.Tan,
                    value => settings.Tan = value, () => settings.Tan));
            // The spin edit takes an int here. Its range 0 to 31 matches the Range on
            // ClaimCutOffDay.
            AddItem(group, 1, "Allowance claims: this month's salary up to day", 4, false,
                SpinEdit("claimCutOffInput", 0, 31, null, settings.ClaimCutOffDay,
                    value => settings.ClaimCutOffDay = value, () => settings.ClaimCutOffDay));
            // Allowed range is 0 to 10, shown with up to two decimals.
            AddItem(group, 2, "Overtime pays (times the ordinary hour)", 3, false,
                SpinEdit("overtimeMultiplierInput", 0m, 10m, "0.##", settings.OvertimeMultiplier,
                    value => settings.OvertimeMultiplier = value, () => settings.OvertimeMultiplier));
            // The spin edit starts at 1, stricter than the model's 0.5 lower bound.
            AddItem(group, 3, "Duty hours a day", 2, false,
                SpinEdit("dutyHoursInput", 1m, 24m, "0.##", settings.DutyHoursPerDay,
                    value => settings.DutyHoursPerDay = value, () => settings.DutyHoursPerDay));
            // Whole days from 0 to 3650. The generic SpinEdit is used with int here.
            AddItem(group, 4, "Notice period (days)", 3, false,
                SpinEdit("noticeDaysInput", 0, 3650, null, settings.NoticePeriodDays,
                    value => settings.NoticePeriodDays = value, () => settings.NoticePeriodDays));
        });

        // The ledger group only shows when an accounting service is registered. Without it, the
        // head codes are never edited here.
        if (hasAccounting)
        {
            // Eight text boxes, each 2 columns wide, inside a group that spans the full 12
            // columns.
            AddGroup(builder, 4, "Ledger accounts (by code - made in the books at the first posting if missing)", null, group =>
            {
                AddItem(group, 0, "PF payable", 2, false,
                    TextBox("pfPayableCodeInput", null, settings.PfPayableHeadCode,
                        value => settings.PfPayableHeadCode = value, () => settings.PfPayableHeadCode));
                AddItem(group, 1, "ESI payable", 2, false,
                    TextBox("esiPayableCodeInput", null, settings.EsiPayableHeadCode,
                        value => settings.EsiPayableHeadCode = value, () => settings.EsiPayableHeadCode));
                AddItem(group, 2, "Employer PF and ESI (expense)", 2, false,
                    TextBox("employerContributionCodeInput", null, settings.EmployerContributionHeadCode,
                        value => settings.EmployerContributionHeadCode = value, () => settings.EmployerContributionHeadCode));
                AddItem(group, 3, "Festival fund held", 2, false,
                    TextBox("festivalFundCodeInput", null, settings.FestivalFundHeadCode,
                        value => settings.FestivalFundHeadCode = value, () => settings.FestivalFundHeadCode));
                AddItem(group, 4, "Kitty savings held", 2, false,
                    TextBox("kittySavingsCodeInput", null, settings.KittySavingsHeadCode,
                        value => settings.KittySavingsHeadCode = value, () => settings.KittySavingsHeadCode));
                AddItem(group, 5, "TDS payable", 2, false,
                    TextBox("tdsPayableCodeInput", null, settings.TdsPayableHeadCode,
                        value => settings.TdsPayableHeadCode = value, () => settings.TdsPayableHeadCode));
                AddItem(group, 6, "Professional tax payable", 2, false,
                    TextBox("professionalTaxCodeInput", null, settings.ProfessionalTaxHeadCode,
                        value => settings.ProfessionalTaxHeadCode = value, () => settings.ProfessionalTaxHeadCode));
                AddItem(group, 7, "Allowance claims (expense)", 2, false,
                    TextBox("reimbursementCodeInput", null, settings.ReimbursementHeadCode,
                        value => settings.ReimbursementHeadCode = value, () => settings.ReimbursementHeadCode));
            });
        }
    }

    /// <summary>
    /// OpenRegion gives each helper call its own sequence space. That is why the helpers can all
    /// start at 0.
    /// </summary>
    private static void AddTabPage(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxTabPage>(0);
        builder.AddComponentParameter(1, "Text", text);
        // The tab's body is the caller's method, passed as the tab page's ChildContent.
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Not static, unlike the other helpers, because the click callback needs this page as its
    /// receiver. That way a click re-renders the page when its task completes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, string id,
        Func<Task> click, bool isEnabled, string? title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Id", id);
        builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        // A disabled button ignores clicks. This keeps ExportAsync off an empty statement and the
        // file downloads off unfinalised runs.
        builder.AddComponentParameter(4, "Enabled", isEnabled);
        builder.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Secondary);
        // A tabindex of -1 keeps these buttons out of the tab order, so keyboard entry moves
        // through the fields only.
        builder.AddComponentParameter(6, "tabindex", "-1");
        if (title != null)
        {
            builder.AddComponentParameter(7, "title", title);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the label, the total in bold, and then the optional split text, all in one span.
    /// </summary>
    private static void AddTotal(RenderTreeBuilder builder, int sequence, string? id, string label,
        decimal total, string? split = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        if (id != null)
        {
            builder.AddAttribute(1, "id", id);
        }
        builder.AddContent(2, label);
        builder.OpenElement(3, "strong");
        // N2 follows the current culture, e.g. 1234.5 shows as 1,234.50 under an English culture.
        // The CSV export uses the invariant format instead.
        builder.AddContent(4, total.ToString("N2"));
        builder.CloseElement();
        // A null split adds no text.
        builder.AddContent(5, split);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Used for the empty messages on both tabs. The id tells each message apart on the page.
    /// </summary>
    private static void AddEmptyState(RenderTreeBuilder builder, int sequence, string text, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Best.Controls.EmptyState>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// TColumn may be any component, but every parameter name passed must exist on it. Optional
    /// settings are passed only when given, so the column's own defaults hold otherwise.
    /// </summary>
    private static void AddColumn<TColumn>(RenderTreeBuilder builder, int sequence, int index, string field,
        string? caption = null, string? width = null, int? minWidth = null, bool? allowSort = null)
        where TColumn : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        if (caption != null)
        {
            builder.AddComponentParameter(3, "Caption", caption);
        }
        if (width != null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }
        if (minWidth != null)
        {
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        }
        if (allowSort != null)
        {
            builder.AddComponentParameter(6, "AllowSort", allowSort);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each group spans the full 12 columns of the form layout. The CSS class is set only when
    /// given.
    /// </summary>
    private static void AddGroup(RenderTreeBuilder builder, int sequence, string caption, string? cssClass,
        RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutGroup>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", 12);
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "CssClass", cssClass);
        }
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Caption and BeginRow are passed only when set. The remove and add items pass no caption.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan,
        bool beginRow, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
        {
            builder.AddComponentParameter(1, "Caption", caption);
        }
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        if (beginRow)
        {
            builder.AddComponentParameter(3, "BeginRow", true);
        }
        // The form layout item wants a template with an argument. The argument is ignored and the
        // same content is rendered.
        builder.AddAttribute(4, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The ValueExpression lets the EditForm tie validation messages to the model property.
    /// </summary>
    private RenderFragment SpinEdit<T>(string inputId, T min, T max, string? format, T value,
        Action<T> set, Expression<Func<T>> expression, string cssClass = "amount-field") => builder =>
    {
        // The fragment is rebuilt on every layout render, so value is the property's value at that
        // render.
        builder.OpenComponent<DxSpinEdit<T>>(0);
        builder.AddComponentParameter(1, "MinValue", min);
        builder.AddComponentParameter(2, "MaxValue", max);
        if (format != null)
        {
            builder.AddComponentParameter(3, "DisplayFormat", format);
        }
        // Spin buttons are hidden, so values are typed in.
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", cssClass);
        builder.AddComponentParameter(7, "Value", value);
        // The setter runs with this page as receiver, so the page re-renders after each change.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<T>(this, set));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();
    };

    private RenderFragment TextBox(string inputId, string? nullText, string? value,
        Action<string?> set, Expression<Func<string?>> expression) => builder =>
    {
        // Same pattern as SpinEdit, but for strings: Text, TextChanged and TextExpression play the
        // parts of Value, ValueChanged and ValueExpression.
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (nullText != null)
        {
            // A placeholder is set only when given. The ledger code boxes pass none.
            builder.AddComponentParameter(2, "NullText", nullText);
        }
        builder.AddComponentParameter(3, "Text", value);
        builder.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string?>(this, set));
        builder.AddComponentParameter(5, "TextExpression", expression);
        builder.CloseComponent();
    };

    /// <summary>
    /// Loads everything in order on one database context: the runs, then the default run, the
    /// settings, the statement and the balances. loading is cleared only at the end, so the tabs
    /// never render a partly loaded state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // GetService returns null when the service is not registered.
        HumanResourceFeature? feature = Services.GetService<HumanResourceFeature>();
        // A missing feature service counts the same as a switched-off one.
        enabled = feature != null && feature.Enabled;
        if (!enabled)
        {
            return;
        }

        // Only checks whether the accounting service is registered. Nothing is taken from it.
        hasAccounting = Services.GetService<Best.Payroll.PayrollAccountingService>() != null;
        using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        // Newest period first, so the first run in the list is the one shown by default. Only the
        // fields needed are fetched. The display text is built in memory because of the date
        // format.
        runs = (await context.PayrollRuns.AsNoTracking()
            .OrderByDescending(r => r.PeriodStart)
            .Select(r => new
            {
                r.Id,
                r.SerialNumber,
                r.PeriodStart,
                r.Status
            })
            .ToListAsync())
            .Select(r => new RunChoice(r.Id,
                $"{r.SerialNumber} - {r.PeriodStart:MMMM yyyy}"
                + (r.Status == PayrollStatus.Finalised ? string.Empty : " (draft)"),
                r.Status == PayrollStatus.Finalised))
            .ToList();
        // With no runs at all, the id is 0, which means no run.
        runId = runs.FirstOrDefault()?.Id ?? 0;
        // Settings load even when there are no runs, so the form can be used before the first
        // payroll run exists.
        settings = await StatutoryRules.GetAsync(context);
        // The statement is queried only when a run exists.
        statement = runId == 0
            ? new()
            : await StatutoryRules.StatementAsync(context, runId);
        // Balances do not depend on the run, so they load either way.
        balances = await SavingsFunds.BalancesAsync(context);
        // The next render shows the tabs, and OnAfterRenderAsync after that render binds the
        // keyboard script.
        loading = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The keyboard script is bound once, after the first render that shows the page content.
        // It is not bound while loading, because the target element is not there yet.
        if (enabled && !loading && !keyboardBound)
        {
            keyboardBound = true;
            // Passes the container id, the Save button's selector and a reset selector to the
            // formKeyboard script.
            await JS.InvokeVoidAsync("formKeyboard.init", "payDeductions", ".deductions-save-btn", ".reset-btn");
        }
    }

    /// <summary>
    /// Stays true for the life of the component, so later re-renders do not bind the script again.
    /// </summary>
    private bool keyboardBound;

    /// <summary>
    /// Item type of the run combo box. Finalised defaults to false, but OnInitializedAsync always
    /// sets it from the run's status.
    /// </summary>
    public sealed record RunChoice(int Id, string Display, bool Finalised = false);

    /// <summary>
    /// The run changed: show its own figures at once.
    /// </summary>
    private async Task RunChangedAsync(int id)
    {
        // Any open statement rows are swapped for those of the new run before the next render.
        runId = id;
        // The combo box's EventCallback re-renders the page after this await, showing the new
        // run's rows and its RunFinalised state.
        await LoadStatementAsync();
    }

    /// <summary>
    /// Reloads the rows for runId on a new context. It does not call StateHasChanged itself; the
    /// re-render comes from the event callback that called it.
    /// </summary>
    private async Task LoadStatementAsync()
    {
        using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        statement = runId == 0
            ? new List<StatutoryRow>()
            : await StatutoryRules.StatementAsync(context, runId);
    }

    /// <summary>
    /// Used by the savings grid's refresh. Only the balances change, and the tab caption count
    /// follows on the next render.
    /// </summary>
    private async Task LoadSavingsAsync()
    {
        using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        balances = await SavingsFunds.BalancesAsync(context);
    }

    /// <summary>
    /// Saves the edited settings and then reads them back. On a PayrollException the edits stay in
    /// the form, so they can be corrected and saved again.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        // With no cascading authentication state, the save is stamped with no user.
        string? user = AuthenticationStateTask == null
            ? null
            : (await AuthenticationStateTask).User.Identity?.Name;
        using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        try
        {
            // The save time is passed in UTC.
            await StatutoryRules.SaveAsync(context, settings, user, DateTime.UtcNow);
        }
        catch (PayrollException ex)
        {
            // The exception message is shown as is, in a danger toast with a close button.
            Toasts.ShowToast(new ToastOptions
            {
                Text = ex.Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true
            });
            return;
        }

        // Reads back from the same context, so the form shows the tracked, saved record.
        settings = await StatutoryRules.GetAsync(context);
        Toasts.ShowToast(new ToastOptions
        {
            Text = "PF, ESI and savings settings saved - they apply to "
                + "payroll runs generated from now on.",
            RenderStyle = ToastRenderStyle.Success,
            ShowCloseButton = true
        });
    }

    /// <summary>
    /// Builds a CSV from the statement in memory. It has a header line and one line per row with
    /// the grid's fields plus Department and PF number.
    /// </summary>
    private async Task ExportAsync()
    {
        // The header has 16 names and each row passes 16 values in the same order, so the columns
        // line up; adding a field means changing both. The header is written unquoted.
        string[] lines = new[]
        {
            "Code,Employee,Department,UAN,PF number,PF wages,PF employee,PF employer,"
            + "ESI number,ESI wages,ESI employee,ESI employer,Professional tax,"
            + "Festival fund,Kitty savings,TDS"
        }
        .Concat(statement.Select(r => string.Join(
            ",",
            new object?[]
        {
            r.EmployeeCode, r.Employee, r.Department,
            r.Uan, r.PfNumber,
            r.PfWages, r.PfEmployee, r.PfEmployer,
            r.EsiNumber, r.EsiWages, r.EsiEmployee, r.EsiEmployer,
            r.ProfessionalTax, r.FestivalFund, r.KittySavings, r.Tds
        }.Select(CsvField).ToArray())))
        .ToArray();
        // The UTF-8 byte order mark helps spreadsheet programs read non-ASCII names. Lines end
        // with CRLF.
        byte[] bytes = new System.Text.UTF8Encoding(true).GetBytes(string.Join("\r\n", lines));
        using MemoryStream stream = new(bytes);
        using DotNetStreamReference reference = new(stream, leaveOpen: true);
        // Takes the text before the first space of the display, which is the run's serial number.
        // It falls back to "run" when no run is chosen.
        string period = runs.FirstOrDefault(r => r.Id == runId)?.Display.Split(' ')[0] ?? "run";
        // The stream is disposed by the using declarations once this method returns. For example,
        // a run whose display starts with serial S12 gives the file name PF-ESI-S12.csv.
        await JS.InvokeVoidAsync("vkDownload.save", "PF-ESI-" + period + ".csv", reference);
    }

    /// <summary>
    /// The PF ECR file, built from the run.
    /// </summary>
    private Task DownloadPfFileAsync() =>
        DownloadFileAsync((context, id) => StatutoryFiles.PfEcrAsync(context, id), "UAN", "under PF");

    /// <summary>
    /// The monthly ESI contribution file, built from the run.
    /// </summary>
    private Task DownloadEsiFileAsync() =>
        DownloadFileAsync((context, id) => StatutoryFiles.EsiAsync(context, id), "ESI number", "under ESI");

    /// <summary>
    /// Shared by both upload downloads. build makes the file for runId, while numberName and who
    /// only shape the messages. For PF with no rows, the info toast reads: Nothing to put in the
    /// file - nobody under PF in this run has a UAN.
    /// </summary>
    private async Task DownloadFileAsync(
        Func<HumanResourceDbContext, int, Task<StatutoryFile>> build,
        string numberName,
        string who)
    {
        // Declared outside the try so the file can still be used after the context is disposed.
        StatutoryFile file;
        try
        {
            using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
            // The context lives only inside the try block. It is disposed before the file is
            // checked and downloaded.
            file = await build(context, runId);
        }
        catch (PayrollException ex)
        {
            // A PayrollException from building the file ends here with its message shown, and
            // nothing is downloaded.
            Toasts.ShowToast(new ToastOptions
            {
                Text = ex.Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true
            });
            return;
        }

        // A warning only lists employees whose number is missing. The file is still downloaded
        // with the rows it has.
        string? missing = file.Warning(numberName);
        if (missing != null)
        {
            // This warning stays for 20 seconds. The other toasts on the page set no display time.
            Toasts.ShowToast(new ToastOptions
            {
                Text = missing + ". Type the number on the employee and download again.",
                RenderStyle = ToastRenderStyle.Warning,
                ShowCloseButton = true,
                DisplayTime = TimeSpan.FromSeconds(20)
            });
        }

        // The warning and this info toast can both show when a warning is set and no rows are
        // left.
        if (file.Rows == 0)
        {
            Toasts.ShowToast(new ToastOptions
            {
                Text = $"Nothing to put in the file - nobody {who} in this run has a {numberName}.",
                RenderStyle = ToastRenderStyle.Info,
                ShowCloseButton = true
            });
            return;
        }

        // These files have no byte order mark, unlike the CSV export.
        using (MemoryStream stream = new(new System.Text.UTF8Encoding(false).GetBytes(file.Text)))
        using (DotNetStreamReference reference = new(stream, leaveOpen: true))
        {
            // The stream and its reference are disposed when this call returns.
            await JS.InvokeVoidAsync("vkDownload.save", file.FileName, reference);
        }
    }

    /// <summary>
    /// One quoted CSV field: a decimal with two places in the invariant
    /// format, anything else as text.
    /// </summary>
    internal static string CsvField(object? value)
    {
        // Decimals always use a dot and two places, whatever the server culture, e.g. 1234.5
        // becomes "1234.50".
        string text = value is decimal number
            ? number.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : value?.ToString() ?? string.Empty;
        // Every field is quoted and inner quotes are doubled, so commas in names do not split
        // columns. For example, A "B" becomes "A ""B""".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The page's render mode is set through an attribute nested in the class, so it can use the
    /// shared InteractiveNoPrerender mode.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Returns the shared render mode, so this page follows whatever that shared setting is.
        /// </summary>
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
