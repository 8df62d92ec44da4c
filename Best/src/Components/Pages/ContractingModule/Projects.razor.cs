/*
 * Lists, searches, edits, exports and imports contracting projects by supplying the hooks of the
 * generic EntryPage base and building its EntryScreen in code. When the projects load,
 * OnLoadedAsync checks the user's SuperAdmin role, fetches the customer lookup and attaches each
 * project's stage progress. Opening a project triggers a separate load of its purchase bills,
 * expenses and receipts, which render in panels under the form beside the stages and profit
 * panels. Stage changes bump stagesVersion and reload, so the progress figures and the profit
 * panel follow. The import matches each row's customer and project, and on any problem rejects the
 * row with every problem joined into one message.
 */
using System.Linq.Expressions;
using Contracting.Data;
using Contracting.Models;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Best.Data;
using Best.Host;
using DevExpress.Blazor;
using DevExpress.Blazor.Grid;
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule;

/// Project records — a Construction, Interior or Exterior job for a customer.
[Authorize(Policy = "PageAccess")]
[Route("/contracting/projects")]
[NoPrerenderRenderMode]
public class Projects : EntryPage<Project, ContractingDbContext>
{
    /// <summary>
    /// Lookup for the Customer box, filled by OnLoadedAsync with active customers plus inactive
    /// ones that still have projects, so an older project's customer can still be shown.
    /// </summary>
    private List<Customer> customers = new();

    /// <summary>
    /// Used only by OnLoadedAsync, to read the user's roles once per load into isSuperAdmin.
    /// </summary>
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    // Whether the user is a super admin, who alone may see the rate.
    private bool isSuperAdmin;

    // The progress of each project (percent complete over its stages).
    private Dictionary<int, decimal> progress = new();

    // Bumped on every stage change, so the profit panel refreshes against the current stages.
    private int stagesVersion;

    // The express-proposal converter's dialog.
    private bool convertVisible;

    // The required fields and the inputs that show their errors.
    private static readonly (string, string)[] ValidatedFields =
    {
        ("CustomerId", "#projectCustomerInput"),
        ("Name", "#projectNameInput"),
        ("Category", "#projectCategoryInput")
    };

    // Carries the page (and the project under edit) through the related records' add buttons.
    private string BackQuery =>
        $"&returnUrl={Uri.EscapeDataString($"/contracting/projects?open={Uri.EscapeDataString(Entity.SerialNumber ?? string.Empty)}")}&returnCaption=Projects";

    /// <summary>
    /// These four overrides give the base page its sequence key, serial prefix, singular label and
    /// the text shown for a project.
    /// </summary>
    protected override string SequenceKey => "Project";
    protected override string SerialPrefix => "P";
    protected override string EntityLabel => "project";
    protected override string DisplayName(Project entity) => entity.Name;

