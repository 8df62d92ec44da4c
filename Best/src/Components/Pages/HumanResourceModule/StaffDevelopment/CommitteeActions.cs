/*
 * Builds a Blazor entry page for committee actions and decisions entirely in C# with
 * RenderTreeBuilder, and hooks into its DevelopmentEntryPage base by overriding creation,
 * querying, searching, cloning, fingerprinting and save preparation. Pick lists are loaded once in
 * OnLoadedAsync, and the trainee list is then narrowed by caseTrainees, which is reloaded whenever
 * the chosen meeting changes or an entity is loaded. The item's kind decides which fields are
 * enabled. OnKindChanged clears owner, due date and follow-up for a decision both when the kind is
 * changed and again just before saving. The grid columns and export columns read navigation
 * properties that Query includes.
 */
using System.Linq.Expressions;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Controls;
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
/// An item raised out of a minuted committee meeting - entered here, straight
/// off the minute. An <b>action</b> points at who owns it, and
/// can be <b>followed up</b> on the case list until it is <b>closed</b>; a
/// <b>decision</b> is only a record of what was agreed.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/committee-actions")]
[CommitteeActions.NoPrerenderRenderMode]
public class CommitteeActions : DevelopmentEntryPage<CommitteeAction>
{
    /// <summary>
    /// Pairs each required entity member with the selector that EntryScreen receives as
    /// ValidatedFields. Each selector is "#" plus the InputId of the matching editor below, so
    /// renaming an InputId means changing its selector here too.
    /// </summary>
    private static readonly (string Member, string ElementId)[] ValidatedFields =
    [
        (nameof(CommitteeAction.CommitteeMeetingId), "#actionMeetingInput"),
        (nameof(CommitteeAction.TraineeId), "#actionTraineeInput"),
        (nameof(CommitteeAction.Kind), "#actionKindInput"),
        (nameof(CommitteeAction.Description), "#actionDescriptionInput"),
    ];

    /// <summary>
    /// Pick lists for the lookups, each filled in OnLoadedAsync. They start empty, so the combos
    /// render with no items until loading finishes.
    /// </summary>
    private List<PickItem> meetings = [];
    private List<PickItem> trainees = [];
    private List<PickItem> actionBy = [];
    private List<PickItem> staff = [];
    private List<PickItem> statuses = [];
    /// <summary>
    /// Trainee ids that have a committee case at the entity's current meeting. When it is empty,
    /// TraineeChoices offers every trainee instead of none.
    /// </summary>
    private HashSet<int> caseTrainees = [];

    /// <summary>Pre-chooses the meeting when opened from a minute.</summary>
    [SupplyParameterFromQuery(Name = "meetingId")]
    public int? MeetingIdFromQuery { get; set; }

    /// <summary>An action points at who owns it; a decision does not.</summary>
    private bool IsAction => Entity.Kind != CommitteeItemKind.Decision;

    /// <summary>
    /// The trainees with a case at the chosen meeting, so the pick list offers the right people for
    /// the meeting and still keeps the one already chosen if its case was
    /// removed since - a saved row must always carry a visible reference.
    /// </summary>
    private IEnumerable<PickItem> TraineeChoices => caseTrainees.Count == 0
        ? trainees
        : trainees.Where(d => caseTrainees.Contains(d.Id) || d.Id == Entity.TraineeId);

    protected override string SequenceKey => "CommitteeAction";
    protected override string SerialPrefix => "CA";

    protected override string EntityLabel => "committee action";

    /// <summary>
    /// Example: a 55-character description shows its first 40 characters followed by "...", while a
    /// description of exactly 40 characters is shown whole.
    /// </summary>
    protected override string DisplayName(CommitteeAction entity) =>
        entity.Description.Length <= 40 ? entity.Description : $"{entity.Description[..40]}...";

