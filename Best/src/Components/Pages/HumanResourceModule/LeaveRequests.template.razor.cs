/*
 * A Blazor page for entering, listing and exporting leave requests, built on a generic HR entry
 * base that owns the entity, the grid load and the save. The base calls the overrides here:
 * OnLoadedAsync fills the employee and holiday lists, ValidateBeforeSaveAsync checks the rules,
 * overlaps and comp-off cover, PrepareForSave derives the day count and the decision stamp, and
 * AfterSavedAsync writes approved days into Attendance. The holiday list is shared state that the
 * validation, the save, the post-save message and the live "Working days" box all count against.
 * BuildRenderTree hands an EntryScreen two fragments: one for the form fields and one for the grid
 * columns.
 */
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Best.Components.Pages.HumanResourceModule;

// HR -> Leave (requests / applications). LV-000001, LV-000002, ...
//
// An approval writes its days through into Attendance.
//
// The employee list is EXTRA page state: the base only knows about the entity, the
// grid load and the save - everything else is the page's own business.
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/leave")]
[LeaveRequests.NoPrerenderRenderMode]
public class LeaveRequests : HrEntryPage<LeaveRequest>
{
    protected override string SequenceKey => "Leave";
    protected override string SerialPrefix => "LV";
    protected override string EntityLabel => "leave";

    /// <summary>
    /// Falls back to the loaded employee list when the navigation is null. Clone leaves Employee
    /// unset, so a cloned entity with EmployeeId 7 still gets employee 7's name. With neither
    /// source available it returns an empty string, never null.
    /// </summary>
    protected override string DisplayName(LeaveRequest entity) =>
        entity.Employee?.Name
        ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name
        ?? string.Empty;

    // Leavers stay pickable while they hold a record - see EmployeeChoices below.
    private List<Employee> employees = [];

    // The holidays, left out of a leave's day count. Loaded with the page and
    // re-read before each save.
    private List<DateTime> holidays = [];

    /// <summary>
    /// Passed to EntryScreen as its ValidatedFields parameter. It is empty, and every input below
    /// sets ValidationEnabled to false, so all checking happens in ValidateBeforeSaveAsync.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields = [];

