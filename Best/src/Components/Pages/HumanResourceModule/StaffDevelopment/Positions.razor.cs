/*
 * Blazor page for creating, searching, editing and exporting position records at
 * /human-resource/positions, with its UI built in code through RenderTreeBuilder rather than
 * markup. It derives from DevelopmentEntryPage<Position> and supplies the position-specific parts:
 * the query with its includes and newest-first order, the search filter, a duplicate check on the
 * position number, and a clone and change fingerprint limited to editable fields. OnLoadedAsync
 * fills the pick lists that the lookup editors in BuildFields read. Quick-add fragments let a user
 * create a missing lookup value, and the combo box's Added callback then reloads the lookups.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using static DevExpress.Blazor.DataEditorClearButtonDisplayMode;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Access needs the "PageAccess" policy, and the render mode comes from the nested attribute class
/// declared at the end of this class.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/human-resource/positions")]
[Positions.NoPrerenderRenderMode]
public class Positions : DevelopmentEntryPage<Position>
{
    /// <summary>
    /// Each pair is a field name and a CSS selector for its input. The selectors must match the
    /// InputId values "positionNoInput" and "positionTitleInput" given in BuildFields, so renaming
    /// one side means renaming the other.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
        [("PositionNo", "#positionNoInput"), ("Title", "#positionTitleInput")];

    /// <summary>
    /// These lists start empty so that every lookup editor has a non-null data source until
    /// OnLoadedAsync replaces them by reassignment.
    /// </summary>
    private List<PickItem> grades = [], types = [], divisions = [], directorates = [], departments = [], locations = [],
                           managers = [], focalPoints = [], positions = [];

    protected override string SequenceKey => "Position";

    protected override string SerialPrefix => "PS";

    protected override string EntityLabel => "position";

    /// <summary>
    /// The null-conditional navigations yield null instead of throwing for a position without a
    /// grade, division, department or parent position. The navigations are filled only because
    /// Query includes them.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new ExportColumn[]
    {
        Col("Position No", e => e.PositionNo),
        Col("Title", e => e.Title),
        Col("Grade", e => e.JobGrade?.Name),
        Col("Division", e => e.Division?.Name),
        Col("Department", e => e.Department?.Name),
        Col("Reports To", e => e.ReportsTo?.PositionNo),
        Col("Active", e => e.IsActive),
    };

    protected override string DisplayName(Position entity) => entity.Display;

    /// <summary>
    /// The lists load one at a time on the same context, because a DbContext does not allow
    /// concurrent operations. Managers and focal points are both people lists, filtered by their
    /// role flags. The positions list feeds the Reports To editor.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResource.Data.HumanResourceDbContext context)
    {
        grades = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.JobGrade);
        types = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.PositionType);
        divisions = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.Division);
        directorates = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.Directorate);
        departments = await DevelopmentPicks.DepartmentsAsync(context);
        locations = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.Location);
        managers = await DevelopmentPicks.PeopleAsync(context, r => r.IsGroupManager);
        focalPoints = await DevelopmentPicks.PeopleAsync(context, r => r.IsFocalPoint);
        positions = await DevelopmentPicks.PositionsAsync(context);
    }

    /// <summary>
    /// Both fields are trimmed and turned from null to empty on the entity itself before the query.
    /// This makes "  10234 " and "10234" count as the same number and leaves the cleaned values in
    /// the form.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.PositionNo = Entity.PositionNo?.Trim() ?? string.Empty;
        Entity.Title = Entity.Title?.Trim() ?? string.Empty;
        await using var context = await DbFactory.CreateDbContextAsync();
        // Excluding the current Id stops an edited record from matching its own stored row. For
        // example, when editing Id 9, another row with Id 7 and number 10234 makes this true, and
        // the save is refused.
        var duplicate = await context.Positions.AnyAsync(p => p.PositionNo == Entity.PositionNo && p.Id != Entity.Id);
        if (duplicate)
        {
            ShowError($"Position number {Entity.PositionNo} is already used.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The search matches a row when any of five fields matches the pattern through SQL LIKE. The
    /// null checks on Department and Division mean that positions without them can still match on
    /// their other fields.
    /// </summary>
    protected override IQueryable<Position> ApplySearch(IQueryable<Position> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(p => EF.Functions.Like(p.PositionNo, pattern)
                             || EF.Functions.Like(p.Title, pattern)
                             || EF.Functions.Like(p.SerialNumber, pattern)
                             || (p.Department != null && EF.Functions.Like(p.Department.Name, pattern))
                             || (p.Division != null && EF.Functions.Like(p.Division.Name, pattern)));
    }

    /// <summary>
    /// The four includes load the navigations read by ExportColumns and by grid fields such as
    /// "JobGrade.Name". The secondary Id ordering gives a fixed order to rows that share the same
    /// CreatedUtc.
    /// </summary>
    protected override IQueryable<Position> Query(HumanResource.Data.HumanResourceDbContext context) =>
        context.Positions
            .Include(p => p.JobGrade)
            .Include(p => p.Division)
            .Include(p => p.Department)
            .Include(p => p.ReportsTo)
            .OrderByDescending(p => p.CreatedUtc)
            .ThenByDescending(p => p.Id);

    /// <summary>
    /// Only scalar and foreign key values are copied. Navigation objects such as JobGrade or
    /// ReportsTo stay null on the copy, which carries only their ids.
    /// </summary>
    protected override Position Clone(Position p) => new()
    {
        Id = p.Id,
        SerialNumber = p.SerialNumber,
        CreatedUtc = p.CreatedUtc,
        CreatedBy = p.CreatedBy,
        UpdatedUtc = p.UpdatedUtc,
        UpdatedBy = p.UpdatedBy,
        PositionNo = p.PositionNo,
        Title = p.Title,
        JobGradeId = p.JobGradeId,
        PositionTypeId = p.PositionTypeId,
        DivisionId = p.DivisionId,
        DirectorateId = p.DirectorateId,
        DepartmentId = p.DepartmentId,
        LocationId = p.LocationId,
        GroupManagerId = p.GroupManagerId,
        FocalPointId = p.FocalPointId,
        ReportsToId = p.ReportsToId,
        IsActive = p.IsActive,
    };

    /// <summary>
    /// Nulls become empty segments in string.Join. For example, number "10234", title "Engineer",
    /// JobGradeId 3, the eight later ids null and active gives "10234|Engineer|3|||||||||True". The
    /// serial and audit fields are left out, so they never alter the string.
    /// </summary>
    protected override string Fingerprint(Position e) =>
        string.Join("|", e.PositionNo, e.Title, e.JobGradeId, e.PositionTypeId, e.DivisionId, e.DirectorateId,
            e.DepartmentId, e.LocationId, e.GroupManagerId, e.FocalPointId, e.ReportsToId, e.IsActive);

    /// <summary>
    /// When Disabled is set, only NotFoundContent renders. Otherwise the page hands itself to
    /// EntryScreen as IEntryScreen, together with the field and column fragments. Sequence numbers
    /// are literals so that the renderer's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Positions");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each helper call receives its own sequence number, from 10 to 21, and the active checkbox
    /// takes 22 to 24, so the items keep a stable order inside the layout's child content.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
        {
            // The record number has no CSS class and no validation message, unlike the two
            // required fields that follow.
            AddTextItem(items, 10, "Record No", 2, SerialInputId, null, "#auto on save",
                () => Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber, false);
            AddTextItem(items, 11, "Position No", 2, "positionNoInput", "required-field", "#e.g. 10234",
                () => Entity.PositionNo, v => Entity.PositionNo = v, () => Entity.PositionNo, true);
            AddTextItem(items, 12, "Title", 5, "positionTitleInput", "required-field", "#e.g. Senior Engineer",
                () => Entity.Title, v => Entity.Title = v, () => Entity.Title, true);

            AddLookupItem(items, 13, "Job Grade", grades, "positionGradeInput", "#grade - or + to add", "job grade",
                () => Entity.JobGradeId, v => Entity.JobGradeId = v, () => Entity.JobGradeId,
                LookupQuickAdd(DevelopmentLookupKind.JobGrade));
            AddLookupItem(items, 14, "Position Type", types, "positionTypeInput", "#type - or + to add", "position type",
                () => Entity.PositionTypeId, v => Entity.PositionTypeId = v, () => Entity.PositionTypeId,
                LookupQuickAdd(DevelopmentLookupKind.PositionType));
            AddLookupItem(items, 15, "Division", divisions, "positionDivisionInput", "#division - or + to add", "division",
                () => Entity.DivisionId, v => Entity.DivisionId = v, () => Entity.DivisionId,
                LookupQuickAdd(DevelopmentLookupKind.Division));
            AddLookupItem(items, 16, "Directorate", directorates, "positionDirectorateInput", "#directorate - or + to add", "directorate",
                () => Entity.DirectorateId, v => Entity.DirectorateId = v, () => Entity.DirectorateId,
                LookupQuickAdd(DevelopmentLookupKind.Directorate));
            AddLookupItem(items, 17, "Department", departments, "positionDepartmentInput", "#department - or + to add", "department",
                () => Entity.DepartmentId, v => Entity.DepartmentId = v, () => Entity.DepartmentId,
                DepartmentAdd());
            AddLookupItem(items, 18, "Location", locations, "positionLocationInput", "#location - or + to add", "location",
                () => Entity.LocationId, v => Entity.LocationId = v, () => Entity.LocationId,
                LookupQuickAdd(DevelopmentLookupKind.Location));
            AddLookupItem(items, 19, "Group Manager", managers, "positionManagerInput", "#group manager - or + to add", "group manager",
                () => Entity.GroupManagerId, v => Entity.GroupManagerId = v, () => Entity.GroupManagerId,
                RoleAdd("GroupManager"));
            AddLookupItem(items, 20, "Department Focal Point", focalPoints, "positionFocalInput", "#focal point - or + to add", "focal point",
                () => Entity.FocalPointId, v => Entity.FocalPointId = v, () => Entity.FocalPointId,
                RoleAdd("FocalPoint"));
            // The filter is deferred and re-evaluated whenever the editor enumerates it, so the
            // position being edited is never offered as its own parent. Passing null as the add
            // content gives this editor no quick-add and no Added callback.
            AddLookupItem(items, 21, "Reports To", positions.Where(p => p.Id != Entity.Id), "positionReportsToInput",
                "#the position it reports to", "position",
                () => Entity.ReportsToId, v => Entity.ReportsToId = v, () => Entity.ReportsToId,
                null);

            items.OpenComponent<DxFormLayoutItem>(22);
            items.AddComponentParameter(23, "ColSpanMd", 12);
            // Checked, CheckedChanged and CheckedExpression together form the same binding as
            // @bind-Checked. ColSpanMd 12 puts the checkbox on a row of its own.
            items.AddComponentParameter(24, "ChildContent", (RenderFragment<object>)(_ => check =>
            {
                check.OpenComponent<DxCheckBox<bool>>(0);
                check.AddComponentParameter(1, "LabelPosition", LabelPosition.Right);
                check.AddComponentParameter(2, "Checked", Entity.IsActive);
                check.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
                check.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                check.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
                check.CloseComponent();
            }));
            items.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// getValue runs inside the fragment, so each render shows the current Entity value rather than
    /// one captured when the item was built. Creating the callback with this as receiver re-renders
    /// the page after each edit. The same expression feeds TextExpression and
    /// ValidationMessage.For, so messages attach to the same field.
    /// </summary>
    private void AddTextItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, string inputId,
        string? cssClass, string nullText, Func<string> getValue, Action<string> setValue,
        Expression<Func<string>> valueExpression, bool showValidation)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => editor =>
        {
            editor.OpenComponent<DxTextBox>(0);
            editor.AddComponentParameter(1, "InputId", inputId);
            // The parameter is skipped, not set to null, when no class is given.
            if (cssClass is not null)
                editor.AddComponentParameter(2, "CssClass", cssClass);
            editor.AddComponentParameter(3, "NullText", nullText);
            editor.AddComponentParameter(4, "Text", getValue());
            editor.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setValue));
            editor.AddComponentParameter(6, "TextExpression", valueExpression);
            editor.CloseComponent();
            if (showValidation)
            {
                editor.OpenComponent<ValidationMessage<string>>(7);
                editor.AddComponentParameter(8, "For", valueExpression);
                editor.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every lookup spans three of twelve columns. Added and AddContent are set only together, so a
    /// lookup without a quick-add fragment never triggers a reload.
    /// </summary>
    private void AddLookupItem(RenderTreeBuilder builder, int sequence, string caption, IEnumerable<PickItem> data,
        string inputId, string nullText, string itemLabel, Func<int?> getValue, Action<int?> setValue,
        Expression<Func<int?>> valueExpression, RenderFragment<EventCallback<int>>? addContent)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", 3);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => editor =>
        {
            editor.OpenComponent<LookupComboBox<PickItem>>(0);
            editor.AddComponentParameter(1, "Data", data);
            editor.AddComponentParameter(2, "CssClass", "");
            editor.AddComponentParameter(3, "InputId", inputId);
            editor.AddComponentParameter(4, "ClearButtonDisplayMode", Auto);
            editor.AddComponentParameter(5, "NullText", nullText);
            editor.AddComponentParameter(6, "ItemLabel", itemLabel);
            if (addContent is not null)
                editor.AddComponentParameter(7, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            editor.AddComponentParameter(8, "NullableValue", getValue());
            editor.AddComponentParameter(9, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, setValue));
            editor.AddComponentParameter(10, "NullableValueExpression", valueExpression);
            if (addContent is not null)
                editor.AddComponentParameter(11, "AddContent", addContent);
            editor.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The fragment is curried: whoever renders it supplies the EventCallback&lt;int&gt;, which is
    /// forwarded as OnSaved, and the kind selects which lookup table the quick-add writes to.
    /// </summary>
    private static RenderFragment<EventCallback<int>> LookupQuickAdd(DevelopmentLookupKind kind) => saved => builder =>
    {
        builder.OpenComponent<DevelopmentLookupQuickAdd>(0);
        builder.AddComponentParameter(1, "Kind", kind);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// Departments use their own quick-add component, with no kind, matching how OnLoadedAsync
    /// loads them through DepartmentsAsync instead of LookupsAsync.
    /// </summary>
    private static RenderFragment<EventCallback<int>> DepartmentAdd() => saved => builder =>
    {
        builder.OpenComponent<DepartmentQuickAdd>(0);
        builder.AddComponentParameter(1, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// The role string is passed through unchanged. The callers here use "GroupManager" for
    /// managers and "FocalPoint" for focal points.
    /// </summary>
    private static RenderFragment<EventCallback<int>> RoleAdd(string role) => saved => builder =>
    {
        builder.OpenComponent<RoleQuickAdd>(0);
        builder.AddComponentParameter(1, "Role", role);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// The method is static because the columns depend on no page state. VisibleIndex values 0 to 6
    /// set the left-to-right order, while sequence numbers 0 to 11 stay unique across the fragment.
    /// The dotted field names depend on the navigations included by Query.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        AddDataColumn(builder, 0, 0, "PositionNo", "Position No", "110px");

        // Title is added inline rather than through AddDataColumn, because it takes a MinWidth
        // with no fixed width or caption.
        builder.OpenComponent<DxGridDataColumn>(1);
        builder.AddComponentParameter(2, "VisibleIndex", 1);
        builder.AddComponentParameter(3, "FieldName", "Title");
        builder.AddComponentParameter(4, "MinWidth", 180);
        builder.CloseComponent();

        AddDataColumn(builder, 5, 2, "JobGrade.Name", "Grade", "100px");
        AddDataColumn(builder, 6, 3, "Division.Name", "Division", "150px");
        AddDataColumn(builder, 7, 4, "Department.Name", "Department", "150px");
        AddDataColumn(builder, 8, 5, "ReportsTo.PositionNo", "Reports To", "110px");

        builder.OpenComponent<ActiveColumn>(9);
        builder.AddComponentParameter(10, "VisibleIndex", 6);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(11);
        builder.CloseComponent();
    }

    /// <summary>
    /// The outer sequence places the column within the fragment, and the parameters use 1 to 4
    /// inside that component's frame.
    /// </summary>
    private static void AddDataColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName,
        string caption, string width)
    {
        builder.OpenComponent<DxGridDataColumn>(sequence);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        builder.AddComponentParameter(3, "Caption", caption);
        builder.AddComponentParameter(4, "Width", width);
        builder.CloseComponent();
    }

    /// <summary>
    /// The class attribute uses this subclass to give the page the
    /// RenderModes.InteractiveNoPrerender mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