    /// <summary>
    /// The meeting comes from the query string, or is 0 when none is given. New items start as an
    /// Action with FollowUp on, which matches the fields IsAction enables.
    /// </summary>
    protected override CommitteeAction CreateNew() => new()
    {
        CommitteeMeetingId = MeetingIdFromQuery ?? 0,
        Kind = CommitteeItemKind.Action,
        FollowUp = true,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Disabled, only NotFoundContent is rendered and the entry screen is not built at
        // all.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // EntryScreen receives the page itself as IEntryScreen, plus the header, form and
        // grid-column fragments, and decides where each is placed.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Committee Actions");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "HeaderContent", (RenderFragment)RenderHeader);
        builder.AddComponentParameter(6, "Fields", (RenderFragment)RenderFields);
        builder.AddComponentParameter(7, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // The link target and caption come from ReturnUrl and ReturnCaption on the base page.
        builder.OpenComponent<BackToSourceLink>(0);
        builder.AddComponentParameter(1, "Url", ReturnUrl);
        builder.AddComponentParameter(2, "Caption", ReturnCaption);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        // Form items are passed as child content, so DxFormLayout lays them out in a grid using
        // each FormItem's ColSpanMd.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderFormItems);
        builder.CloseComponent();
    }

    private void RenderFormItems(RenderTreeBuilder builder)
    {
        FormItem(builder, "Action No", 2, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            // The serial box uses SerialInputId from the base page instead of a fixed id like the
            // other editors. It may be left empty.
            b.AddComponentParameter(1, "InputId", SerialInputId);
            b.AddComponentParameter(2, "NullText", "#auto on save");
            b.AddComponentParameter(3, "Text", Entity.SerialNumber);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        // The new meeting id is stored before the case trainees are reloaded, because
        // LoadCaseTraineesAsync filters on Entity.CommitteeMeetingId. The trainee list then
        // narrows to that meeting's cases on the next render.
        FormItem(builder, "Meeting", 3, b => RequiredLookup(b, meetings, "actionMeetingInput", "#which meeting", "meeting",
            Entity.CommitteeMeetingId,
            EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.CommitteeMeetingId = value;
                await LoadCaseTraineesAsync();
            }),
            () => Entity.CommitteeMeetingId));

        // TraineeChoices is evaluated on each render, so it always reflects the latest
        // caseTrainees. Example: if caseTrainees is {4, 7} and the saved TraineeId is 9, the list
        // offers trainees 4, 7 and 9.
        FormItem(builder, "Trainee", 4, b => RequiredLookup(b, TraineeChoices, "actionTraineeInput", "#whose case", "trainee",
            Entity.TraineeId,
            EventCallback.Factory.Create<int>(this, value => Entity.TraineeId = value),
            () => Entity.TraineeId));

        FormItem(builder, "Type", 3, b =>
        {
            b.OpenComponent<EnumComboBox<CommitteeItemKind>>(0);
            b.AddComponentParameter(1, "InputId", "actionKindInput");
            b.AddComponentParameter(2, "CssClass", "required-field");
            b.AddComponentParameter(3, "NullText", "#action or decision");
            b.AddComponentParameter(4, "Value", Entity.Kind);
            // Switching to Decision clears the owner, due date and follow-up at once. Switching
            // back to Action does not restore them.
            b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<CommitteeItemKind>(this, value =>
            {
                Entity.Kind = value;
                OnKindChanged();
            }));
            b.AddComponentParameter(6, "ValueExpression", (Expression<Func<CommitteeItemKind>>)(() => Entity.Kind));
            b.CloseComponent();
            Validation(b, () => Entity.Kind);
        });

