/*
 * A Blazor page that lists trainees as tiles and edits one trainee at a time, with its render tree
 * built by hand through RenderTreeBuilder instead of Razor markup. OnLoadedAsync fills the pick
 * lists from the database, and the field builders bind each picker to a property of Entity through
 * value, change-callback and expression triples. Once an existing trainee is loaded,
 * OnEntityLoaded starts LoadRelatedAsync without awaiting it, and that method redraws the form
 * when the plans, reports and promotions arrive. Before a save, ValidateBeforeSaveAsync rejects
 * equal positions and a second enrollment of one employee. The remaining overrides give the base
 * page its list query, search filter, working copy, change fingerprint and export columns.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Trainees. Employees enrolled on a development track - each shows as a tile on
/// development, with a development plan, progress reports and promotions, plus the
/// people who look after them: supervisor, coach, L&amp;D officer and HR development.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/trainees")]
[Trainees.InteractiveNoPrerender]
public class Trainees : DevelopmentEntryPage<Trainee>
{
    /// <summary>
    /// Pick lists, all refilled by OnLoadedAsync. employees comes from PeopleAsync without a
    /// filter, while the seven caretaker lists below each come from PeopleAsync filtered by one
    /// role flag.
    /// </summary>
    private List<PickItem> employees = [];
    private List<PickItem> tracks = [];
    private List<PickItem> positions = [];
    private List<PickItem> supervisors = [];
    private List<PickItem> coaches = [];
    private List<PickItem> ldOfficers = [];
    private List<PickItem> hrDevelopment = [];
    private List<PickItem> hrAdmins = [];
    private List<PickItem> managers = [];
    private List<PickItem> focalPoints = [];
    //Who is enrolled - kept so a person can't be enrolled twice.
    private HashSet<int> alreadyTrainees = [];

    //The trainee's development plans / progress reports / promotions, bound to the
    //sections at the bottom of the form.
    private List<DevelopmentPlan> plans = [];
    /// <summary>
    /// Like plans and promotions, this list is replaced as a whole by each LoadRelatedAsync run
    /// rather than added to, and stays empty until that run finishes.
    /// </summary>
    private List<ProgressReport> reports = [];
    private List<Promotion> promotions = [];

    /// <summary>The page: the trainee form with its related sections, and the tile list.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent and returns, so none of the form, the
        // header or the grid is built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        // Sequence numbers start again at 0 inside each nested RenderFragment lambda, because each
        // lambda writes through its own builder argument.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Trainees");
        // The page hands itself to EntryScreen as IEntryScreen so the shared screen can work with
        // this page's entity and overrides.
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        // Pairs of property name and CSS selector, so the screen can tie a failed field to its
        // input element.
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The header shows the development step bar with "Trainees" marked as the current step.
        builder.AddAttribute(5, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<DevelopmentSteps>(0);
            header.AddComponentParameter(1, "Current", "Trainees");
            header.CloseComponent();
        }));
        builder.AddAttribute(6, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(7, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>The form, and once the trainee exists its plans, reports and promotions.</summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        // Two full-width groups; FormGroup gives each ColSpanMd 12.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
        {
            FormGroup(layout, "Trainee", TraineeItems);
            FormGroup(layout, "Looked after by", CaretakerItems);
        }));
        builder.CloseComponent();

        // The three related panels are built only while editing, since each add link carries
        // Entity.Id as traineeId.
        if (!IsEditing) return;

        // These sequence numbers continue from 4 because the panels are siblings of the
        // DxFormLayout opened at 0 in the same builder.
        builder.OpenComponent<RelatedRecordsPanel<DevelopmentPlan>>(4);
        builder.AddComponentParameter(5, "Title", "Development plans");
        builder.AddComponentParameter(6, "Items", (IReadOnlyList<DevelopmentPlan>)plans);
        // For Entity.Id 7 the link is
        // "/human-resource/development-plans?traineeId=7&returnUrl=%2Fhuman-resource%2Ftrainees&returnCaption=Trainees",
        // since Uri.EscapeDataString in BackQuery turns each "/" into %2F.
        builder.AddComponentParameter(7, "AddHref", $"/human-resource/development-plans?traineeId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(8, "AddTitle", "Start a development plan for this trainee");
        builder.AddAttribute(9, "Columns", (RenderFragment)(columns =>
        {
            // Each field name is a property of DevelopmentPlan, and the index becomes the column's
            // VisibleIndex.
            Column<DxGridDataColumn>(columns, 0, "SerialNumber", "Plan No", width: "100px");
            Column<EnumColumn<PlanType>>(columns, 1, "PlanType", "Type", width: "140px");
            Column<DateColumn>(columns, 2, "StartDate", "Start");
            Column<DateColumn>(columns, 3, "FinishDate", "Finish");
            Column<DxGridDataColumn>(columns, 4, "IsActive", "Open", width: "70px");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<ProgressReport>>(10);
        builder.AddComponentParameter(11, "Title", "Progress reports");
        builder.AddComponentParameter(12, "Items", (IReadOnlyList<ProgressReport>)reports);
        builder.AddComponentParameter(13, "AddHref", $"/human-resource/progress-reports?traineeId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(14, "AddTitle", "Add a progress report for this trainee");
        builder.AddAttribute(15, "Columns", (RenderFragment)(columns =>
        {
            Column<DxGridDataColumn>(columns, 0, "SerialNumber", "Report", width: "100px");
            Column<DxGridDataColumn>(columns, 1, "ReportNo", "No", width: "60px");
            Column<DateColumn>(columns, 2, "DueDate", "Due");
            // A null caption makes Column leave out the Caption parameter, so the grid falls back
            // to its own caption for the Rating field.
            Column<EnumColumn<Rating>>(columns, 3, "Rating", null, width: "150px");
            // The "0.##" format keeps at most two decimals and drops trailing zeros: 87.5 shows as
            // 87.5, 90 as 90 and 87.456 as 87.46.
            Column<DxGridDataColumn>(columns, 4, "AchievedPercent", "Achieved %", width: "100px", displayFormat: "0.##");
            Column<EnumColumn<BeStage>>(columns, 5, "BeStage", "BE stage", width: "120px");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<Promotion>>(16);
        builder.AddComponentParameter(17, "Title", "Promotions");
        builder.AddComponentParameter(18, "Items", (IReadOnlyList<Promotion>)promotions);
        builder.AddComponentParameter(19, "AddHref", $"/human-resource/promotions?traineeId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(20, "AddTitle", "Start a promotion for this trainee");
        builder.AddAttribute(21, "Columns", (RenderFragment)(columns =>
        {
            Column<DxGridDataColumn>(columns, 0, "SerialNumber", "Promotion", width: "110px");
            Column<EnumColumn<PromotionKind>>(columns, 1, "Kind", "Type", width: "120px");
            Column<EnumColumn<PromotionStatus>>(columns, 2, "Status", null, width: "150px");
            Column<DateColumn>(columns, 3, "StatusDate", "Status date");
        }));
        builder.CloseComponent();
    }

    /// <summary>Who the trainee is, the track, whether still active, and the positions.</summary>
    private void TraineeItems(RenderTreeBuilder builder)
    {
        // The column spans on this row add up to one full row of 12: 2 for the number, 4 for the
        // employee, 3 for the track and 3 for the Active box.
        FormItem(builder, "Trainee No", 2, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            // SerialInputId comes from the base page; the hint says the number is filled in on
            // save unless one is typed.
            item.AddComponentParameter(1, "InputId", SerialInputId);
            item.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter");
            item.AddComponentParameter(3, "Text", Entity.SerialNumber);
            item.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.SerialNumber = v));
            // The expression tells the edit form which field this box edits, which lets validation
            // messages attach to it.
            item.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            item.CloseComponent();
        });
        // Unlike the Lookup pickers, the employee picker binds a non-nullable int, offers no clear
        // button or quick-add, and draws from EmployeeChoices rather than the full employee list.
        FormItem(builder, "Employee", 4, item =>
        {
            item.OpenComponent<LookupComboBox<PickItem>>(0);
            item.AddComponentParameter(1, "Data", EmployeeChoices);
            item.AddComponentParameter(2, "InputId", "traineeEmployeeInput");
            item.AddComponentParameter(3, "NullText", "#the employee on development");
            item.AddComponentParameter(4, "ItemLabel", "employee");
            item.AddComponentParameter(5, "Value", Entity.EmployeeId);
            item.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.EmployeeId = v));
            item.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
            item.CloseComponent();
            // Shows validation errors for EmployeeId under the picker; EmployeeId is also the one
            // entry in ValidatedFields.
            item.OpenComponent<ValidationMessage<int>>(8);
            item.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.EmployeeId));
            item.CloseComponent();
        });
        // The track picker offers AddTrack as its quick-add, and a saved track triggers
        // ReloadLookupsAsync through Lookup's Added callback.
        FormItem(builder, "Track", 3, item => Lookup(item, tracks, "traineeTrackInput",
            "#development track - or +", "track",
            Entity.TrackId, v => Entity.TrackId = v, () => Entity.TrackId, AddTrack()));
        // A null caption makes FormItem leave out the Caption parameter; the checkbox supplies its
        // own "Active" label instead.
        FormItem(builder, null, 3, item =>
        {
            item.OpenComponent<DxCheckBox<bool>>(0);
            item.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            item.AddComponentParameter(2, "CssClass", "mt-4");
            item.AddComponentParameter(3, "Checked", Entity.IsActive);
            item.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
            item.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            item.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            item.CloseComponent();
        });
        // Both position pickers share the positions list and the AddPosition quick-add; 6 plus 6
        // fills one row. ValidateBeforeSaveAsync rejects a target equal to a set current position.
        FormItem(builder, "Current Position", 6, item => Lookup(item, positions, "traineeCurrentInput",
            "#position held now - or + to add", "position",
            Entity.CurrentPositionId, v => Entity.CurrentPositionId = v, () => Entity.CurrentPositionId, AddPosition()));
        FormItem(builder, "Target Position", 6, item => Lookup(item, positions, "traineeTargetInput",
            "#position developed towards - or + to add", "position",
            Entity.TargetPositionId, v => Entity.TargetPositionId = v, () => Entity.TargetPositionId, AddPosition()));
    }

    /// <summary>The people who look after the trainee, and the notes.</summary>
    private void CaretakerItems(RenderTreeBuilder builder)
    {
        // Each caretaker picker draws from its own role-filtered list, and its quick-add passes a
        // role name such as "Supervisor" or "LdOfficer" to RoleQuickAdd. Seven items of span 3
        // take more than one row of 12, so they wrap before the full-width Notes.
        FormItem(builder, "Supervisor", 3, item => Lookup(item, supervisors, "traineeSupervisorInput",
            "#supervisor - or +", "supervisor",
            Entity.SupervisorId, v => Entity.SupervisorId = v, () => Entity.SupervisorId, AddRole("Supervisor")));
        FormItem(builder, "Coach", 3, item => Lookup(item, coaches, "traineeCoachInput",
            "#coach - or +", "coach",
            Entity.CoachId, v => Entity.CoachId = v, () => Entity.CoachId, AddRole("Coach")));
        FormItem(builder, "L&D Officer", 3, item => Lookup(item, ldOfficers, "traineeLdInput",
            "#learning & development - or +", "L&D officer",
            Entity.LdOfficerId, v => Entity.LdOfficerId = v, () => Entity.LdOfficerId, AddRole("LdOfficer")));
        FormItem(builder, "HR Development", 3, item => Lookup(item, hrDevelopment, "traineeHrDevInput",
            "#HR development - or +", "HR development",
            Entity.HrDevelopmentId, v => Entity.HrDevelopmentId = v, () => Entity.HrDevelopmentId, AddRole("HrDevelopment")));
        FormItem(builder, "HR Admin", 3, item => Lookup(item, hrAdmins, "traineeHrAdminInput",
            "#HR admin - or +", "HR admin",
            Entity.HrAdminId, v => Entity.HrAdminId = v, () => Entity.HrAdminId, AddRole("HrAdmin")));
        FormItem(builder, "Group Manager", 3, item => Lookup(item, managers, "traineeManagerInput",
            "#group manager - or +", "group manager",
            Entity.GroupManagerId, v => Entity.GroupManagerId = v, () => Entity.GroupManagerId, AddRole("GroupManager")));
        FormItem(builder, "Department Focal Point", 3, item => Lookup(item, focalPoints, "traineeFocalInput",
            "#focal point - or +", "focal point",
            Entity.FocalPointId, v => Entity.FocalPointId = v, () => Entity.FocalPointId, AddRole("FocalPoint")));
        // Notes spans the whole row (12) with a two-row memo.
        FormItem(builder, "Notes", 12, item =>
        {
            item.OpenComponent<DxMemo>(0);
            item.AddComponentParameter(1, "InputId", "traineeNotesInput");
            item.AddComponentParameter(2, "Rows", 2);
            item.AddComponentParameter(3, "NullText", "#comments on the trainee (Shift+Enter for a new line)");
            item.AddComponentParameter(4, "Text", Entity.Notes);
            item.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.Notes = v));
            item.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
            item.CloseComponent();
        });
    }

    /// <summary>The tile list's columns.</summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Dotted field names walk navigation properties, so they only show values that Query
        // includes, such as Employee and its Department through ThenInclude.
        Column<DxGridDataColumn>(builder, 0, "SerialNumber", "Trainee No", width: "105px");
        Column<DxGridDataColumn>(builder, 1, "Employee.SerialNumber", "Employee", width: "100px");
        Column<DxGridDataColumn>(builder, 2, "Employee.Name", "Name", minWidth: 170);
        Column<DxGridDataColumn>(builder, 3, "Employee.Department.Name", "Department", width: "140px");
        Column<DxGridDataColumn>(builder, 4, "Track.Name", "Track", width: "110px");
        Column<DxGridDataColumn>(builder, 5, "CurrentPosition.Title", "Current Position", minWidth: 150);
        Column<DxGridDataColumn>(builder, 6, "TargetPosition.Title", "Target Position", minWidth: 150);
        Column<DxGridDataColumn>(builder, 7, "Supervisor.Name", "Supervisor", width: "150px");
        // ActiveColumn is placed at VisibleIndex 8, right after the eight data columns indexed 0
        // to 7.
        builder.OpenComponent<ActiveColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 8);
        builder.CloseComponent();
        // AuditColumns is added with no parameters.
        builder.OpenComponent<AuditColumns>(12);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a set of items in a layout group that spans the full 12 columns on medium screens and
    /// up.
    /// </summary>
    private static void FormGroup(RenderTreeBuilder builder, string caption, RenderFragment items)
    {
        builder.OpenComponent<DxFormLayoutGroup>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", 12);
        builder.AddAttribute(3, "ChildContent", items);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps one editor in a layout item spanning colSpan of 12 columns, with the caption left out
    /// when null.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption is not null)
            builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The item's ChildContent takes a context argument; the lambda ignores it and always
        // renders the same content.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>A clearable pick list that can add a missing entry on the spot.</summary>
    private void Lookup(RenderTreeBuilder builder, IEnumerable<PickItem> data, string inputId, string nullText,
        string itemLabel, int? value, Action<int?> setValue, Expression<Func<int?>> valueExpression,
        RenderFragment<EventCallback<int>> addContent)
    {
        // Wraps LookupComboBox for the nullable id fields, so the user can leave a field empty or
        // clear it.
        builder.OpenComponent<LookupComboBox<PickItem>>(0);
        builder.AddComponentParameter(1, "Data", data);
        builder.AddComponentParameter(2, "CssClass", "");
        builder.AddComponentParameter(3, "InputId", inputId);
        builder.AddComponentParameter(4, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(5, "NullText", nullText);
        builder.AddComponentParameter(6, "ItemLabel", itemLabel);
        // Whenever the quick-add saves a new entry, ReloadLookupsAsync runs so the new entry
        // appears; the new id passed in is ignored here.
        builder.AddComponentParameter(7, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
        builder.AddComponentParameter(8, "NullableValue", value);
        // Wrapping setValue with this as receiver re-renders this page after the value is written
        // to Entity.
        builder.AddComponentParameter(9, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, setValue));
        builder.AddComponentParameter(10, "NullableValueExpression", valueExpression);
        // The combo box calls addContent with its own saved callback, which AddTrack, AddPosition
        // and AddRole pass on as OnSaved.
        builder.AddAttribute(11, "AddContent", addContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Curried: the outer lambda takes the callback the combo box supplies, and the inner one
    /// renders the quick-add form for a track.
    /// </summary>
    private static RenderFragment<EventCallback<int>> AddTrack() => saved => builder =>
    {
        builder.OpenComponent<DevelopmentLookupQuickAdd>(0);
        builder.AddComponentParameter(1, "Kind", DevelopmentLookupKind.Track);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// Same shape as AddTrack, but renders PositionQuickAdd, which takes no kind parameter.
    /// </summary>
    private static RenderFragment<EventCallback<int>> AddPosition() => saved => builder =>
    {
        builder.OpenComponent<PositionQuickAdd>(0);
        builder.AddComponentParameter(1, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// The role string is passed unchanged to RoleQuickAdd; the callers pass names that line up
    /// with the role flags used in OnLoadedAsync.
    /// </summary>
    private static RenderFragment<EventCallback<int>> AddRole(string role) => saved => builder =>
    {
        builder.OpenComponent<RoleQuickAdd>(0);
        builder.AddComponentParameter(1, "Role", role);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// Adds one grid column of any column component type. Each optional parameter is emitted only
    /// when given, so a missing width, minimum width, caption or format keeps the grid's default.
    /// </summary>
    private static void Column<TColumn>(RenderTreeBuilder builder, int index, string field, string? caption,
        string? width = null, int? minWidth = null, string? displayFormat = null) where TColumn : notnull, IComponent
    {
        builder.OpenComponent<TColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        if (caption is not null)
            builder.AddComponentParameter(3, "Caption", caption);
        if (width is not null)
            builder.AddComponentParameter(4, "Width", width);
        if (minWidth is not null)
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        if (displayFormat is not null)
            builder.AddComponentParameter(6, "DisplayFormat", displayFormat);
        builder.CloseComponent();
    }

    /// <summary>People to pick for an employee that isn't a trainee yet - or already
    /// this trainee's employee, who the list must still offer (no editing the person).</summary>
    private IEnumerable<PickItem> EmployeeChoices
        => employees.Where(e => !alreadyTrainees.Contains(e.Id) || e.Id == Entity.EmployeeId);

    //Back to this form, with the form for creating a plan / report / promotion below.
    private string BackQuery
        => "&returnUrl=" + Uri.EscapeDataString("/human-resource/trainees") + "&returnCaption=Trainees";

    /// <summary>The key trainee numbers are drawn under.</summary>
    protected override string SequenceKey => "Trainee";

    /// <summary>The Trainee number prefix.</summary>
    protected override string SerialPrefix => "TR";

    /// <summary>What one record is called on the page.</summary>
    protected override string EntityLabel => "trainee";

    /// <summary>The tile's title - the employee's name.</summary>
    protected override string DisplayName(Trainee entity)
        => employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Display ?? entity.SerialNumber;

    /// <summary>Loads the people to pick from: the employees, who is already a
    /// trainee, the tracks and positions, and who can supervise, coach, look after
    /// and sign off.</summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Every await here finishes before the next query starts, because one DbContext can't run
        // two operations at once.
        employees = await DevelopmentPicks.PeopleAsync(context);
        // Only the employee ids of existing trainees are read. The HashSet gives EmployeeChoices a
        // quick membership test and collapses duplicate ids, but it is a snapshot from load time.
        alreadyTrainees = (await context.Trainees.AsNoTracking().Select(t => t.EmployeeId).ToListAsync()).ToHashSet();
        tracks = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.Track);
        positions = await DevelopmentPicks.PositionsAsync(context);
        // Each caretaker list is the people filter with one role predicate on r, so a person
        // holding two roles shows up in both lists.
        supervisors = await DevelopmentPicks.PeopleAsync(context, r => r.IsSupervisor);
        coaches = await DevelopmentPicks.PeopleAsync(context, r => r.IsCoach);
        ldOfficers = await DevelopmentPicks.PeopleAsync(context, r => r.IsLdOfficer);
        hrDevelopment = await DevelopmentPicks.PeopleAsync(context, r => r.IsHrDevelopment);
        hrAdmins = await DevelopmentPicks.PeopleAsync(context, r => r.IsHrAdmin);
        managers = await DevelopmentPicks.PeopleAsync(context, r => r.IsGroupManager);
        focalPoints = await DevelopmentPicks.PeopleAsync(context, r => r.IsFocalPoint);
    }

    /// <summary>Once the trainee exists, its development plans, progress reports and
    /// promotions are loaded for the sections at the bottom of the form.</summary>
    protected override void OnEntityLoaded()
        => _ = LoadRelatedAsync(Entity.Id);

    /// <summary>Loads the trainee's development plans, progress reports and
    /// promotions for the form's sections.</summary>
    private async Task LoadRelatedAsync(int traineeId)
    {
        // This method uses its own context from DbFactory because OnEntityLoaded starts it without
        // awaiting it, so it runs apart from whatever context the base page is using.
        await using var context = await DbFactory.CreateDbContextAsync();
        // Each list is filtered by traineeId and ordered by Id descending, so the newest record
        // comes first in its panel.
        plans = await context.DevelopmentPlans.AsNoTracking()
            .Where(p => p.TraineeId == traineeId).OrderByDescending(p => p.Id).ToListAsync();
        reports = await context.ProgressReports.AsNoTracking()
            .Where(r => r.TraineeId == traineeId).OrderByDescending(r => r.Id).ToListAsync();
        promotions = await context.Promotions.AsNoTracking()
            .Where(p => p.TraineeId == traineeId).OrderByDescending(p => p.Id).ToListAsync();
        // The continuation may not be on the renderer's context, so StateHasChanged is sent
        // through InvokeAsync to redraw the panels with the new lists.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The target position must differ from the current one, and one
    /// employee can be a trainee only once.</summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // The not-null test matters because two empty int? values compare equal: current 5 with
        // target 5 is rejected, while null with null passes.
        if (Entity.CurrentPositionId is not null && Entity.CurrentPositionId == Entity.TargetPositionId)
        {
            ShowError("The target position is the same as the current one - pick the position the trainee is developed towards.");
            return false;
        }
        // The uniqueness check queries the database instead of reusing alreadyTrainees, so an
        // enrollment saved after the page loaded is still caught. t.Id != Entity.Id leaves out the
        // record being edited, so saving an existing trainee doesn't count against itself.
        await using var context = await DbFactory.CreateDbContextAsync();
        var taken = await context.Trainees
            .AnyAsync(t => t.EmployeeId == Entity.EmployeeId && t.Id != Entity.Id);
        if (!taken) return true;
        ShowError("This employee is already a trainee.");
        return false;
    }

    /// <summary>Match a search word against the trainee number, the employee (name and payroll
    /// number), the current position, the department and the supervisor.</summary>
    protected override IQueryable<Trainee> ApplySearch(IQueryable<Trainee> query, string text)
    {
        // LikePattern from the base page builds one pattern that is matched against every field.
        // The optional navigations (position, department, supervisor) are guarded with null
        // checks, while Employee is used without one.
        var pattern = LikePattern(text);
        return query.Where(t =>
            EF.Functions.Like(t.SerialNumber, pattern)
            || EF.Functions.Like(t.Employee.Name, pattern)
            || EF.Functions.Like(t.Employee.SerialNumber, pattern)
            || (t.CurrentPosition != null && EF.Functions.Like(t.CurrentPosition.Title, pattern))
            || (t.Employee.Department != null && EF.Functions.Like(t.Employee.Department.Name, pattern))
            || (t.Supervisor != null && EF.Functions.Like(t.Supervisor.Name, pattern)));
    }

    /// <summary>The tile list, Employee / Track / Positions / Supervisor included, with the
    /// scope applied.</summary>
    protected override IQueryable<Trainee> Query(HumanResourceDbContext context)
        => InScope(context.Trainees.Include(t => t.Employee).ThenInclude(e => e!.Department).Include(t => t.Track)
                .Include(t => t.CurrentPosition).Include(t => t.TargetPosition).Include(t => t.Supervisor), t => t.Id)
            .OrderByDescending(t => t.CreatedUtc).ThenByDescending(t => t.Id);

    /// <summary>A copy of a trainee for the form to work on.</summary>
    protected override Trainee Clone(Trainee t) => new()
    {
        Id = t.Id,
        SerialNumber = t.SerialNumber,
        CreatedUtc = t.CreatedUtc,
        CreatedBy = t.CreatedBy,
        UpdatedUtc = t.UpdatedUtc,
        UpdatedBy = t.UpdatedBy,
        EmployeeId = t.EmployeeId,
        TrackId = t.TrackId,
        CurrentPositionId = t.CurrentPositionId,
        TargetPositionId = t.TargetPositionId,
        SupervisorId = t.SupervisorId,
        CoachId = t.CoachId,
        LdOfficerId = t.LdOfficerId,
        HrDevelopmentId = t.HrDevelopmentId,
        HrAdminId = t.HrAdminId,
        GroupManagerId = t.GroupManagerId,
        FocalPointId = t.FocalPointId,
        Notes = t.Notes,
        IsActive = t.IsActive
    };

    /// <summary>The values an edit can change, joined into one string.</summary>
    protected override string Fingerprint(Trainee e) => string.Join('|',
        e.EmployeeId, e.TrackId, e.CurrentPositionId, e.TargetPositionId, e.SupervisorId, e.CoachId,
        e.LdOfficerId, e.HrDevelopmentId, e.HrAdminId, e.GroupManagerId, e.FocalPointId, e.Notes, e.IsActive);

    /// <summary>
    /// Only EmployeeId is listed. Its selector is the employee combo box's InputId
    /// "traineeEmployeeInput" with a leading #, so renaming either side means changing both.
    /// </summary>
    private static readonly (string Prop, string Selector)[] ValidatedFields =
    [
        (nameof(Entity.EmployeeId), "#traineeEmployeeInput"),
    ];

    /// <summary>The fields a trainee exports - who, where they are, who they learn
    /// from, and whether they are still enrolled.</summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Trainee No", e => e.SerialNumber),
        Col("Employee", e => e.Employee?.SerialNumber),
        Col("Name", e => e.Employee?.Name),
        Col("Department", e => e.Employee?.Department?.Name),
        Col("Track", e => e.Track?.Name),
        Col("Current Position", e => e.CurrentPosition?.Display),
        Col("Target Position", e => e.TargetPosition?.Display),
        Col("Supervisor", e => e.Supervisor?.Name),
        Col("Active", e => e.IsActive),
    ];

    /// <summary>Renders the page interactively, without prerendering.</summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Gives the page the InteractiveNoPrerender mode from RenderModes; the class-level
        /// [Trainees.InteractiveNoPrerender] attribute uses this nested type.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