    /// <summary>
    /// Escapes the LIKE wildcards before wrapping the text in %, so typed characters match
    /// literally. For example 50%_off becomes %50[%][_]off%. The [ replacement must run first, or
    /// the brackets added for % and _ would themselves be escaped again.
    /// </summary>
    protected override IQueryable<Project> ApplySearch(IQueryable<Project> query, string text)
    {
        var pattern = $"%{text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")}%";
        return query.Where(p =>
            EF.Functions.Like(p.SerialNumber, pattern) ||
            EF.Functions.Like(p.Name, pattern) ||
            EF.Functions.Like(p.SiteAddress, pattern) ||
            EF.Functions.Like(p.Customer.Name, pattern));
    }

    /// <summary>
    /// Customer is included because the grid's Customer.Name column, the search and the export all
    /// read it. Newest projects come first, and Id breaks ties between equal creation times.
    /// </summary>
    protected override IQueryable<Project> Query(ContractingDbContext context) =>
        context.Projects.Include(p => p.Customer)
            .OrderByDescending(p => p.CreatedUtc).ThenByDescending(p => p.Id);

    // The columns of the exported list; the rate is left empty for anyone but super admins.
    protected override IReadOnlyList<ExportColumn> ExportColumns => new[]
    {
        Col("Serial No", e => e.SerialNumber),
        Col("Project", e => e.Name),
        Col("Customer", e => e.Customer?.Name),
        Col("Customer No", e => e.Customer?.SerialNumber),
        Col("Category", e => e.Category),
        Col("Status", e => EnumOption<ProjectStatus>.Label(e.Status)),
        Col("Start", e => e.ExpectedStartDate),
        Col("Progress %", e => e.OverallPercent),
        Col("Site", e => e.SiteAddress),
        Col("Duration", e => e.DurationValue),
        Col("Duration Unit", e => e.DurationUnit),
        Col("Cost Per Sq Ft", e => isSuperAdmin ? e.CostPerSquareFoot : null),
        Col("Area Sq Ft", e => e.AreaSquareFeet),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    };

    // The page's related records — bills, expenses and receipts against the project.
    private List<PurchaseBill> projectBills = new();
    /// <summary>
    /// Filled by LoadProjectHistoryAsync for the project under edit and read only by
    /// BuildProjectPanels.
    /// </summary>
    private List<ProjectExpense> projectExpenses = new();
    private List<Receipt> projectReceipts = new();

    /// <summary>
    /// The load is started but not awaited, so the form opens at once and the three panels fill in
    /// when the queries finish.
    /// </summary>
    protected override void OnEntityLoaded() =>
        _ = LoadProjectHistoryAsync(Entity.Id);

    /// <summary>
    /// Uses its own context from the factory, separate from the base page's load, and disposes it
    /// at the end. Each list is read without tracking, since it is only displayed, and is sorted
    /// newest date first with Id as the tie-break.
    /// </summary>
    private async Task LoadProjectHistoryAsync(int projectId)
    {
        await using var context = await DbFactory.CreateDbContextAsync();

        // Supplier is included for the panel's Supplier.Name column.
        projectBills = await context.PurchaseBills.AsNoTracking()
            .Where(b => b.ProjectId == projectId)
            .Include(b => b.Supplier)
            .OrderByDescending(b => b.BillDate)
            .ThenByDescending(b => b.Id)
            .ToListAsync();
        projectExpenses = await context.ProjectExpenses.AsNoTracking()
            .Where(e => e.ProjectId == projectId)
            .OrderByDescending(e => e.ExpenseDate)
            .ThenByDescending(e => e.Id)
            .ToListAsync();
        // Invoice is included for the panel's Invoice.SerialNumber column.
        projectReceipts = await context.Receipts.AsNoTracking()
            .Where(r => r.ProjectId == projectId)
            .Include(r => r.Invoice)
            .OrderByDescending(r => r.ReceiptDate)
            .ThenByDescending(r => r.Id)
            .ToListAsync();

        // The method runs outside Blazor's event handling, so this call is what makes the filled
        // panels render.
        StateHasChanged();
    }

    protected override async Task OnLoadedAsync(ContractingDbContext context)
    {
        // Read again on every load, so a role change takes effect at the next reload. It hides the
        // rate in the export and the estimated total on the form.
        isSuperAdmin = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User.IsInRole("SuperAdmin");
        customers = await context.Customers.AsNoTracking()
            .Where(c => c.IsActive || c.Projects.Any())
            .OrderBy(c => c.Id)
            .ToListAsync();

        // Each project's progress, for the grid and the form.
        progress = await StageService.OverallPercentsAsync(context, Items.Select(p => p.Id));
        foreach (var project in Items)
        {
            // A project with no entry gets null, which the grid shows as "-" and the export leaves
            // empty.
            project.OverallPercent = progress.TryGetValue(project.Id, out var p) ? p : null;
        }
    }

    // Re-read the project's stages, and so its actual, and raise the form's summary to match.
    private async Task OnStagesChangedAsync()
    {
        // Bumped before the reload so the render that follows hands ProjectProfitPanel a new
        // Version.
        stagesVersion++;
        await ReloadAsync();
    }

    // A converted express proposal returns the new project and work order serials.
    private async Task OnExpressConvertedAsync(ExpressConversionResult result)
    {
        // The reload comes first, so the newly created project is among Items before
        // OnSerialEntered opens it by its serial.
        await ReloadAsync();
        await OnSerialEntered(result.ProjectSerial);
    }

    // Data Entry imports, but as a proposal - on hold for someone to correct and confirm.
    public override bool SupportsImport => true;

    /// <summary>
    /// Every imported row is put On Hold, and true is returned to hold it.
    /// </summary>
    protected override bool HoldImportedRow(Project entity)
    {
        entity.Status = ProjectStatus.OnHold;
        return true;
    }

    /// <summary>
    /// The same On Hold status marks a row as held, so a held project leaves that state only when
    /// its status is changed and saved.
    /// </summary>
    protected override bool IsImportHeld(Project entity) => entity.Status == ProjectStatus.OnHold;

    protected override string ImportHeldAdvice =>
        "Added on hold: open it, correct it, set its status and save.";

    /// <summary>
    /// Reads each CSV row into a new or existing project. Rows with an unknown customer are
    /// skipped. Rows with any parse or validation problem are rejected with all of their messages.
    /// The rest are added or updated, and a single save follows the loop.
    /// </summary>
    protected override async Task<ImportOutcome> ImportRowsAsync(ContractingDbContext context, CsvTable table)
    {
        // Has accepts any of the listed header aliases, so a file with only "name" and
        // "customerno" passes this check.
        if (!table.Has("project", "projectname", "name") ||
            !table.Has("customer", "customername", "customerno", "customerserial"))
        {
            throw new InvalidOperationException("The file must have Project and Customer columns.");
        }

        // The loop records the result of each row here, and it is returned after the save.
        var outcome = new ImportOutcome();
        // The whole customer and project tables are read once, and each row is matched in memory
        // against them.
        var customers = await context.Customers.AsNoTracking().ToListAsync();
        // Unlike the customers, the projects are read without AsNoTracking, so changes made below
        // to a matched project can be written by the final save.
        var projects = await context.Projects.ToListAsync();

        foreach (var (rowNumber, row) in table.Rows)
        {
            // A missing project name becomes an empty string rather than null, which leaves the
            // later validation to report it.
            var name = table.Get(row, "project", "projectname", "name") ?? string.Empty;

            // The customer is named by serial number or name.
            var customerKey = table.Get(row, "customerno", "customerserial") is { Length: > 0 } no
                ? no
                : table.Get(row, "customer", "customername");
            // The key is tried first as a serial and then as a name, both ignoring case.
            var customer = customers.FirstOrDefault(c => string.Equals(c.SerialNumber, customerKey, StringComparison.OrdinalIgnoreCase))
                ?? customers.FirstOrDefault(c => string.Equals(c.Name, customerKey, StringComparison.OrdinalIgnoreCase));
            if (customer is null)
            {
                // A skipped row is not handed to RejectImportRowAsync, so nothing is recorded for
                // it beyond this message.
                outcome.Skip(rowNumber, $"customer \"{customerKey}\" does not exist - import or add the customer first.");
                continue;
            }

            // An existing project is found by serial when the row gives one. Otherwise it is found
            // by the same customer together with the same name, ignoring case. So "villa" for a
            // customer who already has "Villa" updates that project instead of adding a second
            // one.
            var serial = table.Get(row, "serialno", "serial", "projectno");
            var existing = projects.FirstOrDefault(p =>
                              !string.IsNullOrEmpty(serial) && string.Equals(p.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                          ?? projects.FirstOrDefault(p => p.CustomerId == customer.Id &&
                                                          string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            var isNew = existing is null;
            var entity = existing ?? new Project();
            // The customer and name are set before any checks, so a rejected row is still passed
            // with these values to RejectImportRowAsync.
            entity.CustomerId = customer.Id;
            entity.Name = name;

            var problems = new List<string>();

            // Category, status.
            if (table.Get(row, "category") is { Length: > 0 } category)
            {
                // Spaces are removed and case is ignored. Enum.TryParse also accepts numeric
                // strings such as "7", which IsDefined then turns away unless 7 is a declared
                // category.
                if (!Enum.TryParse(category.Replace(" ", string.Empty), true, out ProjectCategory parsedCategory) ||
                    !Enum.IsDefined(parsedCategory))
                {
                    problems.Add($"unknown category \"{category}\" (use Construction, Interior or Exterior).");
                }

                // The parsed value is assigned even when parsing failed. The non-empty problems
                // list still rejects the row further down.
                entity.Category = parsedCategory;
            }

            // A row without a category column, or one whose category is still None, defaults to
            // Construction.
            if (entity.Category == ProjectCategory.None)
            {
                entity.Category = ProjectCategory.Construction;
            }

            if (table.Get(row, "status") is { Length: > 0 } status)
            {
                // Removing spaces lets "On Hold" parse as OnHold, and case is ignored.
                if (!Enum.TryParse(status.Replace(" ", string.Empty), true, out ProjectStatus parsedStatus))
                {
                    problems.Add($"unknown status \"{status}\" (use Active, On Hold, Completed or Cancelled).");
                }

                entity.Status = parsedStatus;
            }

            // The rest, where present.
            if (table.Get(row, "site", "siteaddress") is { } site)
            {
                // Blank values are stored as null, and other values are trimmed.
                entity.SiteAddress = string.IsNullOrWhiteSpace(site) ? null : site.Trim();
            }

            if (table.Get(row, "start", "expectedstart", "expectedstartdate") is { Length: > 0 } start)
            {
                if (!CsvValues.TryParseDate(start, out var parsedStart))
                {
                    problems.Add($"the start date \"{start}\" is not a date.");
                }

                // Only the date part is kept, and any time of day is dropped.
                entity.ExpectedStartDate = parsedStart.Date;
            }

            if (table.Get(row, "duration", "durationvalue") is { Length: > 0 } duration)
            {
                // Negative numbers are rejected alongside text that is not a whole number.
                if (!int.TryParse(duration, out var parsedDuration) || parsedDuration < 0)
                {
                    problems.Add($"the duration \"{duration}\" is not a whole number.");
                }

                entity.DurationValue = parsedDuration;
            }

            if (table.Get(row, "durationunit", "unit") is { Length: > 0 } durationUnit)
            {
                // Unlike category and status, spaces are not removed here. Case is still ignored.
                if (!Enum.TryParse(durationUnit, true, out ProjectDurationUnit parsedUnit))
                {
                    problems.Add($"unknown duration unit \"{durationUnit}\" (use Days, Months or Years).");
                }

                entity.DurationUnit = parsedUnit;
            }

            // Accepts three header spellings, "rate" among them.
            if (table.Get(row, "costpersqft", "costpersquarefoot", "rate") is { Length: > 0 } rate)
            {
                if (!CsvValues.TryParseDecimal(rate, out var parsedRate))
                {
                    problems.Add($"the cost per sq. ft. \"{rate}\" is not a number.");
                }

                entity.CostPerSquareFoot = parsedRate;
            }

            if (table.Get(row, "areasqft", "areasquarefeet", "area") is { Length: > 0 } area)
            {
                if (!CsvValues.TryParseDecimal(area, out var parsedArea))
                {
                    problems.Add($"the area \"{area}\" is not a number.");
                }

                entity.AreaSquareFeet = parsedArea;
            }

            // Runs the entity's own validation after the column parsing and adds only its first
            // error.
            var validationFailure = CsvValues.FirstValidationError(entity);
            if (validationFailure is not null)
            {
                problems.Add(validationFailure);
            }

            // All of a row's problems are joined with spaces, so one rejection reports everything
            // wrong with it at once.
            if (problems.Count > 0)
            {
                await RejectImportRowAsync(context, outcome, rowNumber, string.Join(" ", problems), entity, serial);
                continue;
            }

            if (isNew)
            {
                await AddImportedRowAsync(context, outcome, rowNumber, entity, serial);
            }
            else
            {
                // Only updated rows get a new UpdatedUtc here. New rows are handled entirely by
                // AddImportedRowAsync, serial included.
                entity.UpdatedUtc = DateTime.UtcNow;
                ImportRowUpdated(outcome, entity);
            }
        }

        // One save after the loop writes the added rows and the changes to tracked existing
        // projects together.
        await SaveImportAsync(context);
        return outcome;
    }

    /// <summary>
    /// Copies the stored scalar fields only. The Customer navigation and the computed
    /// OverallPercent are not carried over to the copy.
    /// </summary>
    protected override Project Clone(Project source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        UpdatedUtc = source.UpdatedUtc,
        CustomerId = source.CustomerId,
        Name = source.Name,
        Category = source.Category,
        SiteAddress = source.SiteAddress,
        CostPerSquareFoot = source.CostPerSquareFoot,
        AreaSquareFeet = source.AreaSquareFeet,
        ExpectedStartDate = source.ExpectedStartDate,
        DurationValue = source.DurationValue,
        DurationUnit = source.DurationUnit,
        Status = source.Status,
        CreatedDate = source.CreatedDate
    };

    /// <summary>
    /// Joins the user-editable fields with "|", and string.Join writes nulls as empty text. Two
    /// projects give equal strings exactly when these fields match, whatever their Id, serial or
    /// timestamps. For example customer 3, "Villa", Interior with no site gives a string starting
    /// "3|Villa|Interior||".
    /// </summary>
    protected override string Fingerprint(Project e) => string.Join("|",
        e.CustomerId, e.Name, e.Category, e.SiteAddress, e.CostPerSquareFoot,
        e.AreaSquareFeet, e.ExpectedStartDate, e.DurationValue, e.DurationUnit, e.Status);

    // The entry screen: the form, the grid, the converter button and its dialog.
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match each parameter across
        // renders.
        builder.OpenComponent<EntryScreen>(0);
        builder.AddComponentParameter(1, "Title", "Projects");
        // The page passes itself as IEntryScreen, which is how EntryScreen reaches the base page's
        // members.
        builder.AddComponentParameter(2, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(3, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(4, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(5, "Columns", (RenderFragment)BuildGridColumns);
        builder.AddComponentParameter(6, "ExtraActions", (RenderFragment)BuildExtraActions);
        builder.CloseComponent();

        // The converter dialog sits outside EntryScreen and is always in the tree. convertVisible
        // alone controls whether it shows.
        builder.OpenComponent<ConvertExpressProposal>(7);
        builder.AddComponentParameter(8, "OnConverted", EventCallback.Factory.Create<ExpressConversionResult>(this, OnExpressConvertedAsync));
        builder.AddComponentParameter(9, "Visible", convertVisible);
        // Writing the value back when the dialog closes itself keeps convertVisible in step, so
        // the button can open it again.
        builder.AddComponentParameter(10, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { convertVisible = value; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The panels follow the form only while IsEditing, because each panel is keyed by Entity.Id.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        if (IsEditing)
        {
            // The region gives the panels their own run of sequence numbers, so their 0 to 29
            // cannot clash with the numbers used here.
            builder.OpenRegion(4);
            BuildProjectPanels(builder);
            builder.CloseRegion();
        }
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        FormItem(builder, 0, "Serial No", 4, content =>
        {
            content.OpenComponent<DxTextBox>(0);
            // SerialInputId comes from the base page. The hint says typing a serial and pressing
            // Enter opens that project.
            content.AddComponentParameter(1, "InputId", SerialInputId);
            content.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
            content.AddComponentParameter(3, "Text", Entity.SerialNumber);
            content.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => { Entity.SerialNumber = value; }));
            content.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            content.CloseComponent();
        });

        FormItem(builder, 1, "Customer", 8, content =>
        {
            content.OpenComponent<LookupComboBox<Customer>>(0);
            content.AddComponentParameter(1, "Data", (IEnumerable<Customer>)customers);
            content.AddComponentParameter(2, "InputId", "projectCustomerInput");
            content.AddComponentParameter(3, "NullText", "#pick the customer - or + to add one");
            content.AddComponentParameter(4, "ItemLabel", "customer");
            // After a quick add saves a customer, ReloadLookupsAsync refreshes the list, so the
            // new customer can be picked.
            content.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            content.AddComponentParameter(6, "Value", Entity.CustomerId);
            content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { Entity.CustomerId = value; }));
            content.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.CustomerId));
            // The combo hands in a saved callback, and CustomerQuickAdd calls it as its OnSaved
            // event.
            content.AddComponentParameter(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => quickAdd =>
            {
                quickAdd.OpenComponent<CustomerQuickAdd>(0);
                quickAdd.AddComponentParameter(1, "OnSaved", saved);
                quickAdd.CloseComponent();
            }));
            content.CloseComponent();
            // ValidationFor uses sequences 10 and 11, which is why nothing else in this fragment
            // uses 11.
            ValidationFor(content, 10, () => Entity.CustomerId);
        });

        FormItem(builder, 2, "Project Name", 8, content =>
        {
            content.OpenComponent<DxTextBox>(0);
            content.AddComponentParameter(1, "InputId", "projectNameInput");
            content.AddComponentParameter(2, "CssClass", "required-field");
            content.AddComponentParameter(3, "NullText", "#what the job is called");
            content.AddComponentParameter(4, "Text", Entity.Name);
            content.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => { Entity.Name = value; }));
            content.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
            content.CloseComponent();
            // Ties the required-name error under the name box, matching the ValidatedFields entry
            // for #projectNameInput.
            ValidationFor(content, 7, () => Entity.Name);
        });

        FormItem(builder, 3, "Category", 4, content =>
        {
            content.OpenComponent<EnumComboBox<ProjectCategory>>(0);
            content.AddComponentParameter(1, "InputId", "projectCategoryInput");
            content.AddComponentParameter(2, "CssClass", "required-field");
            content.AddComponentParameter(3, "NullText", "#construction, interior or exterior");
            content.AddComponentParameter(4, "Value", Entity.Category);
            content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<ProjectCategory>(this, value => { Entity.Category = value; }));
            content.AddComponentParameter(6, "ValueExpression", (Expression<Func<ProjectCategory>>)(() => Entity.Category));
            content.CloseComponent();
            // Shows the category's validation message, which pairs with the #projectCategoryInput
            // entry in ValidatedFields.
            ValidationFor(content, 7, () => Entity.Category);
        });

        FormItem(builder, 4, "Site Address", 12, content =>
        {
            content.OpenComponent<DxMemo>(0);
            content.AddComponentParameter(1, "InputId", "projectSiteAddressInput");
            content.AddComponentParameter(2, "Rows", 2);
            content.AddComponentParameter(3, "NullText", "#where the work is - orders deliver here");
            content.AddComponentParameter(4, "Text", Entity.SiteAddress);
            content.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => { Entity.SiteAddress = value; }));
            content.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.SiteAddress));
            content.CloseComponent();
        });

        FormItem(builder, 5, "Expected Start", 4, content =>
        {
            content.OpenComponent<AppDateEdit<DateTime>>(0);
            content.AddComponentParameter(1, "InputId", "projectStartInput");
            content.AddComponentParameter(2, "Date", Entity.ExpectedStartDate);
            content.AddComponentParameter(3, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => { Entity.ExpectedStartDate = value; }));
            content.AddComponentParameter(4, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.ExpectedStartDate));
            content.CloseComponent();
        });

        FormItem(builder, 6, "Duration", 4, content =>
        {
            // Limited to 0 to 1000 in the form, while the import only rejects negative durations.
            content.OpenComponent<DxSpinEdit<int>>(0);
            content.AddComponentParameter(1, "ShowSpinButtons", false);
            content.AddComponentParameter(2, "MinValue", 0);
            content.AddComponentParameter(3, "MaxValue", 1000);
            content.AddComponentParameter(4, "InputId", "projectDurationInput");
            content.AddComponentParameter(5, "Value", Entity.DurationValue);
            content.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { Entity.DurationValue = value; }));
            content.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.DurationValue));
            content.CloseComponent();
        });

        FormItem(builder, 7, "Unit", 4, content =>
        {
            content.OpenComponent<EnumComboBox<ProjectDurationUnit>>(0);
            content.AddComponentParameter(1, "Value", Entity.DurationUnit);
            content.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<ProjectDurationUnit>(this, value => { Entity.DurationUnit = value; }));
            content.AddComponentParameter(3, "ValueExpression", (Expression<Func<ProjectDurationUnit>>)(() => Entity.DurationUnit));
            content.CloseComponent();
        });

        FormItem(builder, 8, "Status", 4, content =>
        {
            content.OpenComponent<EnumComboBox<ProjectStatus>>(0);
            content.AddComponentParameter(1, "InputId", "projectStatusInput");
            content.AddComponentParameter(2, "Value", Entity.Status);
            content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<ProjectStatus>(this, value => { Entity.Status = value; }));
            content.AddComponentParameter(4, "ValueExpression", (Expression<Func<ProjectStatus>>)(() => Entity.Status));
            content.CloseComponent();
        });

        // The project's progress, once it has stages.
        if (IsEditing && progress.TryGetValue(Entity.Id, out var overallPercent))
        {
            FormItem(builder, 9, "Progress", 4, content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "form-control-plaintext fw-semibold");
                content.AddAttribute(2, "id", "projectProgressText");
                // Format "0.#" keeps at most one decimal, so 62.5 shows as 62.5 and 40.0 shows as
                // 40.
                content.AddContent(3, overallPercent.ToString("0.#"));
                content.AddContent(4, "% complete");
                content.CloseElement();
            });
        }

        // The rate is for super admins only.
        builder.OpenComponent<AuthorizeView>(10);
        builder.AddComponentParameter(11, "Roles", "SuperAdmin");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment<AuthenticationState>)(_ => rate =>
            FormItem(rate, 0, "Cost / sq. ft.", 4, content =>
                AmountEditor(content, Entity.CostPerSquareFoot, value => Entity.CostPerSquareFoot = value, () => Entity.CostPerSquareFoot))));
        builder.CloseComponent();

        // Area is open to every user, unlike the rate above it.
        FormItem(builder, 13, "Area (sq. ft.)", 4, content =>
            AmountEditor(content, Entity.AreaSquareFeet, value => Entity.AreaSquareFeet = value, () => Entity.AreaSquareFeet));

        // The estimate, for super admins only, needs both a rate and an area above zero. For example 1,850 per sq. ft.
        // over 1,200 sq. ft. shows 2,220,000 in Indian currency format.
        if (isSuperAdmin && Entity.CostPerSquareFoot > 0 && Entity.AreaSquareFeet > 0)
        {
            // A null rate or area makes the comparison above false, so both .Value reads here have
            // a value.
            FormItem(builder, 14, "Estimated Total", 4, content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "form-control-plaintext fw-semibold");
                content.AddContent(2, IndianCurrency.FormatWithSymbol(Entity.CostPerSquareFoot.Value * Entity.AreaSquareFeet.Value));
                content.CloseElement();
            });
        }
    }

    // The stages, the profit and the bills, expenses and receipts of the project under edit.
    private void BuildProjectPanels(RenderTreeBuilder builder)
    {
        // Stage edits call OnStagesChangedAsync, which reloads the progress and bumps the version
        // passed to the profit panel.
        builder.OpenComponent<ProjectStagesPanel>(0);
        builder.AddComponentParameter(1, "ProjectId", Entity.Id);
        builder.AddComponentParameter(2, "OnChanged", EventCallback.Factory.Create(this, OnStagesChangedAsync));
        builder.CloseComponent();

        builder.OpenComponent<ProjectProfitPanel>(3);
        builder.AddComponentParameter(4, "ProjectId", Entity.Id);
        // A new Version value after a stage change is what gives the profit panel new parameters
        // to refresh on.
        builder.AddComponentParameter(5, "Version", stagesVersion);
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<PurchaseBill>>(6);
        builder.AddComponentParameter(7, "Title", "Purchase Bills");
        // BackQuery escapes the serial and then the whole return URL. A serial "A B" yields
        // returnUrl=%2Fcontracting%2Fprojects%3Fopen%3DA%2520B, which decodes once to the URL that
        // reopens this project.
        builder.AddComponentParameter(8, "AddHref", $"/contracting/purchase-bills?projectId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(9, "AddTitle", "Add a purchase bill for this project");
        // The list is passed as it stands. It stays empty until LoadProjectHistoryAsync fills it
        // and re-renders.
        builder.AddComponentParameter(10, "Items", (IReadOnlyList<PurchaseBill>)projectBills);
        builder.AddComponentParameter(11, "DateSelector", new Func<PurchaseBill, DateTime>(b => b.BillDate));
        builder.AddComponentParameter(12, "AmountSelector", new Func<PurchaseBill, decimal>(b => b.Amount));
        builder.AddComponentParameter(13, "Columns", (RenderFragment)(columns =>
        {
            // Field names are paths on the row, so Supplier.Name relies on the Include in
            // LoadProjectHistoryAsync.
            Column<DateColumn>(columns, 0, "BillDate", "Date");
            Column<DxGridDataColumn>(columns, 1, "BillNumber", "Bill No", "110px");
            Column<DxGridDataColumn>(columns, 2, "Supplier.Name", "Supplier", minWidth: 140);
            Column<AmountColumn>(columns, 3, "Amount", "Amount", "110px");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<ProjectExpense>>(14);
        builder.AddComponentParameter(15, "Title", "Paid Expenses");
        builder.AddComponentParameter(16, "AddHref", $"/contracting/expenses?projectId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(17, "AddTitle", "Add an expense for this project");
        builder.AddComponentParameter(18, "Items", (IReadOnlyList<ProjectExpense>)projectExpenses);
        builder.AddComponentParameter(19, "DateSelector", new Func<ProjectExpense, DateTime>(e => e.ExpenseDate));
        builder.AddComponentParameter(20, "AmountSelector", new Func<ProjectExpense, decimal>(e => e.Amount));
        builder.AddComponentParameter(21, "Columns", (RenderFragment)(columns =>
        {
            Column<DateColumn>(columns, 0, "ExpenseDate", "Date");
            Column<EnumColumn<ExpenseCategory>>(columns, 1, "Category", width: "110px");
            Column<DxGridDataColumn>(columns, 2, "Description", minWidth: 140);
            Column<DxGridDataColumn>(columns, 3, "PaidTo", "Paid To", minWidth: 120);
            Column<AmountColumn>(columns, 4, "Amount", width: "110px");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<Receipt>>(22);
        builder.AddComponentParameter(23, "Title", "Receipts");
        builder.AddComponentParameter(24, "AddHref", $"/contracting/receipts?projectId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(25, "AddTitle", "Record a receipt for this project");
        builder.AddComponentParameter(26, "Items", (IReadOnlyList<Receipt>)projectReceipts);
        builder.AddComponentParameter(27, "DateSelector", new Func<Receipt, DateTime>(r => r.ReceiptDate));
        builder.AddComponentParameter(28, "AmountSelector", new Func<Receipt, decimal>(r => r.Amount));
        builder.AddComponentParameter(29, "Columns", (RenderFragment)(columns =>
        {
            Column<DateColumn>(columns, 0, "ReceiptDate", "Date");
            Column<DxGridDataColumn>(columns, 1, "SerialNumber", "Receipt No", "110px");
            // Reads the invoice through the Include of Invoice in the receipts query.
            Column<DxGridDataColumn>(columns, 2, "Invoice.SerialNumber", "Invoice", "100px");
            Column<DxGridDataColumn>(columns, 3, "Remarks", "Towards", minWidth: 140);
            Column<AmountColumn>(columns, 4, "Amount", width: "110px");
        }));
        builder.CloseComponent();
    }

    // The list of projects.
    private void BuildGridColumns(RenderTreeBuilder builder)
    {
        // Customer.Name in these columns relies on the Include in Query.
        Column<DxGridDataColumn>(builder, 0, "SerialNumber", "Serial No", "110px");
        Column<DxGridDataColumn>(builder, 1, "Name", "Project", minWidth: 160);
        Column<DxGridDataColumn>(builder, 2, "Customer.Name", "Customer", minWidth: 140);
        Column<DxGridDataColumn>(builder, 3, "Category", width: "120px");
        Column<EnumColumn<ProjectStatus>>(builder, 4, "Status", width: "110px");
        Column<DateColumn>(builder, 5, "ExpectedStartDate", "Start", "110px");

        builder.OpenComponent<DxGridDataColumn>(6);
        builder.AddComponentParameter(7, "FieldName", "OverallPercent");
        builder.AddComponentParameter(8, "Caption", "Progress");
        builder.AddComponentParameter(9, "Width", "100px");
        builder.AddComponentParameter(10, "TextAlignment", GridTextAlignment.Right);
        // OverallPercent is null for projects without stages, and those cells show "-". Others use
        // the same one-decimal format as the form, for example 62.5%.
        builder.AddComponentParameter(11, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((Project)context.DataItem).OverallPercent is decimal percent ? percent.ToString("0.#") + "%" : "-")));
        builder.CloseComponent();

        Column<DxGridDataColumn>(builder, 12, "SiteAddress", "Site", minWidth: 160);

        // AuditColumns supplies its own columns and takes no parameters here.
        builder.OpenComponent<AuditColumns>(13);
        builder.CloseComponent();
    }

    private void BuildExtraActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", "Convert express proposal");
        builder.AddComponentParameter(2, "CssClass", "convert-express-open-btn ms-auto");
        // Only opens the dialog. Closing it is handled by the VisibleChanged callback in
        // BuildRenderTree.
        builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { convertVisible = true; }));
        builder.AddComponentParameter(4, "RenderStyle", ButtonRenderStyle.Info);
        builder.AddComponentParameter(5, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        builder.AddComponentParameter(6, "title", "Turn an express estimate into a customer and a project");
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps each item in a region, so callers can number items 0, 1, 2 without caring about the
    /// five frames inside. DxFormLayoutItem's ChildContent takes a context argument, which is
    /// ignored.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses sequence and sequence + 1, so callers must leave the next number free.
    /// </summary>
    private static void ValidationFor<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    // An amount box: two decimals, no spin buttons, empty when not set.
    private void AmountEditor(RenderTreeBuilder builder, decimal? value, Action<decimal?> setValue, Expression<Func<decimal?>> field)
    {
        builder.OpenComponent<DxSpinEdit<decimal?>>(0);
        builder.AddComponentParameter(1, "ShowSpinButtons", false);
        builder.AddComponentParameter(2, "MinValue", (decimal?)0m);
        builder.AddComponentParameter(3, "MaxValue", (decimal?)9999999999999m);
        builder.AddComponentParameter(4, "DisplayFormat", "N2");
        builder.AddComponentParameter(5, "NullText", "#not set");
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// Caption, width and minimum width are added only when given, and each keeps a fixed sequence
    /// number whether or not the ones before it are present. For example
    /// Column&lt;DateColumn&gt;(b, 5, "ExpectedStartDate", "Start", "110px") sets the field,
    /// caption and width but no MinWidth.
    /// </summary>
    private static void Column<TColumn>(RenderTreeBuilder builder, int sequence, string fieldName,
        string? caption = null, string? width = null, int? minWidth = null) where TColumn : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TColumn>(0);
        builder.AddComponentParameter(1, "FieldName", fieldName);
        if (caption is not null)
        {
            builder.AddComponentParameter(2, "Caption", caption);
        }

        if (width is not null)
        {
            builder.AddComponentParameter(3, "Width", width);
        }

        if (minWidth is not null)
        {
            builder.AddComponentParameter(4, "MinWidth", minWidth.Value);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    // Runs the page interactively, without prerendering.
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Read through the NoPrerenderRenderMode attribute on the page, which makes the page start
        /// interactive without a prerendered first pass.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