        FormItem(builder, "Description", 12, b =>
        {
            b.OpenComponent<DxMemo>(0);
            b.AddComponentParameter(1, "InputId", "actionDescriptionInput");
            b.AddComponentParameter(2, "CssClass", "required-field");
            b.AddComponentParameter(3, "Rows", 2);
            b.AddComponentParameter(4, "NullText", "#what was minuted");
            b.AddComponentParameter(5, "Text", Entity.Description);
            b.AddComponentParameter(6, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Description = value));
            b.AddComponentParameter(7, "TextExpression", (Expression<Func<string>>)(() => Entity.Description));
            b.CloseComponent();
            Validation(b, () => Entity.Description);
        });

        // Action By, Assigned To, Due and Follow up are enabled only while IsAction is true.
        // Status, Closed and Remark Date pass null, so they keep the editor's default enabled
        // state for both kinds.
        FormItem(builder, "Action By", 3, b => OptionalLookup(b, actionBy, "actionByInput",
            "#HR, supervisor ... - or +", "action by", IsAction,
            Entity.ActionById, value => Entity.ActionById = value, () => Entity.ActionById,
            LookupQuickAdd(DevelopmentLookupKind.ActionBy)));

        // Quick add here goes through RoleQuickAdd with the role "Supervisor", rather than through
        // a development lookup.
        FormItem(builder, "Assigned To", 3, b => OptionalLookup(b, staff, "actionAssignedInput",
            "#who owns it", "staff member", IsAction,
            Entity.AssignedToId, value => Entity.AssignedToId = value, () => Entity.AssignedToId,
            RoleQuickAdd("Supervisor")));

        FormItem(builder, "Due", 2, b => DateEdit(b, "actionDueInput", IsAction,
            Entity.DueDate, value => Entity.DueDate = value, () => Entity.DueDate));

        FormItem(builder, "Status", 2, b => OptionalLookup(b, statuses, "actionStatusInput",
            "#status - or +", "action status", null,
            Entity.StatusId, value => Entity.StatusId = value, () => Entity.StatusId,
            LookupQuickAdd(DevelopmentLookupKind.ActionStatus)));

        // This item has no caption and stacks the two checkboxes vertically.
        FormItem(builder, null, 2, b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "d-flex flex-column gap-1 mt-3");
            CheckBox(b, "Follow up", IsAction, Entity.FollowUp, value => Entity.FollowUp = value, () => Entity.FollowUp);
            // Closed stays editable for a decision too. Saving with it checked turns FollowUp off
            // in PrepareForSave.
            CheckBox(b, "Closed", null, Entity.IsClosed, value => Entity.IsClosed = value, () => Entity.IsClosed);
            b.CloseElement();
        });

        FormItem(builder, "Remarks", 9, b =>
        {
            b.OpenComponent<DxMemo>(0);
            b.AddComponentParameter(1, "InputId", "actionRemarksInput");
            b.AddComponentParameter(2, "Rows", 2);
            b.AddComponentParameter(3, "NullText", "#progress on the action");
            b.AddComponentParameter(4, "Text", Entity.Remarks);
            b.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Remarks = value));
            b.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Remarks));
            b.CloseComponent();
        });

        FormItem(builder, "Remark Date", 3, b => DateEdit(b, "actionRemarkDateInput", null,
            Entity.RemarkDate, value => Entity.RemarkDate = value, () => Entity.RemarkDate));
    }

    /// <summary>
    /// The caption is only set when one is given. The content fragment ignores the layout item's
    /// context object.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, string? caption, int columns, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption is not null)
        {
            builder.AddComponentParameter(1, "Caption", caption);
        }
        builder.AddComponentParameter(2, "ColSpanMd", columns);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// Used for the meeting and trainee, whose ids are non-nullable ints. It has no clear button,
    /// no quick add and no Enabled parameter, and it always appends a validation message for the
    /// field.
    /// </summary>
    private static void RequiredLookup(RenderTreeBuilder builder, IEnumerable<PickItem> data, string inputId,
        string nullText, string itemLabel, int value, EventCallback<int> changed, Expression<Func<int>> field)
    {
        builder.OpenComponent<LookupComboBox<PickItem>>(0);
        builder.AddComponentParameter(1, "Data", data);
        builder.AddComponentParameter(2, "InputId", inputId);
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "ItemLabel", itemLabel);
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", changed);
        builder.AddComponentParameter(7, "ValueExpression", field);
        builder.CloseComponent();
        Validation(builder, field);
    }

    /// <summary>
    /// Used for nullable lookups, which can be cleared. Added reloads every pick list through
    /// ReloadLookupsAsync, so an item saved from the quick add appears in the list. Enabled is only
    /// sent when the caller passes true or false.
    /// </summary>
    private void OptionalLookup(RenderTreeBuilder builder, IEnumerable<PickItem> data, string inputId,
        string nullText, string itemLabel, bool? enabled, int? value, Action<int?> setValue,
        Expression<Func<int?>> field, RenderFragment<EventCallback<int>> addContent)
    {
        builder.OpenComponent<LookupComboBox<PickItem>>(0);
        builder.AddComponentParameter(1, "Data", data);
        builder.AddComponentParameter(2, "CssClass", "");
        builder.AddComponentParameter(3, "InputId", inputId);
        builder.AddComponentParameter(4, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(5, "NullText", nullText);
        builder.AddComponentParameter(6, "ItemLabel", itemLabel);
        builder.AddComponentParameter(7, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
        if (enabled is bool isEnabled)
        {
            builder.AddComponentParameter(8, "Enabled", isEnabled);
        }
        builder.AddComponentParameter(9, "NullableValue", value);
        builder.AddComponentParameter(10, "NullableValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(11, "NullableValueExpression", field);
        builder.AddComponentParameter(12, "AddContent", addContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a factory that the combo calls with its own saved callback. That callback is passed
    /// on as OnSaved, so the quick-add component reports the new id back to the combo.
    /// </summary>
    private static RenderFragment<EventCallback<int>> LookupQuickAdd(DevelopmentLookupKind kind) => saved => builder =>
    {
        builder.OpenComponent<DevelopmentLookupQuickAdd>(0);
        builder.AddComponentParameter(1, "Kind", kind);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    private static RenderFragment<EventCallback<int>> RoleQuickAdd(string role) => saved => builder =>
    {
        builder.OpenComponent<RoleQuickAdd>(0);
        builder.AddComponentParameter(1, "Role", role);
        builder.AddComponentParameter(2, "OnSaved", saved);
        builder.CloseComponent();
    };

    /// <summary>
    /// Follows the same convention as OptionalLookup: a null enabled value leaves the date editor's
    /// default in place.
    /// </summary>
    private void DateEdit(RenderTreeBuilder builder, string inputId, bool? enabled, DateTime? value,
        Action<DateTime?> setValue, Expression<Func<DateTime?>> field)
    {
        builder.OpenComponent<AppDateEdit<DateTime?>>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (enabled is bool isEnabled)
        {
            builder.AddComponentParameter(2, "Enabled", isEnabled);
        }
        builder.AddComponentParameter(3, "Date", value);
        builder.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(5, "DateExpression", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// The caption is rendered as child content, and the label is placed to the left of the box.
    /// </summary>
    private void CheckBox(RenderTreeBuilder builder, string caption, bool? enabled, bool value,
        Action<bool> setValue, Expression<Func<bool>> field)
    {
        builder.OpenComponent<DxCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
        if (enabled is bool isEnabled)
        {
            builder.AddComponentParameter(2, "Enabled", isEnabled);
        }
        builder.AddComponentParameter(3, "Checked", value);
        builder.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(5, "CheckedExpression", field);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, caption)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence numbers 20 and 21, which keep the message distinct from the editor opened at 0
    /// in the same fragment.
    /// </summary>
    private static void Validation<TValue>(RenderTreeBuilder builder, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<ValidationMessage<TValue>>(20);
        builder.AddComponentParameter(21, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// VisibleIndex fixes the column order from 0 to 9, and the audit columns are added last.
    /// Dotted field names follow the navigations that Query includes.
    /// </summary>
    private static void RenderColumns(RenderTreeBuilder builder)
    {
        DataColumn(builder, 0, "SerialNumber", "Action No", width: "100px");
        DataColumn(builder, 1, "CommitteeMeeting.SerialNumber", "Meeting", width: "100px");
        DataColumn(builder, 2, "Trainee.Employee.Name", "Trainee", minWidth: 150);

        builder.OpenComponent<EnumColumn<CommitteeItemKind>>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 3);
        builder.AddComponentParameter(12, "FieldName", "Kind");
        builder.AddComponentParameter(13, "Caption", "Type");
        builder.AddComponentParameter(14, "Width", "90px");
        builder.CloseComponent();

        // No caption is passed, so DataColumn leaves Caption unset for the description column.
        DataColumn(builder, 4, "Description", null, minWidth: 220);
        DataColumn(builder, 5, "AssignedTo.Name", "Assigned to", width: "140px");

        builder.OpenComponent<DateColumn>(20);
        builder.AddComponentParameter(21, "VisibleIndex", 6);
        builder.AddComponentParameter(22, "FieldName", "DueDate");
        builder.AddComponentParameter(23, "Caption", "Due");
        builder.CloseComponent();

        DataColumn(builder, 7, "Status.Name", "Status", width: "110px");
        DataColumn(builder, 8, "FollowUp", "Follow up", width: "85px");
        DataColumn(builder, 9, "IsClosed", "Closed", width: "75px");

        builder.OpenComponent<AuditColumns>(30);
        builder.CloseComponent();
    }

    /// <summary>
    /// Caption, Width and MinWidth are each added only when supplied. This lets a column have a
    /// fixed width, a minimum width, or neither.
    /// </summary>
    private static void DataColumn(RenderTreeBuilder builder, int visibleIndex, string fieldName, string? caption,
        string? width = null, int? minWidth = null)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        if (caption is not null)
        {
            builder.AddComponentParameter(3, "Caption", caption);
        }
        if (width is not null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }
        if (minWidth is int min)
        {
            builder.AddComponentParameter(5, "MinWidth", min);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// The pick lists are loaded one after another on the caller's context, then caseTrainees is
    /// loaded on that same context for the entity's current meeting. This overload does not call
    /// StateHasChanged itself.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        meetings = await DevelopmentPicks.MeetingsAsync(context);
        trainees = await TraineePicksAsync(context);
        actionBy = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.ActionBy);
        staff = await DevelopmentPicks.PeopleAsync(context);
        statuses = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.ActionStatus);

        await LoadCaseTraineesAsync(context);
    }

    /// <summary>
    /// The task is discarded, so this returns before the reload finishes. The parameterless
    /// overload re-renders on its own once the case trainees are in.
    /// </summary>
    protected override void OnEntityLoaded() => _ = LoadCaseTraineesAsync();

    /// <summary>Reloads the trainees with a case at the chosen meeting.</summary>
    private async Task LoadCaseTraineesAsync()
    {
        // Opens its own context from DbFactory, which is disposed when the method ends, so it does
        // not depend on any context the base page holds.
        await using var context = await DbFactory.CreateDbContextAsync();
        await LoadCaseTraineesAsync(context);

        // InvokeAsync runs the re-render on the component's dispatcher, which is needed because
        // this may finish on the discarded task from OnEntityLoaded.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Sets the trainees who have a case at the chosen meeting.</summary>
    private async Task LoadCaseTraineesAsync(HumanResourceDbContext context)
    {
        // Read without tracking, and only TraineeId is selected. A trainee with several cases at
        // the meeting collapses to one id in the hash set. With meeting id 0, the result is
        // whatever rows match 0.
        var rows = await context.CommitteeCases.AsNoTracking()
            .Where(c => c.CommitteeMeetingId == Entity.CommitteeMeetingId)
            .Select(c => c.TraineeId).ToListAsync();

        caseTrainees = rows.ToHashSet();
    }

    /// <summary>A decision is record-only, so follow-up, owner and due date do not apply.</summary>
    private void OnKindChanged()
    {
        // Only Decision clears fields. Any other kind leaves owner, due date and follow-up as they
        // are.
        if (Entity.Kind == CommitteeItemKind.Decision)
        {
            Entity.FollowUp = false;
            Entity.ActionById = null;
            Entity.AssignedToId = null;
            Entity.DueDate = null;
        }
    }

    protected override void PrepareForSave(CommitteeAction entity)
    {
        // The base preparation runs first. OnKindChanged then runs again, so a decision never
        // saves with an owner, due date or follow-up, even if it was loaded or cloned with them.
        base.PrepareForSave(entity);

        OnKindChanged();

        // A closed action needs no further follow-up.
        if (entity.IsClosed)
        {
            entity.FollowUp = false;
        }
    }

    protected override IQueryable<CommitteeAction> ApplySearch(
        IQueryable<CommitteeAction> query, string text)
    {
        // A row matches when any one of the serial number, description, trainee name or meeting
        // serial is like the pattern built from the search text.
        var pattern = LikePattern(text);
        return query.Where(a =>
            EF.Functions.Like(a.SerialNumber, pattern) ||
            EF.Functions.Like(a.Description, pattern) ||
            EF.Functions.Like(a.Trainee.Employee.Name, pattern) ||
            EF.Functions.Like(a.CommitteeMeeting.SerialNumber!, pattern));
    }

    /// <summary>
    /// TraineeId is the selector handed to InScope. Rows are ordered newest first, and Id breaks
    /// ties between rows with the same CreatedUtc.
    /// </summary>
    protected override IQueryable<CommitteeAction> Query(HumanResourceDbContext context) =>
        InScope(context.CommitteeActions
                .Include(a => a.CommitteeMeeting)
                .Include(a => a.Trainee).ThenInclude(t => t.Employee)
                .Include(a => a.AssignedTo)
                .Include(a => a.Status), a => a.TraineeId)
            .OrderByDescending(a => a.CreatedUtc).ThenByDescending(a => a.Id);

    /// <summary>
    /// Copies the scalar and audit fields only. Navigation properties such as CommitteeMeeting,
    /// Trainee, AssignedTo and Status are not copied, so they are null on the clone.
    /// </summary>
    protected override CommitteeAction Clone(CommitteeAction a) => new()
    {
        Id = a.Id,
        SerialNumber = a.SerialNumber,
        CommitteeMeetingId = a.CommitteeMeetingId,
        TraineeId = a.TraineeId,
        Kind = a.Kind,
        Description = a.Description,
        ActionById = a.ActionById,
        AssignedToId = a.AssignedToId,
        DueDate = a.DueDate,
        StatusId = a.StatusId,
        FollowUp = a.FollowUp,
        Remarks = a.Remarks,
        RemarkDate = a.RemarkDate,
        IsClosed = a.IsClosed,

        CreatedUtc = a.CreatedUtc,
        CreatedBy = a.CreatedBy,
        UpdatedUtc = a.UpdatedUtc,
        UpdatedBy = a.UpdatedBy,
    };

    /// <summary>
    /// Joins the editable values with "|", writing dates in the round-trip "o" format. Id,
    /// SerialNumber and the audit fields are left out, so changing them alone does not alter the
    /// string.
    /// </summary>
    protected override string Fingerprint(CommitteeAction e) => string.Join("|",
        e.CommitteeMeetingId, e.TraineeId, e.Kind, e.Description,
        e.ActionById, e.AssignedToId, e.DueDate?.ToString("o"), e.StatusId,
        e.FollowUp, e.Remarks, e.RemarkDate?.ToString("o"), e.IsClosed);

    /// <summary>
    /// Navigations are read with null-conditional access, so a missing meeting, trainee, assignee
    /// or status exports as empty. ActionById and RemarkDate are not exported.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Action No", e => e.SerialNumber),
        Col("Meeting", e => e.CommitteeMeeting?.SerialNumber),
        Col("Trainee", e => e.Trainee?.Employee?.Name),
        Col("Type", e => e.Kind),
        Col("Description", e => e.Description),
        Col("Assigned to", e => e.AssignedTo?.Name),
        Col("Due", e => e.DueDate),
        Col("Status", e => e.Status?.Name),
        Col("Follow up", e => e.FollowUp),
        Col("Closed", e => e.IsClosed),
        Col("Remarks", e => e.Remarks),
    ];

    /// <summary>
    /// Applied to the page class, so it renders with RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
