/*
 * Builds the weekly roster entry page: a header form for serial, week start, week range and notes,
 * an editable table with one row per employee and seven typed shift cells, and the column set for
 * the list of saved rosters. Every edit callback writes straight into `Entity` and its lines, and
 * totals, head counts and cell styles are recomputed from that state on each render.
 * `OnLoadedAsync` fills the shared `employees` list and the `leaveDays` map. Both feed the
 * employee choices, the role defaults and the leave marking. Changing the week snaps the date and
 * reloads leave, and JS keyboard handling is bound once after render. On save,
 * `ValidateBeforeSaveAsync` can block the save, `PrepareForSave` runs the roster rules, and
 * `UpdateAsync` replaces the stored lines.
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
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.HumanResourceModule;

[Authorize(Policy = "PageAccess")]
[Route("/human-resource/weekly-roster")]
[WeeklyRosters.NoPrerenderRenderModeAttribute]
public class WeeklyRosters : HrEntryPage<WeeklyRoster>
{
    /// <summary>
    /// The print column appends a roster id to this route, so roster 42 links to
    /// `/human-resource/weekly-roster/print/42`.
    /// </summary>
    public const string PrintRoute = "/human-resource/weekly-roster/print";
    /// <summary>
    /// The static counter is shared by every instance for the life of the process and is never
    /// reset, so the first page gets `roster-lines-1`, the next `roster-lines-2`, and so on.
    /// </summary>
    private static int instanceCount;
    /// <summary>
    /// This id is put on the lines wrapper div and passed to both JS calls, so the script only
    /// works on this page's table.
    /// </summary>
    private readonly string rootId = $"roster-lines-{++instanceCount}";

    // Keyboard entry on the shift cells comes from the shared document
    // lines script, so the behaviour matches every other grid.
    private bool keyboardBound;
    /// <summary>
    /// `AddLine` sets this flag and `OnAfterRenderAsync` consumes it, once the new row exists in
    /// the DOM.
    /// </summary>
    private bool shouldFocusNewRow;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    // Every employee, inactive ones too - an employee who has since left
    // should not vanish from an old roster.
    private List<Employee> employees = [];

    // Approved leave in the displayed week, employee id -> days off.
    // Only used to mark a shift cell, never to fill one in.
    private Dictionary<int, HashSet<int>> leaveDays = [];

    /// <summary>
    /// No field pairs are listed, so `EntryScreen` gets an empty array.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields = Array.Empty<(string, string)>();

    /// <summary>
    /// A disabled page renders only `NotFoundContent` and stops. Otherwise the page hands itself to
    /// `EntryScreen` as `IEntryScreen`, together with the form and grid-column fragments.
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
        builder.AddComponentParameter(2, "Title", "Weekly Roster");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)RenderFields);
        builder.AddComponentParameter(156, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
        // The layout holds four items in order: serial, week start, read-only week range, and
        // notes.
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayoutItem>(10);
            form.AddComponentParameter(11, "Caption", "Roster No");
            form.AddComponentParameter(12, "ColSpanMd", 2);
            form.AddComponentParameter(13, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(14);
                item.AddComponentParameter(15, "InputId", SerialInputId);
                item.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
                item.AddComponentParameter(17, "Text", Entity.SerialNumber);
                // The typed text goes straight into the entity. It is checked only when
                // `ValidateBeforeSaveAsync` runs.
                item.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => { Entity.SerialNumber = value; }));
                item.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(21);
            form.AddComponentParameter(22, "Caption", "Week starting");
            form.AddComponentParameter(23, "ColSpanMd", 2);
            form.AddComponentParameter(24, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(25);
                item.AddComponentParameter(26, "InputId", "rosterWeekInput");
                item.AddComponentParameter(27, "AutoFocus", (bool?)true);
                item.AddComponentParameter(28, "Date", Entity.WeekStart);
                // The new date is stored first because `WeekChangedAsync` snaps it and loads leave
                // for the snapped week. Reversing the order would snap and query the old week.
                item.AddComponentParameter(29, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async (DateTime value) =>
                {
                    Entity.WeekStart = value;
                    await WeekChangedAsync();
                }));
                item.AddComponentParameter(30, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.WeekStart));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(32);
            form.AddComponentParameter(33, "Caption", "Week");
            form.AddComponentParameter(34, "ColSpanMd", 3);
            form.AddComponentParameter(35, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(36);
                // The text is recomputed from `WeekStart` and `WeekEnd` on every render and can't
                // be edited.
                item.AddComponentParameter(37, "Text", WeekText);
                item.AddComponentParameter(38, "ReadOnly", true);
                item.AddComponentParameter(39, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(40, "InputId", "rosterWeekText");
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(42);
            form.AddComponentParameter(43, "Caption", "Notes");
            form.AddComponentParameter(44, "ColSpanMd", 5);
            form.AddComponentParameter(45, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(46);
                item.AddComponentParameter(47, "InputId", "rosterNotesInput");
                item.AddComponentParameter(48, "NullText", "#site cover, holidays, who to call - optional");
                item.AddComponentParameter(49, "Text", Entity.Notes);
                item.AddComponentParameter(50, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => { Entity.Notes = value; }));
                item.AddComponentParameter(51, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "d-flex align-items-center gap-2 mt-2 mb-1");
        builder.AddMarkupContent(55, "<strong>Shifts</strong>\r\n                ");
        builder.OpenComponent<StatusBadge>(56);
        builder.AddComponentParameter(57, "Tone", BadgeTone.Info);
        // The count and total are rebuilt from the lines on every render. For example, three lines
        // of 38, 40 and 22.5 hours show "3 staff, 100.5 hours".
        builder.AddComponentParameter(58, "Text", $"{Entity.Lines.Count} staff, {TotalText(GrandTotal)} hours");
        builder.AddComponentParameter(59, "Id", "rosterTotals");
        builder.CloseComponent();
        builder.AddMarkupContent(61, "<span class=\"text-muted small\">Type shift times like 9:00 - 17:00. Leave blank or type OFF for a day off.</span>\r\n                ");
        builder.OpenComponent<DxButton>(62);
        builder.AddComponentParameter(63, "Text", "All active staff");
        builder.AddComponentParameter(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddAllStaff));
        builder.AddComponentParameter(65, "Id", "rosterAddAll");
        builder.AddComponentParameter(66, "title", "Add every active employee not yet on the roster");
        // A tabindex of -1 keeps the toolbar buttons out of the tab sequence, so tabbing moves
        // through the grid cells.
        builder.AddComponentParameter(67, "tabindex", "-1");
        builder.AddComponentParameter(68, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(69, "RenderStyleMode", ButtonRenderStyleMode.Text);
        builder.AddComponentParameter(70, "CssClass", "ms-auto");
        builder.CloseComponent();
        builder.OpenComponent<DxButton>(72);
        builder.AddComponentParameter(73, "Text", "Copy last week");
        builder.AddComponentParameter(74, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLastWeekAsync));
        builder.AddComponentParameter(75, "Id", "rosterCopyLast");
        builder.AddComponentParameter(76, "title", "Fill the roster from the week before");
        builder.AddComponentParameter(77, "tabindex", "-1");
        builder.AddComponentParameter(78, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(79, "RenderStyleMode", ButtonRenderStyleMode.Text);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "doc-lines roster-lines");
        builder.AddAttribute(83, "id", rootId);
        builder.OpenElement(84, "table");
        builder.AddAttribute(85, "class", "table table-sm align-middle mb-2");

        builder.OpenElement(86, "thead");
        builder.OpenElement(87, "tr");
        builder.AddMarkupContent(88, "<th class=\"roster-employee\">Employee</th>");
        builder.AddMarkupContent(89, "<th class=\"roster-role\">Role</th>");
        // Each header shows the first three letters of `RosterRules.DayNames[day]` and the date
        // `WeekStart` plus `day`. Day 3 is therefore three days after the week start.
        for (var day = 0; day < 7; day++)
        {
            builder.OpenElement(90, "th");
            builder.AddAttribute(91, "class", "roster-day");
            builder.AddContent(92, RosterRules.DayNames[day].Substring(0, 3));
            builder.AddContent(93, " ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "text-muted fw-normal");
            builder.AddContent(96, Entity.WeekStart.AddDays(day).ToString("dd/MM"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(97, "<th class=\"roster-total text-end\">Total Hours</th>\r\n                            <th class=\"roster-actions\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(99, "tbody");
        foreach (var line in Entity.Lines)
        {
            builder.OpenElement(100, "tr");
            // Keying the row on the line object lets the renderer match rows by identity. Removing
            // a middle row then doesn't shift typed text or combo state into its neighbour.
            builder.SetKey(line);

            builder.OpenElement(101, "td");
            builder.AddAttribute(102, "class", "roster-employee");
            builder.OpenComponent<LookupComboBox<Employee>>(103);
            // The choices are recomputed for each row, so an employee already on another row is
            // offered only on that row.
            builder.AddComponentParameter(104, "Data", ChoicesFor(line));
            builder.AddComponentParameter(105, "Value", line.EmployeeId);
            builder.AddComponentParameter(106, "ValueChanged", EventCallback.Factory.Create<int>(this, (int id) => EmployeePicked(line, id)));
            builder.AddComponentParameter(107, "NullText", "Pick the employee");
            builder.AddComponentParameter(108, "ItemLabel", "employee");
            builder.AddComponentParameter(109, "ValidationEnabled", false);
            builder.AddComponentParameter(110, "CssClass", "roster-line-employee");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(112, "td");
            builder.AddAttribute(113, "class", "roster-role");
            builder.OpenComponent<DxTextBox>(114);
            builder.AddComponentParameter(115, "NullText", "Role");
            builder.AddComponentParameter(116, "CssClass", "roster-line-role");
            builder.AddComponentParameter(117, "Text", line.Role);
            builder.AddComponentParameter(118, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => { line.Role = value; }));
            builder.AddComponentParameter(119, "TextExpression", (Expression<Func<string>>)(() => line.Role));
            builder.CloseComponent();
            builder.CloseElement();

            for (var d = 0; d < 7; d++)
            {
                // The loop variable is copied because the `TextChanged` lambda runs later.
                // Capturing `d` directly would give every cell the value 7 after the loop ends.
                var day = d;
                // Leave is looked up once per cell and drives the placeholder, the tooltip and the
                // CSS class. The cell text is left alone.
                var onLeave = OnLeave(line.EmployeeId, day);
                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "roster-day");
                builder.OpenComponent<DxTextBox>(122);
                builder.AddComponentParameter(123, "Text", line[day]);
                builder.AddComponentParameter(124, "TextChanged", EventCallback.Factory.Create<string>(this, (string text) => ShiftTyped(line, day, text)));
                builder.AddComponentParameter(125, "ValidationEnabled", (bool?)false);
                // The placeholder only shows while the cell is empty, so a typed shift on a leave
                // day hides "On leave" and only the leave class remains.
                builder.AddComponentParameter(126, "NullText", onLeave ? "On leave" : "OFF");
                builder.AddComponentParameter(127, "title", onLeave ? "On approved leave this day" : null);
                builder.AddComponentParameter(128, "CssClass", ShiftClass(line, day, onLeave));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(129, "td");
            builder.AddAttribute(130, "class", "roster-total text-end");
            // The row total is recomputed from the day texts on every render rather than read from
            // the stored `TotalHours`.
            builder.AddContent(131, TotalText(RosterRules.TotalHours(line)));
            builder.CloseElement();

            builder.OpenElement(133, "td");
            builder.AddAttribute(134, "class", "roster-actions text-nowrap");
            builder.OpenComponent<RowRemoveButton>(135);
            builder.AddComponentParameter(136, "CssClass", "doc-line-remove");
            // The line is removed by reference, so only this row goes even if two rows hold the
            // same values.
            builder.AddComponentParameter(137, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(line)));
            builder.AddComponentParameter(138, "Title", "Remove from the roster (Ctrl+Delete)");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // The footer appears only when there is at least one line.
        if (Entity.Lines.Count > 0)
        {
            builder.OpenElement(139, "tfoot");
            builder.OpenElement(140, "tr");
            builder.AddMarkupContent(141, "<th colspan=\"2\">Staff on shift</th>");
            for (var day = 0; day < 7; day++)
            {
                // The day is copied for the `Count` lambda. Each footer cell counts the rows whose
                // text for that day gives positive hours from `RosterRules.Hours`, so five rows
                // with two non-positive entries show 3.
                var d = day;
                builder.OpenElement(142, "th");
                builder.AddAttribute(143, "class", "roster-day");
                builder.AddContent(144, Entity.Lines.Count(l => RosterRules.Hours(l[d]) > 0));
                builder.CloseElement();
            }
            builder.OpenElement(145, "th");
            builder.AddAttribute(146, "class", "roster-total text-end");
            builder.AddAttribute(147, "id", "rosterGrandTotal");
            builder.AddContent(148, TotalText(GrandTotal));
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n                                <th></th>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<AddRowButton>(151);
        builder.AddComponentParameter(152, "Text", "Add employee");
        builder.AddComponentParameter(153, "CssClass", "add-line-btn");
        // `AddLine` appends a blank row and asks for the new row to be focused after the next
        // render.
        builder.AddComponentParameter(154, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
        builder.AddComponentParameter(155, "Title", "Add employee (Ctrl+L)");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The Week, Staff and Total hours columns have no field name and compute their text per row,
    /// so sorting is turned off on them.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(157);
        builder.AddComponentParameter(158, "VisibleIndex", 0);
        builder.AddComponentParameter(159, "FieldName", "SerialNumber");
        builder.AddComponentParameter(160, "Caption", "Roster No");
        builder.AddComponentParameter(161, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(163);
        builder.AddComponentParameter(164, "VisibleIndex", 1);
        builder.AddComponentParameter(165, "FieldName", "WeekStart");
        builder.AddComponentParameter(166, "Caption", "Week starting");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(168);
        builder.AddComponentParameter(169, "VisibleIndex", 2);
        builder.AddComponentParameter(170, "Caption", "Week");
        builder.AddComponentParameter(171, "MinWidth", 190);
        builder.AddComponentParameter(172, "AllowSort", (bool?)false);
        builder.AddComponentParameter(173, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(174, WeekOf((WeeklyRoster)context.DataItem))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(176);
        builder.AddComponentParameter(177, "VisibleIndex", 3);
        builder.AddComponentParameter(178, "Caption", "Staff");
        builder.AddComponentParameter(179, "Width", "80px");
        builder.AddComponentParameter(180, "AllowSort", (bool?)false);
        builder.AddComponentParameter(181, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(182, ((WeeklyRoster)context.DataItem).Lines.Count)));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(184);
        builder.AddComponentParameter(185, "VisibleIndex", 4);
        builder.AddComponentParameter(186, "Caption", "Total hours");
        builder.AddComponentParameter(187, "Width", "110px");
        builder.AddComponentParameter(188, "AllowSort", (bool?)false);
        builder.AddComponentParameter(189, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(190, TotalText(((WeeklyRoster)context.DataItem).TotalHours))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(192);
        builder.AddComponentParameter(193, "VisibleIndex", 5);
        builder.AddComponentParameter(194, "FieldName", "Notes");
        builder.AddComponentParameter(195, "MinWidth", 180);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(197);
        builder.CloseComponent();

        builder.OpenComponent<PrintColumn<WeeklyRoster>>(199);
        // Each row links to the print route with its own id, using the `PrintRoute` pattern.
        builder.AddComponentParameter(200, "HrefFor", (Func<WeeklyRoster, string>)(r => $"{PrintRoute}/{r.Id}"));
        builder.AddComponentParameter(201, "Title", "Preview and print the roster (Ctrl+P)");
        builder.CloseComponent();
    }

    protected override string EntityLabel => "roster";
    protected override string SequenceKey => "WeeklyRoster";
    /// <summary>
    /// The base page uses the label, sequence key and serial prefix; this page only supplies the
    /// values.
    /// </summary>
    protected override string SerialPrefix => "RS";

    /// <summary>
    /// The text uses the week start in "dd MMM yyyy" form, after the words "week of".
    /// </summary>
    protected override string DisplayName(WeeklyRoster entity) => $"week of {entity.WeekStart:dd MMM yyyy}";

    private string WeekText => WeekOf(Entity);

    /// <summary>
    /// Both ends show the weekday and date, and only the end shows the year.
    /// </summary>
    private static string WeekOf(WeeklyRoster roster) => $"{roster.WeekStart:ddd dd MMM} to {roster.WeekEnd:ddd dd MMM yyyy}";

    /// <summary>
    /// The sum uses per-line totals worked out from the current shift text, so unsaved edits are
    /// included.
    /// </summary>
    private decimal GrandTotal => Entity.Lines.Sum(RosterRules.TotalHours);

    /// <summary>
    /// "0.##" drops trailing zeros and keeps at most two decimals, so 40 shows as "40", 37.5 as
    /// "37.5" and 7.126 as "7.13". The decimal separator follows the current culture.
    /// </summary>
    private static string TotalText(decimal hours) => hours.ToString("0.##");

    /// <summary>
    /// A new roster starts at the week after the one that contains `Today`, as worked out by
    /// `RosterRules.WeekStartOf`.
    /// </summary>
    protected override WeeklyRoster CreateNew() => new() { WeekStart = RosterRules.WeekStartOf(Today).AddDays(7) };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Employees are read without tracking and ordered by serial number. This order is also the
        // order of the combo choices and of the rows `AddAllStaff` adds.
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();
        // Leave is fetched for whatever week the entity holds at load time.
        leaveDays = await RosterRules.LeaveDaysAsync(context, Entity.WeekStart);
    }

    /// <summary>
    /// The leave reload is started but not awaited, so the page can render before it finishes.
    /// `LoadLeaveAsync` then re-renders through `StateHasChanged`.
    /// </summary>
    protected override void OnEntityLoaded() => LoadLeaveAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The base render hook runs first. A disabled page renders no table, so it returns before
        // any JS call.
        await base.OnAfterRenderAsync(firstRender);
        if (Disabled) return;
        if (!keyboardBound)
        {
            // The flag is set before the await, so a render that overlaps the interop call won't
            // bind the script a second time.
            keyboardBound = true;
            await JS.InvokeVoidAsync("documentLines.init", rootId);
        }
        if (shouldFocusNewRow)
        {
            // The flag is cleared before the call, so a failing focus call isn't retried on every
            // later render.
            shouldFocusNewRow = false;
            await JS.InvokeVoidAsync("documentLines.focusLastRow", rootId);
        }
    }

    private async Task WeekChangedAsync()
    {
        // The year guard skips snapping for an empty or default date such as `DateTime.MinValue`,
        // whose year is 1. Leave is still reloaded for it.
        if (Entity.WeekStart.Year > 1900) Entity.WeekStart = RosterRules.WeekStartOf(Entity.WeekStart);
        await LoadLeaveAsync();
    }

    private async Task LoadLeaveAsync()
    {
        // Each call opens its own context, and `await using` disposes it after the query.
        await using var context = await DbFactory.CreateDbContextAsync();
        leaveDays = await RosterRules.LeaveDaysAsync(context, Entity.WeekStart);
        // `InvokeAsync` runs `StateHasChanged` on the renderer's context, so this works when the
        // method resumes elsewhere.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// An employee with no entry is never on leave. This includes an unpicked row whose id is 0.
    /// </summary>
    private bool OnLeave(int employeeId, int day) => leaveDays.TryGetValue(employeeId, out var days) && days.Contains(day);

    /// <summary>
    /// The row's own employee always stays, even if inactive. Other employees must be active and
    /// absent from every row. With A on row 1, B active and unused, and C inactive, row 1 offers A
    /// and B and a new row offers only B.
    /// </summary>
    private IEnumerable<Employee> ChoicesFor(RosterLine line) => employees.Where(e => e.Id == line.EmployeeId || (e.IsActive && Entity.Lines.All(l => l.EmployeeId != e.Id)));

    // The role defaults to the employee's designation - it stays
    // editable, and typing one never touches the employee's own record.
    private void EmployeePicked(RosterLine line, int employeeId)
    {
        // The employee is stored first. The role is then filled from the designation only when it
        // is blank, so a typed role survives a change of employee.
        line.EmployeeId = employeeId;
        if (string.IsNullOrWhiteSpace(line.Role)) line.Role = employees.FirstOrDefault(e => e.Id == employeeId)?.Designation;
    }

    /// <summary>
    /// Typed text is stored only after `RosterRules.Normalise`, so the cell shows the normalised
    /// form on the next render.
    /// </summary>
    private static void ShiftTyped(RosterLine line, int day, string? text) => line[day] = RosterRules.Normalise(text);

    // Styles the day cell, never touching its contents.
    private static string ShiftClass(RosterLine line, int day, bool onLeave)
        => "roster-line-shift"
           + (RosterRules.TryParse(line[day], out _, out _, out _) ? string.Empty : " roster-shift-wrong")
           + (onLeave ? " roster-shift-leave" : string.Empty);

    private void AddLine()
    {
        // The new line has no employee picked, and that unpicked state is what `AddAllStaff` later
        // clears away.
        Entity.Lines.Add(new RosterLine());
        shouldFocusNewRow = true;
    }

    /// <summary>
    /// The line is removed by reference, matching the key used on each row.
    /// </summary>
    private void Remove(RosterLine line) => Entity.Lines.Remove(line);

    private void AddAllStaff()
    {
        // Unpicked rows are dropped first, so a blank row doesn't stay above the added staff.
        // Existing picked rows and their shifts are kept.
        Entity.Lines.RemoveAll(l => l.EmployeeId == 0);
        // Each active employee who is not on any row gets a new row, in the `employees` order,
        // with the designation as the role.
        foreach (var employee in employees.Where(e => e.IsActive && Entity.Lines.All(l => l.EmployeeId != e.Id)))
        {
            Entity.Lines.Add(new RosterLine { EmployeeId = employee.Id, Role = employee.Designation });
        }
        // The message only appears when the roster is still empty after adding.
        if (Entity.Lines.Count == 0) ShowInfo("There is no active employee to add - add them under Employees first.");
    }

    private async Task CopyLastWeekAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // The query takes the latest saved roster whose week starts strictly before this one and
        // that isn't this roster. A roster for this same week is never copied.
        var week = RosterRules.WeekStartOf(Entity.WeekStart);
        var previous = await context.WeeklyRosters.AsNoTracking()
            .Include(r => r.Lines)
            .Where(r => r.WeekStart < week && r.Id != Entity.Id)
            .OrderByDescending(r => r.WeekStart)
            .FirstOrDefaultAsync();
        // When nothing is found the current lines stay untouched and only a message is shown.
        if (previous is null)
        {
            ShowInfo("There is no earlier roster to copy.");
            return;
        }
        // Lines for inactive employees are dropped from the copy. Lines for employees missing from
        // the list are dropped too.
        var active = employees.Where(e => e.IsActive).Select(e => e.Id).ToHashSet();
        // The lines are replaced wholesale, so any unsaved rows on the page are lost.
        Entity.Lines = RosterRules.CopyLines(previous.Lines.Where(l => active.Contains(l.EmployeeId)));
        ShowInfo($"Filled from {previous.SerialNumber} (week of {previous.WeekStart:dd MMM}). Days on leave this week are marked - check them.");
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // `RosterRules.Problems` gets a lookup that turns an employee id into a name, or null when
        // the id is unknown.
        var problems = RosterRules.Problems(Entity, id => employees.FirstOrDefault(e => e.Id == id)?.Name);
        if (problems.Count == 0)
        {
            // The same-week check opens a database context only when the rules found nothing,
            // which saves the round trip when the save would fail anyway.
            await using var context = await DbFactory.CreateDbContextAsync();
            if (await RosterRules.SameWeekAsync(context, Entity) is { } existing)
            {
                problems.Add($"The week of {existing.WeekStart:dd MMM yyyy} already has roster {existing.SerialNumber} - open that one.");
            }
        }
        if (problems.Count > 0)
        {
            // At most four messages are shown, joined by spaces, and the false return stops the
            // save.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }
        return true;
    }

    protected override void PrepareForSave(WeeklyRoster entity)
    {
        // The base preparation runs first, then `RosterRules.Prepare` updates the roster itself.
        base.PrepareForSave(entity);
        RosterRules.Prepare(entity);
    }

    // Replace the lines wholesale - a roster's shifts are never edited
    // piecemeal, and updating an existing line would have to guess which
    // row corresponds to which.
    protected override async Task UpdateAsync(HumanResourceDbContext context, WeeklyRoster entity)
    {
        // The stored lines are loaded and marked for deletion. Then every edited line is re-added
        // as new.
        var oldLines = await context.RosterLines.Where(l => l.WeeklyRosterId == entity.Id).ToListAsync();
        context.RosterLines.RemoveRange(oldLines);
        foreach (var line in entity.Lines)
        {
            // Zeroing the id makes each line look unsaved to EF Core, so it is inserted rather
            // than matched to a deleted row. The roster id ties it back to this roster.
            line.Id = 0;
            line.WeeklyRosterId = entity.Id;
            // Clearing the navigations stops `Update` from also attaching the referenced employee
            // and roster objects through the lines.
            line.Employee = null!;
            line.WeeklyRoster = null!;
        }
        context.Update(entity);
    }

    protected override IQueryable<WeeklyRoster> ApplySearch(IQueryable<WeeklyRoster> query, string text)
    {
        // `LikePattern` builds the pattern from the search text. A roster matches on its serial,
        // its notes, or any line's employee name or role.
        var pattern = LikePattern(text);
        return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern) || EF.Functions.Like(r.Notes, pattern)
                             || r.Lines.Any(l => EF.Functions.Like(l.Employee!.Name, pattern) || EF.Functions.Like(l.Role, pattern)));
    }

    /// <summary>
    /// Lines load in `SortOrder` with their employees, and rosters are listed newest week first,
    /// with higher ids first within the same week.
    /// </summary>
    protected override IQueryable<WeeklyRoster> Query(HumanResourceDbContext context)
        => context.WeeklyRosters.Include(r => r.Lines.OrderBy(l => l.SortOrder)).ThenInclude(l => l.Employee)
                  .OrderByDescending(r => r.WeekStart).ThenByDescending(r => r.Id);

    /// <summary>
    /// The copy builds new line objects with the same field values. Edits to the copy then don't
    /// reach the source lines, and the employee navigation is not carried over.
    /// </summary>
    protected override WeeklyRoster Clone(WeeklyRoster source) => new()
    {
        Id = source.Id, SerialNumber = source.SerialNumber, CreatedUtc = source.CreatedUtc, CreatedBy = source.CreatedBy, UpdatedUtc = source.UpdatedUtc, UpdatedBy = source.UpdatedBy,
        WeekStart = source.WeekStart, Notes = source.Notes,
        Lines = source.Lines.OrderBy(l => l.SortOrder).Select(l => new RosterLine
        {
            Id = l.Id, WeeklyRosterId = l.WeeklyRosterId, EmployeeId = l.EmployeeId, Role = l.Role,
            Monday = l.Monday, Tuesday = l.Tuesday, Wednesday = l.Wednesday, Thursday = l.Thursday, Friday = l.Friday, Saturday = l.Saturday, Sunday = l.Sunday,
            TotalHours = l.TotalHours, SortOrder = l.SortOrder
        }).ToList()
    };

    /// <summary>
    /// Only the week date, the notes and each line's employee, role and seven days are included.
    /// Ids, audit fields, stored totals and sort order can't change the result. Line order does
    /// count, and null values join as empty text.
    /// </summary>
    protected override string Fingerprint(WeeklyRoster e) => string.Join("|",
        e.WeekStart.Date, e.Notes,
        string.Join(";", e.Lines.Select(l => string.Join(",",
            l.EmployeeId, l.Role, l.Monday, l.Tuesday, l.Wednesday, l.Thursday, l.Friday, l.Saturday, l.Sunday))));

    /// <summary>
    /// The Shifts export writes each line in `SortOrder` as the name, the role in brackets, then
    /// the seven three-letter day names with their text or "OFF". A line without a loaded employee
    /// exports an empty name.
    /// </summary>
    protected override IReadOnlyList<EntryPage<WeeklyRoster, HumanResourceDbContext>.ExportColumn> ExportColumns { get; } =
    [
        Col("Roster No", e => e.SerialNumber),
        Col("Week starting", e => e.WeekStart),
        Col("To", e => e.WeekEnd),
        Col("Staff", e => e.Lines.Count),
        Col("Total hours", e => e.TotalHours),
        Col("Shifts", e => string.Join("; ", e.Lines.OrderBy(l => l.SortOrder).Select(l =>
            l.Employee?.Name + " (" + l.Role + "): " + string.Join(", ", Enumerable.Range(0, 7).Select(d => RosterRules.DayNames[d].Substring(0, 3) + " " + (l[d] ?? "OFF")))))),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// The page's class attribute uses this attribute to pick its render mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The mode returned here is interactive with prerendering turned off.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