    // Inactive (leavers) are no longer picked for NEW leave - but the one a record
    // already carries is ALWAYS here, or the open record could not be re-saved.
    private IEnumerable<Employee> EmployeeChoices => employees
        .Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    /// <summary>
    /// Built once per page instance by the property initializer. The Employee columns rely on the
    /// navigation being loaded; Query includes it, and on a row without it those cells are null.
    /// Enum values are exported as their labels, not as numbers.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Leave No", e => e.SerialNumber),
        Col("Employee Code", e => e.Employee?.SerialNumber),
        Col("Employee", e => e.Employee?.Name),
        Col("Type", e => EnumOption<LeaveType>.Label(e.LeaveType)),
        Col("From", e => e.FromDate),
        Col("To", e => e.ToDate),
        Col("Half day", e => e.HalfDay),
        Col("Days", e => e.Days),
        Col("Status", e => EnumOption<LeaveStatus>.Label(e.Status)),
        Col("Reason", e => e.Reason),
        Col("Decision note", e => e.DecisionNote),
        Col("Decided on", e => e.DecidedOn),
        Col("Decided by", e => e.DecidedBy),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// A new leave starts as a one-day window on today. Days is left alone here because
    /// PrepareForSave always computes it from the window.
    /// </summary>
    protected override LeaveRequest CreateNew() => new()
    {
        FromDate = Today,
        ToDate = Today
    };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Loads every employee, leavers included, untracked and ordered by code. EmployeeChoices
        // does the filtering at render time, so a record's own inactive employee can still be
        // shown.
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();
        // Only the dates are kept, since the day counting and the holiday-left-out checks need
        // nothing else.
        holidays = await context.Holidays.AsNoTracking().Select(h => h.Date).ToListAsync();
    }

    // Against a FRESH context, not the page's own.
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Re-read, so a freshly added holiday counts before its own days are saved.
        await using (var reader = await DbFactory.CreateDbContextAsync())
        {
            // A short-lived reader context, disposed straight away. The refreshed list replaces
            // the field, so the save and the form that follow count against it too.
            holidays = await reader.Holidays.AsNoTracking().Select(h => h.Date).ToListAsync();
        }

        // The basic rule check on the entity and holidays. The result has to be a mutable list
        // because the overlap and cover messages are appended to it below.
        var problems = LeaveRules.Problems(Entity, holidays);

        // Overlap and comp-off cover are checked only when the basic rules pass and the leave is
        // Applied or Approved. A Rejected leave, or any other status, skips both, so it may sit on
        // top of another leave.
        if (problems.Count == 0 && Entity.Status is LeaveStatus.Applied or LeaveStatus.Approved)
        {
            // One fresh context is shared by the overlap query and the comp-off query, and it is
            // disposed when the method returns.
            await using var fresh = await DbFactory.CreateDbContextAsync();

            // Returns a clashing leave or null. The message quotes the clash's serial and its
            // dates in short date format.
            var overlap = await LeaveRules.OverlapAsync(fresh, Entity);
            if (overlap != null)
            {
                problems.Add($"This employee already has leave {overlap.SerialNumber} from {overlap.FromDate:d} to {overlap.ToDate:d}.");
            }

            // Comp-off cover for the days the leave counts.
            var coverage = await CompOffs.LeaveProblemAsync(
                fresh, Entity, LeaveRules.CountDays(
                    Entity.FromDate, Entity.ToDate, Entity.HalfDay, holidays));

            // A null result means the days are covered; otherwise the returned text is added as
            // one more problem.
            if (coverage != null)
            {
                problems.Add(coverage);
            }
        }

        // All the collected problems are shown at once, joined by spaces, rather than stopping at
        // the first. Returning false reports to the base that validation failed.
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    // The day count is COMPUTED from the window - never typed.
    protected override void PrepareForSave(LeaveRequest entity)
    {
        base.PrepareForSave(entity);

        // Day resolution only.
        entity.FromDate = entity.FromDate.Date;
        entity.ToDate = entity.ToDate.Date;

        // CountDays: the holidays left out pay nothing.
        entity.Days = LeaveRules.CountDays(
            entity.FromDate, entity.ToDate, entity.HalfDay, holidays);

        // The decision is stamped only when none is recorded yet. A leave approved earlier and
        // then switched to Rejected keeps its first DecidedOn and DecidedBy, and moving back to
        // Applied does not clear them.
        if (entity.Status is LeaveStatus.Approved or LeaveStatus.Rejected
            && entity.DecidedOn == null)
        {
            entity.DecidedOn = Today;
            entity.DecidedBy = SignedInUser;
        }
    }

    // Rejected or still pending is not marked anywhere - and the days an earlier approval marked
    // are cleared.
    protected override async Task AfterSavedAsync(LeaveRequest entity, bool wasEditing)
    {
        // Attendance is written through a new context, separate from the page's own.
        await using var context = await DbFactory.CreateDbContextAsync();
        // Runs for every status: the leading comment says earlier marks are cleared for a leave
        // that is no longer approved. The returned count is used only in the approval message.
        var marked = await LeaveRules.ApplyToAttendanceAsync(context, entity, SignedInUser);

        // Only Approved writes into Attendance and is reported. Pending or Rejected has only had
        // the marks of an earlier approval removed.
        if (entity.Status != LeaveStatus.Approved) return;

        // Say what did NOT count - a holiday left out pays nothing, and a page that
        // said "4 days" there would be paying for them.
        var left = LeaveRules.HolidaysLeftOut(entity.FromDate, entity.ToDate, holidays).Count;

        // Worked example: with marked 3 and one holiday inside the window, it reads "Leave
        // LV-000003 approved - 3 day(s) marked in Attendance; 1 holiday(s) left out."; with no
        // holidays the clause after the semicolon is dropped. The holidays are the ones last read
        // from the database.
        ShowInfo(
            $"Leave {entity.SerialNumber} approved - {marked} day(s) marked in Attendance" +
            (left > 0 ? $"; {left} holiday(s) left out" : string.Empty) + ".");
    }

    protected override IQueryable<LeaveRequest> ApplySearch(IQueryable<LeaveRequest> query, string text)
    {
        // The search text goes through the base's LikePattern before use. The four LIKE tests are
        // OR-ed, so a match in any field returns the row. The navigation inside the filter is
        // translated to SQL, so filtering does not depend on the Include.
        var pattern = LikePattern(text);

        // Searchable on the employee's NAME, not just its code.
        return query.Where(l =>
            EF.Functions.Like(l.SerialNumber, pattern)
            || EF.Functions.Like(l.Employee.Name, pattern)
            || EF.Functions.Like(l.Employee.SerialNumber, pattern)
            || EF.Functions.Like(l.Reason, pattern));
    }

    /// <summary>
    /// Including Employee feeds the grid's employee cell, the export columns and DisplayName. Rows
    /// come newest FromDate first, and Id breaks ties so leaves sharing a start date keep a stable
    /// order.
    /// </summary>
    protected override IQueryable<LeaveRequest> Query(HumanResourceDbContext context) =>
        context.LeaveRequests
            .Include(l => l.Employee)
            .OrderByDescending(l => l.FromDate)
            .ThenByDescending(l => l.Id);

    // Every field but the Employee navigation.
    protected override LeaveRequest Clone(LeaveRequest source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,

        EmployeeId = source.EmployeeId,
        LeaveType = source.LeaveType,
        FromDate = source.FromDate,
        ToDate = source.ToDate,
        HalfDay = source.HalfDay,
        Days = source.Days,
        Status = source.Status,
        Reason = source.Reason,
        DecisionNote = source.DecisionNote,
        DecidedOn = source.DecidedOn,
        DecidedBy = source.DecidedBy,
    };

    /// <summary>
    /// The form fields, apart from the serial, joined with "|". Days and the decision stamp are
    /// left out because they are derived at save time. Dates are cut to .Date, so 10:30 and
    /// midnight on the same day give the same string.
    /// </summary>
    protected override string Fingerprint(LeaveRequest e) =>
        string.Join("|", e.EmployeeId, e.LeaveType, e.FromDate.Date, e.ToDate.Date, e.HalfDay,
            e.Status, e.Reason, e.DecisionNote);

    // ========================================================================================
    // Paint
    // ========================================================================================

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only the not-found content; no form or grid is built.
        if (Disabled)
        {
            builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The sequence numbers are fixed literals that Blazor uses to diff renders by position. A
        // new element needs its own unused constant, not a computed one.
        builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Leave");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The fields are laid out in a vertical-caption form layout. Each item's ChildContent
        // ignores the context object it is given.
        builder.AddAttribute(5, "Fields", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayout>(6);
            form.AddComponentParameter(7, "CssClass", "w-100 floating-form");
            form.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
            form.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<DxFormLayoutItem>(10);
                items.AddComponentParameter(11, "Caption", "Leave No");
                items.AddComponentParameter(12, "ColSpanMd", 3);
                items.AddAttribute(13, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(14);
                    // The input id comes from the base.
                    item.AddComponentParameter(15, "InputId", SerialInputId);
                    item.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
                    item.AddComponentParameter(17, "Text", Entity.SerialNumber);
                    // Each editor is bound two-way: the Changed callback writes into Entity, and
                    // the expression identifies the bound property.
                    item.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                    item.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(21);
                items.AddComponentParameter(22, "Caption", "Employee");
                items.AddComponentParameter(23, "ColSpanMd", 6);
                items.AddAttribute(24, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<LookupComboBox<Employee>>(25);
                    // EmployeeChoices is re-evaluated on every render, so opening another record
                    // refreshes which leavers are offered.
                    item.AddComponentParameter(26, "Data", EmployeeChoices);
                    item.AddComponentParameter(27, "InputId", "leaveEmployeeInput");
                    item.AddComponentParameter(28, "NullText", "#pick the employee");
                    item.AddComponentParameter(29, "ItemLabel", "employee");
                    // Picking an employee is not validated here; the employee is checked with the
                    // rest in ValidateBeforeSaveAsync.
                    item.AddComponentParameter(30, "ValidationEnabled", false);
                    item.AddComponentParameter(31, "Value", Entity.EmployeeId);
                    item.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.EmployeeId = value));
                    item.AddComponentParameter(33, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(35);
                items.AddComponentParameter(36, "Caption", "Leave type");
                items.AddComponentParameter(37, "ColSpanMd", 3);
                items.AddAttribute(38, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<EnumComboBox<LeaveType>>(39);
                    item.AddComponentParameter(40, "InputId", "leaveTypeInput");
                    item.AddComponentParameter(41, "ValidationEnabled", false);
                    item.AddComponentParameter(42, "Value", Entity.LeaveType);
                    item.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<LeaveType>(this, value => Entity.LeaveType = value));
                    item.AddComponentParameter(44, "ValueExpression", (Expression<Func<LeaveType>>)(() => Entity.LeaveType));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(46);
                items.AddComponentParameter(47, "Caption", "From");
                items.AddComponentParameter(48, "ColSpanMd", 3);
                items.AddAttribute(49, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<AppDateEdit<DateTime>>(50);
                    item.AddComponentParameter(51, "InputId", "leaveFromInput");
                    item.AddComponentParameter(52, "Date", Entity.FromDate);
                    item.AddComponentParameter(53, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.FromDate = value));
                    item.AddComponentParameter(54, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.FromDate));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(56);
                items.AddComponentParameter(57, "Caption", "To");
                items.AddComponentParameter(58, "ColSpanMd", 3);
                items.AddAttribute(59, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<AppDateEdit<DateTime>>(60);
                    item.AddComponentParameter(61, "InputId", "leaveToInput");
                    // The To picker gets MinDate set to the current From date, so the picker
                    // starts at From.
                    item.AddComponentParameter(62, "MinDate", (DateTime?)Entity.FromDate);
                    item.AddComponentParameter(63, "Date", Entity.ToDate);
                    item.AddComponentParameter(64, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.ToDate = value));
                    item.AddComponentParameter(65, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.ToDate));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(67);
                items.AddComponentParameter(68, "Caption", "Half day");
                items.AddComponentParameter(69, "ColSpanMd", 2);
                items.AddAttribute(70, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxCheckBox<bool>>(71);
                    item.AddComponentParameter(72, "CssClass", "leave-half-day");
                    // Ticking Half day changes the computed count on the next render and at save.
                    item.AddComponentParameter(73, "Checked", Entity.HalfDay);
                    item.AddComponentParameter(74, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.HalfDay = value));
                    item.AddComponentParameter(75, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.HalfDay));
                    item.AddAttribute(76, "ChildContent", (RenderFragment)(label => label.AddContent(77, "Half day")));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(79);
                items.AddComponentParameter(80, "Caption", "Working days");
                items.AddComponentParameter(81, "ColSpanMd", 2);
                items.AddAttribute(82, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(83);
                    // Recomputed on every render from the current window, half-day flag and
                    // holidays, so it tracks edits before saving. The "0.#" format shows 2 as "2"
                    // and 2.5 as "2.5", the same format the grid's Days column uses.
                    item.AddComponentParameter(84, "Text", LeaveRules.CountDays(Entity.FromDate, Entity.ToDate, Entity.HalfDay, holidays).ToString("0.#"));
                    item.AddComponentParameter(85, "ReadOnly", true);
                    item.AddComponentParameter(86, "ValidationEnabled", (bool?)false);
                    item.AddComponentParameter(87, "InputId", "leaveDaysInput");
                    item.CloseComponent();

                    // The note appears only when at least one holiday falls inside the window. Its
                    // wording comes from DaysText.
                    if (LeaveRules.HolidaysLeftOut(Entity.FromDate, Entity.ToDate, holidays).Count > 0)
                    {
                        item.OpenElement(88, "div");
                        item.AddAttribute(89, "class", "small text-muted mt-1");
                        item.AddAttribute(90, "id", "leaveHolidayNote");
                        item.AddContent(91, LeaveRules.DaysText(Entity.FromDate, Entity.ToDate, Entity.HalfDay, holidays));
                        item.CloseElement();
                    }
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(93);
                items.AddComponentParameter(94, "Caption", "Status");
                items.AddComponentParameter(95, "ColSpanMd", 2);
                items.AddAttribute(96, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    // Choosing Approved or Rejected here is what makes PrepareForSave stamp a
                    // decision, if none is recorded yet.
                    item.OpenComponent<EnumComboBox<LeaveStatus>>(97);
                    item.AddComponentParameter(98, "InputId", "leaveStatusInput");
                    item.AddComponentParameter(99, "ValidationEnabled", false);
                    item.AddComponentParameter(100, "Value", Entity.Status);
                    item.AddComponentParameter(101, "ValueChanged", EventCallback.Factory.Create<LeaveStatus>(this, value => Entity.Status = value));
                    item.AddComponentParameter(102, "ValueExpression", (Expression<Func<LeaveStatus>>)(() => Entity.Status));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(104);
                items.AddComponentParameter(105, "Caption", "Reason");
                items.AddComponentParameter(106, "ColSpanMd", 6);
                items.AddAttribute(107, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(108);
                    item.AddComponentParameter(109, "InputId", "leaveReasonInput");
                    item.AddComponentParameter(110, "NullText", "#why - optional");
                    item.AddComponentParameter(111, "Text", Entity.Reason);
                    item.AddComponentParameter(112, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Reason = value));
                    item.AddComponentParameter(113, "TextExpression", (Expression<Func<string>>)(() => Entity.Reason));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                items.OpenComponent<DxFormLayoutItem>(115);
                items.AddComponentParameter(116, "Caption", "Decision note");
                items.AddComponentParameter(117, "ColSpanMd", 6);
                items.AddAttribute(118, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(119);
                    item.AddComponentParameter(120, "InputId", "leaveDecisionInput");
                    // Optional text, saved as typed and part of the fingerprint.
                    item.AddComponentParameter(121, "NullText", "#approved / rejected because ... - optional");
                    item.AddComponentParameter(122, "Text", Entity.DecisionNote);
                    item.AddComponentParameter(123, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.DecisionNote = value));
                    item.AddComponentParameter(124, "TextExpression", (Expression<Func<string>>)(() => Entity.DecisionNote));
                    item.CloseComponent();
                }));
                items.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.AddAttribute(125, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(126);
            columns.AddComponentParameter(127, "VisibleIndex", 0);
            // FieldName strings must match the LeaveRequest property names exactly, or the column
            // has nothing to bind.
            columns.AddComponentParameter(128, "FieldName", "SerialNumber");
            columns.AddComponentParameter(129, "Caption", "Leave No");
            columns.AddComponentParameter(130, "Width", "100px");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(132);
            columns.AddComponentParameter(133, "VisibleIndex", 1);
            columns.AddComponentParameter(134, "Caption", "Employee");
            columns.AddComponentParameter(135, "MinWidth", 170);
            // The cell casts the row to LeaveRequest and shows the employee's Display text. It is
            // blank when the navigation was not loaded.
            columns.AddAttribute(136, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                cell.AddContent(137, ((LeaveRequest)context.DataItem).Employee?.Display);
            }));
            columns.CloseComponent();

            columns.OpenComponent<EnumColumn<LeaveType>>(139);
            columns.AddComponentParameter(140, "VisibleIndex", 2);
            columns.AddComponentParameter(141, "FieldName", "LeaveType");
            columns.AddComponentParameter(142, "Caption", "Type");
            columns.AddComponentParameter(143, "Width", "110px");
            columns.CloseComponent();

            columns.OpenComponent<DateColumn>(145);
            columns.AddComponentParameter(146, "VisibleIndex", 3);
            columns.AddComponentParameter(147, "FieldName", "FromDate");
            columns.AddComponentParameter(148, "Caption", "From");
            columns.CloseComponent();

            columns.OpenComponent<DateColumn>(150);
            columns.AddComponentParameter(151, "VisibleIndex", 4);
            columns.AddComponentParameter(152, "FieldName", "ToDate");
            columns.AddComponentParameter(153, "Caption", "To");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(155);
            columns.AddComponentParameter(156, "VisibleIndex", 5);
            columns.AddComponentParameter(157, "FieldName", "Days");
            columns.AddComponentParameter(158, "Caption", "Days");
            columns.AddComponentParameter(159, "Width", "70px");
            // Matches the "0.#" format of the form's Working days box.
            columns.AddComponentParameter(160, "DisplayFormat", "0.#");
            columns.CloseComponent();

            columns.OpenComponent<EnumColumn<LeaveStatus>>(162);
            columns.AddComponentParameter(163, "VisibleIndex", 6);
            columns.AddComponentParameter(164, "FieldName", "Status");
            columns.AddComponentParameter(165, "Width", "105px");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(167);
            columns.AddComponentParameter(168, "VisibleIndex", 7);
            columns.AddComponentParameter(169, "FieldName", "Reason");
            columns.AddComponentParameter(170, "MinWidth", 160);
            columns.CloseComponent();

            // The audit columns are added as their own component.
            columns.OpenComponent<AuditColumns>(172);
            columns.CloseComponent();

            // A narrow, unsorted column with a blank caption and no field.
            columns.OpenComponent<DxGridDataColumn>(174);
            columns.AddComponentParameter(175, "Caption", " ");
            columns.AddComponentParameter(176, "Width", "64px");
            columns.AddComponentParameter(177, "AllowSort", (bool?)false);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // Interactive, without prerendering.
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Used by the NoPrerenderRenderMode attribute on LeaveRequests, which selects the shared
        /// interactive, non-prerendered mode for this page.
        /// </summary>
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
