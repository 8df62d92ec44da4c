/*
 * Renders a super-admin page for fiscal years as a hand-built render tree. It has three parts: a
 * form that defines a new year, a paged grid of existing years with buttons on each row, and a
 * confirm dialog for the posting lock. OnInitializedAsync reads the user name, runs the optional
 * default-year bootstrap, loads the list through LoadAsync and pre-fills the form with
 * SuggestNextYear. Every action then goes through RunAsync, which calls FinancialYearService,
 * shows a toast and reloads the list together with the per-year info and archive verdicts cached
 * by year id. The form fields newName, newStart, newEnd, the suggested* fields and armed decide
 * which edits keep the suggested values in step and when Create is enabled. If the
 * AccountingFeature is missing or disabled, the page shows only a not-found block and loads
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Accounting;
using Accounting.Models;
using Accounting.Services;
using DevExpress.Blazor;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Administration of the fiscal years. Creating one asks the accounting service to make the database and
/// copy the accounts, bank accounts and cost centres of the chosen year; Make current, Close, Lock and
/// Archive act on their row. Archiving is the not-deleting option: every year has its own database, so the
/// switch hides the row and leaves the database alone - it can be brought back.
/// </summary>
[Authorize(Roles = "SuperAdmin")]
[Route("/manage-financial-years")]
[ManageFinancialYears.InteractiveServerRenderMode]
public class ManageFinancialYears : ComponentBase
{
    [Inject] private AuthenticationStateProvider Authentication { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IToastNotificationService ToastService { get; set; } = null!;
    /// <summary>
    /// Services are resolved from this provider when they are needed. The AccountingFeature and
    /// DefaultYearBootstrap may be absent, because GetService returns null for them.
    /// FinancialYearService must be registered, because GetRequiredService throws if it is not.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The lambda turns each year into one text built from its name, database name and status.
    /// LoadAsync hands the pager the whole list, and the grid shows the pager's current Rows.
    /// </summary>
    private readonly ExtractPager<FinancialYear> yearPager =
        new(y => $"{y.Name} {y.DatabaseName} {y.Status}");
    /// <summary>
    /// Starts true so the shell shows its loading state until OnInitializedAsync finishes.
    /// OnAfterRenderAsync also waits for it to turn false before focusing the form.
    /// </summary>
    private bool isLoading = true;

    private List<FinancialYear> years = [];
    /// <summary>
    /// Keyed by year id. The value is the info read from the service, or null when that read
    /// failed. It is rebuilt on every load and read by LockedText and OpenLock.
    /// </summary>
    private Dictionary<int, FiscalYearInfo?> infos = [];
    /// <summary>
    /// Keyed by year id. A null value means the service found no reason against archiving. Any text
    /// blocks archiving, including "unreadable", which is stored when the check itself failed.
    /// </summary>
    private Dictionary<int, string?> archiveProblems = [];
    private DateTime newStart = DateTime.Today;
    private DateTime newEnd = DateTime.Today;
    /// <summary>
    /// True while the form holds a year that has not been created yet. A successful create clears
    /// it, and every edit to name, dates or copy source sets it again. Create stays disabled while
    /// it is false.
    /// </summary>
    private bool armed = true;

    private bool formCollapsed;
    private bool gridCollapsed;
    private bool showArchived;
    private bool busy;
    /// <summary>
    /// The last error from loading or from an action. It is shown above the form and cleared by a
    /// successful load, by StartNew and at the start of RunAsync.
    /// </summary>
    private string? problem;
    private string? newName;
    /// <summary>
    /// Id of the year whose chart is copied. Null means no source year.
    /// </summary>
    private int? copyFromId;
    /// <summary>
    /// The name and end date that the code itself last filled in. Comparing the current values
    /// against them tells whether the user has typed over a field, so that later date edits only
    /// rewrite fields the user left alone.
    /// </summary>
    private string? suggestedName;
    private DateTime suggestedEnd;
    /// <summary>
    /// State of the lock dialog: lockOpen is its visibility, lockYear the row it acts on, and
    /// lockDate the chosen day, where null means the lock is lifted.
    /// </summary>
    private bool lockOpen;
    private FinancialYear? lockYear;
    private DateTime? lockDate;
    private string? userName;

    /// <summary>
    /// Sequence numbers are fixed literals at each call site so the renderer can diff frames. The
    /// nested fragments (form, actions, grid, lock content) each start their own numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // OnInitializedAsync also returns early in this case, so no service is called when
        // accounting is off.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Financial Years")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Financial Years");
        builder.CloseComponent();

        builder.OpenComponent<GridPageSizeSync>(5);
        // The page-size sync reports a size through ApplyPageSize, which makes it the pager's
        // default and re-renders.
        builder.AddComponentParameter(6, "SizeChanged", EventCallback.Factory.Create<int>(this, ApplyPageSize));
        builder.CloseComponent();

        builder.OpenComponent<AccountingHeaderBand>(7);
        builder.AddComponentParameter(8, "ShowCostCentre", false);
        builder.CloseComponent();

        builder.OpenComponent<SerialEntryShell>(9);
        builder.AddComponentParameter(10, "RootId", "financialYears");
        builder.AddComponentParameter(11, "IsLoading", isLoading);
        // The shell's Add New button calls StartNew, which clears the error and fills the form
        // with a fresh suggestion.
        builder.AddComponentParameter(12, "AddNew", EventCallback.Factory.Create(this, StartNew));
        builder.AddComponentParameter(13, "AddNewTitle", NewEntryTitle);
        builder.AddComponentParameter(14, "EditPaneCollapsed", formCollapsed);
        // Both collapse flags are two-way. The shell reports a change through the callback, and
        // the stored value is passed back on the next render.
        builder.AddComponentParameter(15, "EditPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => formCollapsed = v));
        builder.AddComponentParameter(16, "GridPaneCollapsed", gridCollapsed);
        builder.AddComponentParameter(17, "GridPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => gridCollapsed = v));
        builder.AddAttribute(18, "FormContent", (RenderFragment)RenderForm);
        builder.AddAttribute(19, "FormActions", (RenderFragment)RenderFormActions);
        builder.AddAttribute(20, "GridContent", (RenderFragment)RenderGrid);
        builder.CloseComponent();

        // The lock dialog is always part of the tree and lockOpen decides whether it shows. Before
        // any row is chosen, lockYear is null and the header ends after the dash.
        builder.OpenComponent<ConfirmDialog>(21);
        builder.AddComponentParameter(22, "HeaderText", "Lock entries - " + lockYear?.Name);
        builder.AddComponentParameter(23, "Width", "460px");
        builder.AddComponentParameter(24, "CssClass", "lock-popup");
        builder.AddComponentParameter(25, "ConfirmText", "Apply");
        builder.AddComponentParameter(26, "ConfirmCssClass", "year-lock-apply-btn");
        // Apply calls ApplyLockAsync, which closes the dialog itself before it calls the service.
        builder.AddComponentParameter(27, "OnConfirm", EventCallback.Factory.Create(this, ApplyLockAsync));
        builder.AddComponentParameter(28, "Visible", lockOpen);
        builder.AddComponentParameter(29, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => lockOpen = v));
        builder.AddAttribute(30, "ChildContent", (RenderFragment)RenderLockContent);
        builder.CloseComponent();
    }

    // The new-year form: name, span and the year whose chart is copied.
    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h6 class=\"mb-2\" id=\"financialYearsTitle\">New financial year</h6>");
        builder.AddMarkupContent(1,
            "<p class=\"text-muted small\">Each financial year's books live in a database of their own. "
            + "The <strong>current</strong> year is the one every Accounting screen works in; entries must be dated inside it. "
            + "<strong>Closing</strong> a year locks it - nothing more can be posted or changed - and "
            + "<strong>Lock</strong> stops entries up to a date while the rest of the year stays open. "
            + "A closed year can be <strong>archived</strong> (hidden and read-only; nothing is ever deleted).</p>");

        if (problem != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-danger py-2");
            builder.AddAttribute(4, "id", "yearProblem");
            builder.AddAttribute(5, "role", "alert");
            builder.AddContent(6, problem);
            builder.CloseElement();
        }

        builder.OpenComponent<DxFormLayout>(7);
        builder.AddComponentParameter(8, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(9, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderFormItems);
        builder.CloseComponent();

        // Recomputed on every render from the current name and dates. Any text returned here is
        // shown under the form and also disables Create.
        if (NameMismatch is { } mismatch)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-danger small mt-1");
            builder.AddAttribute(13, "id", "yearNameMismatch");
            builder.AddAttribute(14, "role", "alert");
            builder.AddContent(15, mismatch);
            builder.CloseElement();
        }

        builder.AddMarkupContent(16,
            "<p class=\"text-muted small mt-2\">Creating a year makes its books on the SQL Server (named after the year), so it takes a few seconds. "
            + "The accounts, bank accounts and cost centres of the year chosen above are copied; no entries and no balances are.</p>");
    }

    private void RenderFormItems(RenderTreeBuilder builder)
    {
        // Each FormItem call opens its own region, so the inner editors can number from 0 without
        // clashing. The column spans 4, 4, 4 and 8 lay the copy-source picker on a wider cell.
        FormItem(builder, 0, "Name", 4, field =>
        {
            field.OpenComponent<DxTextBox>(0);
            field.AddComponentParameter(1, "InputId", "yearNameInput");
            field.AddComponentParameter(2, "CssClass", "required-field");
            // OnInput binding sends every keystroke to OnNameChanged, so the mismatch message and
            // the Create button update while the user types.
            field.AddComponentParameter(3, "BindValueMode", BindValueMode.OnInput);
            field.AddComponentParameter(4, "Text", newName);
            field.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
            field.AddComponentParameter(6, "NullText", "#e.g. 2026-27");
            field.CloseComponent();
        });

        FormItem(builder, 1, "First Day", 4, field =>
        {
            field.OpenComponent<AppDateEdit<DateTime>>(0);
            field.AddComponentParameter(1, "Date", newStart);
            field.AddComponentParameter(2, "DateChanged", EventCallback.Factory.Create<DateTime>(this, OnStartChanged));
            field.AddComponentParameter(3, "InputId", "yearStartInput");
            field.CloseComponent();
        });

        FormItem(builder, 2, "Last Day", 4, field =>
        {
            field.OpenComponent<AppDateEdit<DateTime>>(0);
            field.AddComponentParameter(1, "Date", newEnd);
            field.AddComponentParameter(2, "DateChanged", EventCallback.Factory.Create<DateTime>(this, OnEndChanged));
            field.AddComponentParameter(3, "InputId", "yearEndInput");
            field.AddComponentParameter(4, "RelativeTo", (DateTime?)newStart);
            field.CloseComponent();
        });

        FormItem(builder, 3, "Start With the Chart of Accounts of", 8, field =>
        {
            field.OpenComponent<DxComboBox<FinancialYear, int?>>(0);
            // The picker uses the same years list as the grid, so archived years are offered only
            // while Show archived is on. Clearing it sets copyFromId to null.
            field.AddComponentParameter(1, "Data", years);
            field.AddComponentParameter(2, "TextFieldName", "Name");
            field.AddComponentParameter(3, "ValueFieldName", "Id");
            field.AddComponentParameter(4, "Value", copyFromId);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnCopyChanged));
            field.AddComponentParameter(6, "InputId", "yearCopyInput");
            field.AddComponentParameter(7, "NullText", "#none - the minimal default chart");
            field.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            field.AddComponentParameter(9, "FilteringMode", DataGridFilteringMode.Contains);
            field.CloseComponent();
        });
    }

    /// <summary>
    /// The region keeps the caller's sequence number apart from the inner ones. The
    /// RenderFragment&lt;object&gt; ignores its context and always renders the given content.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderFormActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", "Create year");
        builder.AddComponentParameter(2, "CssClass", "save-btn");
        builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        // Create is enabled only when no action is running, the form is armed and NameMismatch has
        // nothing to say. CreateAsync checks busy and armed again when it is clicked.
        builder.AddComponentParameter(4, "Enabled", !busy && armed && NameMismatch == null);
        builder.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Primary);
        builder.CloseComponent();

        // After a successful create, armed is false and this hint explains how to re-arm. The hint
        // is hidden while an action runs.
        if (!armed && !busy)
        {
            builder.AddMarkupContent(6, "<span class=\"text-muted small align-self-center\" id=\"yearFormReset\">Type a name or change the dates to define another year.</span>");
        }
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center justify-content-between mb-2");
        builder.AddAttribute(2, "data-vk-skip-autofocus", "true");
        builder.AddMarkupContent(3, "<h6 class=\"mb-0\" id=\"financialYearsListTitle\">Financial years</h6>");
        builder.OpenComponent<DxCheckBox<bool>>(4);
        builder.AddComponentParameter(5, "Checked", showArchived);
        // Toggling the box reloads from the service with the new flag rather than filtering the
        // loaded rows.
        builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, ShowArchivedChanged));
        builder.AddComponentParameter(7, "LabelPosition", LabelPosition.Left);
        builder.AddComponentParameter(8, "CssClass", "show-archived-check");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Show archived")));
        builder.CloseComponent();
        builder.CloseElement();

        // years changes only when a load succeeds. On a failed first load it stays empty, so this
        // message appears next to the error in the form pane.
        if (years.Count == 0)
        {
            builder.AddMarkupContent(10, "<div class=\"alert alert-info py-2\" id=\"noYearsYet\" role=\"status\">No financial year exists yet. Create the first one above - it becomes the current year.</div>");
            return;
        }

        builder.OpenComponent<GridToolbar>(11);
        // The toolbar drives paging; the grid's own pager is hidden below, so the toolbar is the
        // only paging control.
        builder.AddComponentParameter(12, "Paging", (IGridPaging)yearPager);
        builder.CloseComponent();

        builder.OpenComponent<DxGrid>(13);
        builder.AddComponentParameter(14, "TextWrapEnabled", false);
        builder.AddComponentParameter(15, "Data", yearPager.Rows);
        builder.AddComponentParameter(16, "PageSize", yearPager.PageSize);
        builder.AddComponentParameter(17, "CssClass", "grid-fill-height");
        builder.AddComponentParameter(18, "PagerVisible", false);
        builder.AddComponentParameter(19, "FocusedRowEnabled", false);
        builder.AddComponentParameter(20, "ShowFilterRow", false);
        builder.AddComponentParameter(21, "PageIndex", yearPager.PageIndex);
        // Page changes made inside the grid are written back to the pager so the toolbar and the
        // grid stay in step.
        builder.AddComponentParameter(22, "PageIndexChanged", EventCallback.Factory.Create<int>(this, v => yearPager.PageIndex = v));
        builder.AddAttribute(23, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "FieldName", "Name");
        builder.AddComponentParameter(2, "Caption", "Year");
        builder.AddComponentParameter(3, "Width", "90px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(4);
        builder.AddComponentParameter(5, "FieldName", "StartDate");
        builder.AddComponentParameter(6, "Caption", "From");
        builder.AddComponentParameter(7, "Width", "100px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(8);
        builder.AddComponentParameter(9, "FieldName", "EndDate");
        builder.AddComponentParameter(10, "Caption", "To");
        builder.AddComponentParameter(11, "Width", "100px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(12);
        builder.AddComponentParameter(13, "FieldName", "DatabaseName");
        builder.AddComponentParameter(14, "Caption", "Database");
        builder.AddComponentParameter(15, "MinWidth", 150);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(16);
        builder.AddComponentParameter(17, "FieldName", "Status");
        builder.AddComponentParameter(18, "Width", "90px");
        // Through StatusText, archived wins over open or closed in this cell.
        builder.AddAttribute(19, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
            cell => cell.AddContent(0, StatusText((FinancialYear)context.DataItem))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(20);
        builder.AddComponentParameter(21, "FieldName", "IsCurrent");
        builder.AddComponentParameter(22, "Caption", "Current");
        builder.AddComponentParameter(23, "Width", "85px");
        builder.AddAttribute(24, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
            cell => cell.AddContent(0, ((FinancialYear)context.DataItem).IsCurrent ? "Current" : "")));
        builder.CloseComponent();

        // This column has no FieldName because its text comes from the cached info, so sorting is
        // switched off.
        builder.OpenComponent<DxGridDataColumn>(25);
        builder.AddComponentParameter(26, "Caption", "Locked Up To");
        builder.AddComponentParameter(27, "Width", "110px");
        builder.AddComponentParameter(28, "AllowSort", (bool?)false);
        builder.AddAttribute(29, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
            cell => cell.AddContent(0, LockedText((FinancialYear)context.DataItem))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(30);
        builder.AddComponentParameter(31, "Caption", "Actions");
        builder.AddComponentParameter(32, "MinWidth", 260);
        builder.AddComponentParameter(33, "AllowSort", (bool?)false);
        builder.AddAttribute(34, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
            YearActions((FinancialYear)context.DataItem)));
        builder.CloseComponent();
    }

    // An archived year can only come back; the others get the actions their state allows.
    private RenderFragment YearActions(FinancialYear year) => builder =>
    {
        // Each button has its own sequence number, from 2 to 8, so the set can differ between rows
        // without confusing the diff. For example, an open, non-current year that passes the
        // archive check gets Make current, Close year, Lock up to..., Carry balances forward and
        // Archive. A closed current year gets only Reopen, plus Archive if it passes the check.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-1 flex-wrap year-actions");
        if (year.IsArchived)
        {
            ActionButton(builder, 2, "Unarchive", "year-unarchive-btn", () => UnarchiveAsync(year), "Bring this year back into the list");
        }
        else
        {
            if (!year.IsCurrent)
            {
                ActionButton(builder, 3, "Make current", "year-current-btn", () => MakeCurrentAsync(year));
            }
            if (year.IsOpen)
            {
                ActionButton(builder, 4, "Close year", "year-close-btn", () => CloseAsync(year));
                // This button only opens the dialog. The service is called later, from
                // ApplyLockAsync, when Apply is pressed.
                ActionButton(builder, 5, "Lock up to...", "year-lock-btn", () =>
                {
                    OpenLock(year);
                    return Task.CompletedTask;
                });
                ActionButton(builder, 6, "Carry balances forward", "year-carry-btn", () => CarryForwardAsync(year),
                    "Fill this year's opening balances from the previous year's closing balances");
            }
            else
            {
                ActionButton(builder, 7, "Reopen", "year-reopen-btn", () => ReopenAsync(year));
            }
            // Shown whenever the cached verdict for this id is null, in either branch of open or
            // closed above.
            if (CanArchive(year))
            {
                ActionButton(builder, 8, "Archive", "year-archive-btn", () => ArchiveAsync(year),
                    "Hide this closed year and make it read-only - nothing is deleted");
            }
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The click is wrapped in an EventCallback with this component as receiver, so the page
    /// re-renders once the returned task completes. The tooltip title is added only when one is
    /// given.
    /// </summary>
    private void ActionButton(RenderTreeBuilder builder, int sequence, string text, string cssClass, Func<Task> click, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "CssClass", cssClass);
        builder.AddComponentParameter(3, "SizeMode", (SizeMode?)SizeMode.Small);
        builder.AddComponentParameter(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        builder.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(6, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        if (title != null)
        {
            builder.AddComponentParameter(7, "title", title);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderLockContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-1");
        builder.AddMarkupContent(2, "<p class=\"small text-muted\">No voucher or opening balance dated on or before this day can be posted or changed (until the lock is moved or lifted). Leave it empty to lift the lock.</p>");
        // The editor takes a nullable date. Clearing it stores null in lockDate, which
        // ApplyLockAsync passes on to lift the lock. MinDate and MaxDate keep the pick inside the
        // chosen year's span.
        builder.OpenComponent<AppDateEdit<DateTime?>>(3);
        builder.AddComponentParameter(4, "InputId", "yearLockInput");
        builder.AddComponentParameter(5, "MinDate", lockYear?.StartDate);
        builder.AddComponentParameter(6, "MaxDate", lockYear?.EndDate);
        builder.AddComponentParameter(7, "Date", lockDate);
        builder.AddComponentParameter(8, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => lockDate = v));
        builder.AddComponentParameter(9, "DateExpression", (Expression<Func<DateTime?>>)(() => lockDate));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Paging changes made from the toolbar call StateHasChanged through this hook, so the grid
    /// re-renders with the new page.
    /// </summary>
    protected override void OnInitialized() => yearPager.OnChanged = StateHasChanged;

    private void ApplyPageSize(int size)
    {
        yearPager.UseDefaultPageSize(size);
        StateHasChanged();
    }

    /// <summary>
    /// The serial form starts ready to extend: the first field (Name) takes the keyboard once the list has
    /// loaded. .save-btn / .reset-btn are the form's own css classes, not named ids.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The keyboard helper is set up once, on the first render. At that point the list is
        // usually still loading.
        if (firstRender)
        {
            await JS.InvokeVoidAsync("formKeyboard.init", "financialYears", ".save-btn", ".reset-btn");
        }
        // Focus moves to the first field only once, on the first render after loading ends.
        // focusedFirstField stops later renders from pulling focus back.
        if (!isLoading && !focusedFirstField)
        {
            focusedFirstField = true;
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", "financialYears", null);
        }
    }

    private string NewEntryTitle => "New financial year";

    /// <summary>
    /// Clears the error, refills the suggestion from the list as it is loaded, which also re-arms
    /// the form, and puts the cursor in the name field.
    /// </summary>
    private async Task StartNew()
    {
        problem = null;
        SuggestNextYear();
        await JS.InvokeVoidAsync("formKeyboard.focusFirstField", "financialYears", null);
    }
    bool focusedFirstField;

    /// <summary>
    /// A missing feature service and one with Enabled false both count as disabled.
    /// </summary>
    private bool Enabled => Services.GetService<AccountingFeature>() is { Enabled: true };
    /// <summary>
    /// Resolved again on every access rather than stored.
    /// </summary>
    private FinancialYearService YearService => Services.GetRequiredService<FinancialYearService>();

    protected override async Task OnInitializedAsync()
    {
        if (!Enabled) return;
        var state = await Authentication.GetAuthenticationStateAsync();
        // May be null when the identity has no name. It is passed along to the create, close,
        // reopen, lock, carry-forward and archive calls.
        userName = state.User.Identity?.Name;

        var bootstrap = Services.GetService<DefaultYearBootstrap>();
        // Awaited before LoadAsync, so the bootstrap has finished before the list is read.
        if (bootstrap != null) await bootstrap.EnsureAsync();

        await LoadAsync();
        // The suggestion is built after the load so it can follow the latest year. isLoading turns
        // false last, so the focus step in OnAfterRenderAsync runs on a loaded page.
        SuggestNextYear();
        isLoading = false;
    }

    private async Task LoadAsync()
    {
        try
        {
            // If this call throws, years, the pager, infos and archiveProblems all keep their
            // previous contents and only problem changes.
            years = await YearService.ListAsync(showArchived);
            yearPager.Load(years);
            infos = [];
            archiveProblems = [];
            // Two sequential service calls are made for each year. With 5 years, a load is 1 list
            // call plus 10 per-year calls. Each per-year failure is absorbed on its own, so one
            // unreadable year does not stop the others from loading.
            foreach (var year in years)
            {
                try { infos[year.Id] = await YearService.GetInfoAsync(year); }
                catch (Exception) { infos[year.Id] = null; }

                try { archiveProblems[year.Id] = await YearService.ArchiveProblemAsync(year.Id); }
                catch (Exception) { archiveProblems[year.Id] = "unreadable"; }
            }

            // Cleared only after the whole loop has finished. A successful reload after an action
            // therefore leaves no error showing.
            problem = null;
        }
        catch (Exception ex)
        {
            problem = "The list of financial years could not be read: " + ex.GetBaseException().Message;
        }
    }

    // The action buttons are filled from the engine's own verdict, so an ineligible year simply shows no
    // Archive button instead of offering one that would fail.
    private bool CanArchive(FinancialYear year) =>
        archiveProblems.TryGetValue(year.Id, out var p) && p == null;

    /// <summary>
    /// Archived is tested first, so an archived year shows "Archived" whatever its open flag says.
    /// </summary>
    private static string StatusText(FinancialYear year) =>
        year.IsArchived ? "Archived" : year.IsOpen ? "Open" : "Closed";

    /// <summary>
    /// Only the list is reloaded. The form's suggestion is not recomputed, although the copy-source
    /// picker now lists the new set of years.
    /// </summary>
    private async Task ShowArchivedChanged(bool value)
    {
        showArchived = value;
        await LoadAsync();
    }

    // The new-year form opens with the year after the latest one. When there is none yet it starts on
    // 1 April of the running financial year, which in the practice's numbering is "FY2026-27" for 2026.
    private void SuggestNextYear()
    {
        // The latest year by EndDate among the loaded rows, which include archived rows only while
        // Show archived is on. For example, if the latest year ends on 31 Mar 2026, the suggestion
        // is 1 Apr 2026 to 31 Mar 2027, and the chart is copied from that latest year.
        var last = years.OrderByDescending(y => y.EndDate).FirstOrDefault();
        var start = last != null ? last.EndDate.Date.AddDays(1) : suggestedStart();
        newStart = start;
        newEnd = start.AddYears(1).AddDays(-1);
        newName = FinancialYearRules.SuggestName(newStart, newEnd);
        suggestedName = newName;
        // These record what was filled in, so that later edits can tell suggested values apart
        // from typed ones.
        suggestedEnd = newEnd;
        copyFromId = last?.Id;
        // A fresh suggestion always re-arms the form, including after a create.
        armed = true;
        static DateTime suggestedStart()
        {
            var today = DateTime.Today;
            // January to March belong to the year that began the April before. For example, 15 Feb
            // 2026 gives 1 Apr 2025, and 10 May 2026 gives 1 Apr 2026.
            var fyStart = today.Month >= 4 ? today.Year : today.Year - 1;
            return new DateTime(fyStart, 4, 1);
        }
    }

    // Shown under the form: the name and the dates must agree BEFORE Create can be pressed.
    private string? NameMismatch => FinancialYearRules.NameDatesProblem(newName, newStart, newEnd);

    /// <summary>
    /// A typed name counts as the user's own unless it happens to equal suggestedName.
    /// </summary>
    private void OnNameChanged(string value) { newName = value; armed = true; }

    private void OnStartChanged(DateTime value)
    {
        // Both flags are read before newStart changes, because they describe the form as it was
        // before this edit.
        bool datesAreSuggested = newEnd == suggestedEnd;
        bool nameIsSuggested = string.IsNullOrWhiteSpace(newName) || newName == suggestedName;
        newStart = value;

        // The end moves with the start only while it still equals the suggestion. For example,
        // moving the start of 1 Apr 2026 to 31 Mar 2027 to 1 Jan 2026 makes the end 31 Dec 2026.
        // An end the user picked by hand stays where it is.
        if (datesAreSuggested)
        {
            newEnd = value.AddYears(1).AddDays(-1);
            suggestedEnd = newEnd;
        }
        // A blank or untouched name is rebuilt from the start date and the end date as it now
        // stands.
        if (nameIsSuggested)
        {
            newName = FinancialYearRules.SuggestName(newStart, newEnd);
            suggestedName = newName;
        }
        armed = true;
    }

    private void OnEndChanged(DateTime value)
    {
        // Changing the end never moves the start. The name is rebuilt only when it equals
        // suggestedName, so a blank name stays blank here.
        newEnd = value;
        if (newName == suggestedName)
        {
            newName = FinancialYearRules.SuggestName(newStart, newEnd);
            suggestedName = newName;
        }
        armed = true;
    }

    private void OnCopyChanged(int? value) { copyFromId = value; armed = true; }

    /// <summary>
    /// Blank when no info is cached, when the info read failed, or when there is no lock date.
    /// Dates use the culture's short date format.
    /// </summary>
    private string LockedText(FinancialYear year) =>
        infos.TryGetValue(year.Id, out var info) && info?.PostingLockedThrough is { } t ? t.ToString("d") : string.Empty;

    /// <summary>
    /// One action at a time: Create is disabled while one runs, and the error shown is the engine's
    /// FinancialYearException text.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action, string success)
    {
        // busy is set before the action and cleared in finally, whether the action succeeds or
        // fails. The action's own exception text becomes problem: FinancialYearException messages
        // are shown as they are, and anything else shows its base exception message after a
        // prefix.
        busy = true;
        problem = null;
        try
        {
            await action();
            Toast(success, ToastRenderStyle.Success);
            // LoadAsync handles its own errors, so this still returns true when only the reload
            // fails. That reload error is then left in problem.
            await LoadAsync();
            return true;
        }
        catch (FinancialYearException ex)
        {
            problem = ex.Message;
        }
        catch (Exception ex)
        {
            problem = "That did not work: " + ex.GetBaseException().Message;
        }
        finally
        {
            busy = false;
        }
        return false;
    }

    private async Task CreateAsync()
    {
        if (busy || !armed) return;
        // The name is captured before the call so the toast and the later lookup use the text as
        // it was when Create was pressed. A null name is sent as an empty string.
        var name = newName;
        if (await RunAsync(() => YearService.CreateAsync(name ?? string.Empty, newStart, newEnd, copyFromId, userName), $"Financial year {name} created."))
        {
            // After success the name and its suggestion are cleared, but the dates are kept. armed
            // turns false so a second click cannot send the same year again until the user edits
            // something.
            newName = null;
            suggestedName = null;
            // Points the copy source at the year just created by matching the trimmed name against
            // the reloaded list. If no name matches exactly, the earlier choice is kept.
            copyFromId = years.FirstOrDefault(y => y.Name == name?.Trim())?.Id ?? copyFromId;
            armed = false;
        }
    }

    /// <summary>
    /// Runs without a confirmation dialog.
    /// </summary>
    private Task MakeCurrentAsync(FinancialYear year) =>
        RunAsync(() => YearService.SetCurrentAsync(year.Id), $"{year.Name} is now the current financial year.");

    private async Task ArchiveAsync(FinancialYear year)
    {
        var confirmed = await DialogService.ConfirmAsync(new MessageBoxOptions
        {
            Title = "Archive financial year",
            Text = $"Archive {year.Name}? It is hidden from the list and the pickers and becomes read-only. "
                + $"Nothing is deleted - its database ({year.DatabaseName}) stays, and Show archived > Unarchive brings it back.",
            OkButtonText = "Archive year",
            CancelButtonText = "Cancel",
        });
        // Cancel does nothing, and the list is not reloaded.
        if (confirmed)
        {
            await RunAsync(() => YearService.ArchiveAsync(year.Id, userName), $"Financial year {year.Name} archived.");
        }
    }

    /// <summary>
    /// Runs without a confirmation. The button only appears on archived rows, which are listed only
    /// while Show archived is on.
    /// </summary>
    private Task UnarchiveAsync(FinancialYear year) =>
        RunAsync(() => YearService.UnarchiveAsync(year.Id, userName), $"Financial year {year.Name} is back in the list.");

    private async Task CloseAsync(FinancialYear year)
    {
        var confirmed = await DialogService.ConfirmAsync(new MessageBoxOptions
        {
            Title = "Close financial year",
            Text = $"Close {year.Name}? Nothing more can be posted to it or changed in it until it is reopened.",
            OkButtonText = "Close year",
            CancelButtonText = "Cancel",
        });
        if (confirmed)
        {
            await RunAsync(() => YearService.CloseAsync(year.Id, userName), $"{year.Name} is closed.");
        }
    }

    private async Task ReopenAsync(FinancialYear year)
    {
        var confirmed = await DialogService.ConfirmAsync(new MessageBoxOptions
        {
            Title = "Reopen financial year",
            Text = $"Reopen {year.Name}? Entries can then be posted again. Balances already carried forward "
                + "from it into a later year are not updated - carry them forward again afterwards.",
            OkButtonText = "Reopen",
            CancelButtonText = "Cancel",
        });
        if (confirmed)
        {
            await RunAsync(() => YearService.ReopenAsync(year.Id, userName), $"{year.Name} is open again.");
        }
    }

    private async Task CarryForwardAsync(FinancialYear year)
    {
        var confirmed = await DialogService.ConfirmAsync(new MessageBoxOptions
        {
            Title = "Carry balances forward",
            Text = $"Fill the opening balances of {year.Name} from the previous year's closing balances? "
                + "Asset, liability and capital accounts carry their balance; income and expense start at nil "
                + "and their net result goes to the General Fund. Opening balances from an earlier carry-forward are replaced.",
            OkButtonText = "Carry forward",
            CancelButtonText = "Cancel",
        });
        if (confirmed)
        {
            // The action shows its own Info toast with the counts from the result, and RunAsync
            // then adds the success toast. For example: "12 opening balance(s) carried forward -
            // debits 1,234.00, credits 1,234.00." N2 formats with two decimals in the current
            // culture.
            await RunAsync(async () =>
            {
                var result = await YearService.CarryForwardAsync(year.Id, userName);
                Toast($"{result.Accounts} opening balance(s) carried forward - debits {result.Debit:N2}, credits {result.Credit:N2}.", ToastRenderStyle.Info);
            }, $"Balances carried forward into {year.Name}.");
        }
    }

    // The posting lock is VOUCHER DATES, not the fiscal year's dates, so it is set separately from span.
    private void OpenLock(FinancialYear year)
    {
        // The date is pre-filled with the year's current lock from the cached info, or left empty
        // when there is no lock or the info could not be read. Setting lockOpen shows the dialog
        // on the next render.
        lockYear = year;
        lockDate = infos.TryGetValue(year.Id, out var info) ? info?.PostingLockedThrough : null;
        lockOpen = true;
    }

    private async Task ApplyLockAsync()
    {
        // The dialog closes before the call. If no row was chosen, nothing else happens.
        lockOpen = false;
        if (lockYear == null) return;
        // The year and date are copied into locals so that the service call and the message use
        // the values from the moment Apply was pressed. A null date lifts the lock.
        var year = lockYear;
        var date = lockDate;
        await RunAsync(() => YearService.SetPostingLockAsync(year.Id, date, userName),
            date == null ? $"The lock on {year.Name} is lifted." : $"Entries in {year.Name} up to {date:d} are locked.");
    }

    /// <summary>
    /// Every toast from this page gets a close button.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) =>
        ToastService.ShowToast(new ToastOptions { Text = text, RenderStyle = style, ShowCloseButton = true });

    /// <summary>
    /// Private nested attribute. It is applied to this class as
    /// ManageFinancialYears.InteractiveServerRenderMode and sets the page to interactive server
    /// rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
