/*
 * Runs the Blazor entry page for an employee's relieving request, built by hand on a
 * RenderTreeBuilder instead of markup, on top of the HrEntryPage base, whose hooks it overrides
 * for loading, validation, saving, search and change tracking. The form fields edit the request,
 * and the saved request then moves through separate steps: accept, issue the No Due Certificate,
 * relieve, or withdraw. Each step runs in its own DbContext through StepAsync and then reloads the
 * request from the database. The assets of the chosen employee are read again whenever the
 * employee, the loaded request or a step changes, and they drive the hold badge and the asset
 * table. The notice days and the last working day are kept in step with each other and with the
 * request date.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Controls;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// A single-screen entry form for an employee's relieving request: raise
/// the request, see what the employee holds, accept it, and - once every asset is
/// back - issue the No Due Certificate that releases the final month's salary.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/relieving")]
[RelievingRequests.NoPrerenderMode]
public class RelievingRequests : HrEntryPage<RelievingRequest>
{
    /// <summary>
    /// An empty list, so EntryScreen receives no field pairs to validate. It is static and shared
    /// by every instance of the page.
    /// </summary>
    private readonly static (string, string)[] ValidatedFields = [];

    /// <summary>
    /// Used only by the print button, to open the certificate page for the current request.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// All employees, inactive ones included, read once in OnLoadedAsync. It feeds the employee
    /// choices and the name fallback in DisplayName.
    /// </summary>
    private List<Employee> employees = [];
    /// <summary>
    /// Every asset record of the shown employee, returned ones included. LoadAssetsAsync replaces
    /// the whole list; it is never edited in place.
    /// </summary>
    private List<EmployeeAsset> assets = [];
    /// <summary>
    /// Set while StepAsync runs. It is part of CanStep, so every step button is disabled until the
    /// step finishes.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Stays at 30 until OnLoadedAsync reads the statutory notice period, so CreateNew can run
    /// before that value is known.
    /// </summary>
    private int usualNotice = 30;

    /// <summary>The assets the shown employee still holds - each must come back before the certificate.</summary>
    private List<EmployeeAsset> held => assets.Where(a => a.Status == AssetStatus.Issued).ToList();

    /// <summary>Employees to raise a request for - an inactive one only when it is the request's own employee.</summary>
    private IEnumerable<Employee> EmployeeChoices =>
        employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    /// <summary>True when the saved request has no unsaved changes and no step is running.</summary>
    private bool CanStep => IsEditing && !busy && !HasUnsavedChanges();

    protected override string SequenceKey => "RelievingRequest";
    protected override string? SerialPrefix => "RL";
    protected override string EntityLabel => "relieving request";

    /// <summary>
    /// When the page is Disabled it renders only NotFoundContent and stops. Otherwise it hands
    /// EntryScreen this page plus two fragments, one for the form and one for the grid columns. The
    /// sequence numbers are fixed constants, which is what Blazor's diffing expects.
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
        builder.AddComponentParameter(2, "Title", "Relieving");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the form layout, a row of status badges, the asset table or an empty state, and the
    /// row of step buttons, in that order.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex align-items-center gap-3 mt-2 mb-1 flex-wrap");
        builder.AddMarkupContent(12, "<strong>Assets with the employee</strong>");
        AddBadge(builder, 13, StatusTone(Entity.Status), Entity.Status.ToString(), "relievingStatus");
        // An issued certificate takes precedence over the hold badge. The hold badge shows only
        // once an employee is picked. For example, with 2 issued assets it reads "2 asset(s) to
        // return" in the danger tone; with none it is a warning.
        if (Entity.HasNoDue)
        {
            AddBadge(builder, 20, BadgeTone.Ok, $"No Due Certificate issued {Entity.NoDueIssuedOn:dd-MMM-yyyy}", "relievingNoDue");
        }
        else if (Entity.EmployeeId > 0)
        {
            AddBadge(builder, 30,
                held.Count > 0 ? BadgeTone.Danger : BadgeTone.Warn,
                held.Count > 0
                    ? $"{held.Count} asset(s) to return - final salary on hold"
                    : "No asset held - the certificate can be issued; final salary on hold until then",
                "relievingHold");
        }

        builder.CloseElement();

        // There are three cases: no employee picked yet, an employee who has no asset records at
        // all, or the table. An employee whose assets are all returned still gets the table.
        if (Entity.EmployeeId <= 0)
        {
            AddEmptyState(builder, 40, "Pick the employee - what they hold is listed here.", null);
        }
        else if (assets.Count == 0)
        {
            AddEmptyState(builder, 50, "This employee holds no asset of the company.", "relievingNoAssets");
        }
        else
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "doc-lines");
            builder.AddAttribute(62, "id", "relievingAssets");
            builder.OpenElement(63, "table");
            builder.AddAttribute(64, "class", "table table-sm align-middle mb-2");
            builder.AddMarkupContent(65, "<thead><tr><th>Asset No</th><th>Asset</th><th>Serial / reg no</th><th>Issued</th><th>Status</th><th>Returned</th><th class=\"text-end\">To recover</th></tr></thead>");
            builder.OpenElement(66, "tbody");
            // Every row reuses the same sequence numbers, because in Blazor a sequence marks a
            // position in code and not a row. No keys are set, so rows are matched by their
            // position.
            foreach (var asset in assets)
            {
                builder.OpenElement(70, "tr");

                builder.OpenElement(71, "td");
                builder.OpenElement(72, "a");
                // The serial number is escaped so that spaces or symbols in it cannot break the
                // query string of the link to the asset page.
                builder.AddAttribute(73, "href", "/human-resource/employee-assets?open=" + Uri.EscapeDataString(asset.SerialNumber));
                builder.AddAttribute(74, "title", "Open the asset to record its return");
                builder.AddContent(75, asset.SerialNumber);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(76, "td");
                builder.AddContent(77, asset.AssetType);
                builder.AddContent(78, ": ");
                builder.AddContent(79, asset.Description);
                builder.CloseElement();

                builder.OpenElement(80, "td");
                builder.AddContent(81, asset.Identifier);
                builder.CloseElement();

                builder.OpenElement(82, "td");
                builder.AddContent(83, asset.IssuedOn.ToString("dd/MM/yyyy"));
                builder.CloseElement();

                builder.OpenElement(84, "td");
                // Tone choice: an asset still issued is danger; a returned asset is ok when its
                // condition is Good and a warning otherwise.
                bool withEmployee = asset.Status == AssetStatus.Issued;
                AddBadge(builder, 85,
                    withEmployee ? BadgeTone.Danger : asset.ReturnCondition == AssetCondition.Good ? BadgeTone.Ok : BadgeTone.Warn,
                    withEmployee ? "With employee" : $"Returned - {asset.ReturnCondition}",
                    null);
                builder.CloseElement();

                builder.OpenElement(90, "td");
                // ReturnedOn is null for an asset not yet returned, and the null content leaves
                // the cell empty.
                builder.AddContent(91, asset.ReturnedOn?.ToString("dd/MM/yyyy"));
                builder.CloseElement();

                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "class", "text-end");
                // A zero recovery shows as blank instead of 0.00, so only real amounts stand out.
                builder.AddContent(94, asset.RecoveryAmount != 0 ? asset.RecoveryAmount.ToString("N2") : "");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only Requested and Accepted count as open. Relieved, Withdrawn and any other status
        // disable the issue, relieve and withdraw steps.
        bool stillOpen = Entity.Status is RelievingStatus.Requested or RelievingStatus.Accepted;

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "d-flex flex-wrap gap-2 mt-2");
        builder.AddAttribute(102, "id", "relievingSteps");
        // Accept is offered only from Requested, and like every step it needs a saved request with
        // no pending edits.
        AddButton(builder, 110, "Accept", "relievingAcceptBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync),
            CanStep && Entity.Status == RelievingStatus.Requested,
            ButtonRenderStyle.Secondary, null, "Accept the request with this last working day");
        // The button itself does not look at the held list. Whether the certificate can be issued
        // is decided by the step, and any problem text it returns is shown as an error.
        AddButton(builder, 120, "Issue No Due Certificate", "relievingNoDueBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, IssueNoDueAsync),
            CanStep && !Entity.HasNoDue && stillOpen,
            ButtonRenderStyle.Secondary, null, "Only when every asset is returned - it releases the final salary");
        // Printing is not gated by CanStep, so it stays available with unsaved edits or during a
        // step, as long as a certificate exists on a saved request.
        AddButton(builder, 130, "Print No Due Certificate", "relievingPrintBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo($"/human-resource/relieving/no-due/{Entity.Id}")),
            IsEditing && Entity.HasNoDue,
            ButtonRenderStyle.Secondary, ButtonRenderStyleMode.Outline, null);
        // Relieving needs the certificate first, so the order is certificate, then relieve.
        // Acceptance is not a condition here.
        AddButton(builder, 140, "Relieve", "relievingRelieveBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, RelieveAsync),
            CanStep && Entity.HasNoDue && stillOpen,
            ButtonRenderStyle.Primary, ButtonRenderStyleMode.Outline, "Close the request - the employee's Relieved date becomes the last working day");
        // Withdraw needs only an open request; WithdrawAsync checks the stored status again before
        // changing it.
        AddButton(builder, 150, "Withdraw", "relievingWithdrawBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, WithdrawAsync),
            CanStep && stillOpen,
            ButtonRenderStyle.Danger, ButtonRenderStyleMode.Text, "The employee is staying");
        builder.CloseElement();
    }

    /// <summary>
    /// Items start 10 apart because AddFormItem uses its sequence plus the next three numbers.
    /// </summary>
    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // SerialInputId comes from the base page. The hint shows that the number is given on save
        // when left blank.
        AddFormItem(builder, 0, "Request No", 2, field => AddTextBox(field, SerialInputId, "#auto on save",
            Entity.SerialNumber, value => Entity.SerialNumber = value, () => Entity.SerialNumber));

        AddFormItem(builder, 10, "Employee", 5, field =>
        {
            field.OpenComponent<LookupComboBox<Employee>>(0);
            field.AddComponentParameter(1, "Data", EmployeeChoices);
            field.AddComponentParameter(2, "InputId", "relievingEmployeeInput");
            field.AddComponentParameter(3, "NullText", "#who is leaving");
            field.AddComponentParameter(4, "ItemLabel", "employee");
            field.AddComponentParameter(5, "ValidationEnabled", false);
            field.AddComponentParameter(6, "Value", Entity.EmployeeId);
            // The new employee is set before the assets are loaded, because LoadAssetsAsync reads
            // Entity.EmployeeId to choose whose assets to fetch.
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.EmployeeId = value;
                await LoadAssetsAsync();
            }));
            field.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
            field.CloseComponent();
        });

        AddFormItem(builder, 20, "Requested on", 2, field =>
        {
            field.OpenComponent<AppDateEdit<DateTime>>(0);
            field.AddComponentParameter(1, "InputId", "relievingDateInput");
            field.AddComponentParameter(2, "Required", (bool?)true);
            field.AddComponentParameter(3, "Date", Entity.RequestedOn);
            // A new request date moves the last working day by the current notice, so the notice
            // days stay fixed.
            field.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value =>
            {
                Entity.RequestedOn = value;
                NoticeChanged();
            }));
            field.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.RequestedOn));
            field.CloseComponent();
        });

        AddFormItem(builder, 30, "Notice period (days)", 3, field =>
        {
            field.OpenComponent<DxSpinEdit<int>>(0);
            // The notice is limited to 0 through 3650 days in the editor. With no spin buttons it
            // is typed in.
            field.AddComponentParameter(1, "MinValue", 0);
            field.AddComponentParameter(2, "MaxValue", 3650);
            field.AddComponentParameter(3, "ShowSpinButtons", false);
            field.AddComponentParameter(4, "InputId", "relievingNoticeInput");
            field.AddComponentParameter(5, "CssClass", "amount-field");
            field.AddComponentParameter(6, "Value", Entity.NoticeDays);
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                Entity.NoticeDays = value;
                NoticeChanged();
            }));
            field.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.NoticeDays));
            field.CloseComponent();
        });

        AddFormItem(builder, 40, "Last working day", 3, field =>
        {
            field.OpenComponent<AppDateEdit<DateTime>>(0);
            field.AddComponentParameter(1, "InputId", "relievingLastDayInput");
            field.AddComponentParameter(2, "Required", (bool?)true);
            // The picker will not offer a day before the request date. LastDayChanged also ignores
            // such a date when it recomputes the notice.
            field.AddComponentParameter(3, "MinDate", (DateTime?)Entity.RequestedOn);
            field.AddComponentParameter(4, "Date", Entity.LastWorkingDay);
            // A new last working day recomputes the notice days from it.
            field.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value =>
            {
                Entity.LastWorkingDay = value;
                LastDayChanged();
            }));
            field.AddComponentParameter(6, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.LastWorkingDay));
            field.CloseComponent();
        });

        AddFormItem(builder, 50, "Reason", 5, field => AddTextBox(field, "relievingReasonInput", "#why the employee is leaving - optional",
            Entity.Reason, value => Entity.Reason = value, () => Entity.Reason));

        AddFormItem(builder, 60, "Notes", 4, field => AddTextBox(field, "relievingNotesInput", "#handover, a shorter notice agreed ...",
            Entity.Notes, value => Entity.Notes = value, () => Entity.Notes));
    }

    /// <summary>
    /// Grid columns for the list of requests. Employee and Status have no FieldName and draw their
    /// cells from templates.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Request No");
        builder.AddComponentParameter(4, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 1);
        builder.AddComponentParameter(12, "Caption", "Employee");
        builder.AddComponentParameter(13, "MinWidth", 170);
        // Employee is null when a row was loaded without it, and the cell is then left blank.
        builder.AddComponentParameter(14, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((RelievingRequest)context.DataItem).Employee?.Display)));
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(20);
        builder.AddComponentParameter(21, "VisibleIndex", 2);
        builder.AddComponentParameter(22, "FieldName", "RequestedOn");
        builder.AddComponentParameter(23, "Caption", "Requested");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(30);
        builder.AddComponentParameter(31, "VisibleIndex", 3);
        builder.AddComponentParameter(32, "FieldName", "NoticeDays");
        builder.AddComponentParameter(33, "Caption", "Notice (days)");
        builder.AddComponentParameter(34, "Width", "110px");
        builder.AddComponentParameter(35, "TextAlignment", GridTextAlignment.Right);
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(40);
        builder.AddComponentParameter(41, "VisibleIndex", 4);
        builder.AddComponentParameter(42, "FieldName", "LastWorkingDay");
        builder.AddComponentParameter(43, "Caption", "Last working day");
        builder.AddComponentParameter(44, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(50);
        builder.AddComponentParameter(51, "VisibleIndex", 5);
        builder.AddComponentParameter(52, "Caption", "Status");
        builder.AddComponentParameter(53, "Width", "110px");
        // Sorting is turned off because the column has no FieldName and shows only a badge.
        builder.AddComponentParameter(54, "AllowSort", (bool?)false);
        builder.AddComponentParameter(55, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            var request = (RelievingRequest)context.DataItem;
            AddBadge(cell, 0, StatusTone(request.Status), request.Status.ToString(), null);
        }));
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(60);
        builder.AddComponentParameter(61, "VisibleIndex", 6);
        builder.AddComponentParameter(62, "FieldName", "NoDueIssuedOn");
        builder.AddComponentParameter(63, "Caption", "No Due issued");
        builder.AddComponentParameter(64, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(70);
        builder.AddComponentParameter(71, "VisibleIndex", 7);
        builder.AddComponentParameter(72, "FieldName", "Reason");
        builder.AddComponentParameter(73, "MinWidth", 160);
        builder.CloseComponent();

        // Adds the audit columns that the base controls supply for every entry grid.
        builder.OpenComponent<AuditColumns>(80);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the numbers sequence through sequence+3, so callers must leave a gap of at least four.
    /// The ChildContent ignores its context object and renders the given fragment.
    /// </summary>
    private static void AddFormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// The fixed sequences 0 to 5 are safe because each text box is rendered inside its own form
    /// item fragment. The change callback is bound to this component so that edits re-render the
    /// page.
    /// </summary>
    private void AddTextBox(RenderTreeBuilder builder, string inputId, string nullText, string value,
        Action<string> changed, Expression<Func<string>> expression)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        builder.AddComponentParameter(2, "NullText", nullText);
        builder.AddComponentParameter(3, "Text", value);
        builder.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.AddComponentParameter(5, "TextExpression", expression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses up to sequence+3. That is why callers space badges apart, as with 13, 20 and 30 above.
    /// The Id is added only when one is given.
    /// </summary>
    private static void AddBadge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string? id)
    {
        builder.OpenComponent<StatusBadge>(sequence);
        builder.AddComponentParameter(sequence + 1, "Tone", tone);
        builder.AddComponentParameter(sequence + 2, "Text", text);
        if (id is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Id", id);
        }

        builder.CloseComponent();
    }

    private static void AddEmptyState(RenderTreeBuilder builder, int sequence, string text, string? id)
    {
        builder.OpenComponent<EmptyState>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Small", true);
        if (id is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Id", id);
        }

        builder.CloseComponent();
    }

    /// <summary>
    /// Uses up to sequence+8, so the buttons are spaced by 10. A tabindex of -1 keeps the buttons
    /// out of keyboard tab order between the form fields. The style mode and the tooltip are added
    /// only when given.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string text, string id,
        EventCallback<MouseEventArgs> click, bool enabled, ButtonRenderStyle style, ButtonRenderStyleMode? mode, string? title)
    {
        builder.OpenComponent<DxButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Id", id);
        builder.AddComponentParameter(sequence + 3, "Click", click);
        builder.AddComponentParameter(sequence + 4, "Enabled", enabled);
        builder.AddComponentParameter(sequence + 5, "tabindex", "-1");
        builder.AddComponentParameter(sequence + 6, "RenderStyle", style);
        if (mode is not null)
        {
            builder.AddComponentParameter(sequence + 7, "RenderStyleMode", mode.Value);
        }

        if (title is not null)
        {
            builder.AddComponentParameter(sequence + 8, "title", title);
        }

        builder.CloseComponent();
    }

    /// <summary>
    /// Prefers the loaded Employee, then looks up the employee list by id, then falls back to an
    /// empty string, so it never returns null.
    /// </summary>
    protected override string DisplayName(RelievingRequest entity)
    {
        return entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name ?? string.Empty;
    }

    /// <summary>
    /// Before OnLoadedAsync runs, usualNotice is still its default of 30. OnLoadedAsync corrects a
    /// new, untouched request once the statutory value is known.
    /// </summary>
    protected override RelievingRequest CreateNew()
    {
        // The last working day starts at today plus the usual notice; editing either
        // one keeps the other in step (NoticeChanged / LastDayChanged).
        return new RelievingRequest
        {
            RequestedOn = Today,
            NoticeDays = usualNotice,
            LastWorkingDay = ExitRules.LastWorkingDay(Today, usualNotice)
        };
    }

    /// <summary>
    /// Reads employees ordered by their serial number without tracking, plus the statutory notice
    /// period. Only a new request with no employee yet is reset to the statutory notice, so a saved
    /// request or a started entry keeps its values.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();
        var statutory = await StatutoryRules.GetAsync(context);
        usualNotice = statutory.NoticePeriodDays;
        if (Entity.Id == 0 && Entity.EmployeeId == 0)
        {
            Entity.NoticeDays = usualNotice;
            Entity.LastWorkingDay = ExitRules.LastWorkingDay(Entity.RequestedOn, usualNotice);
        }
    }

    /// <summary>The assets are loaded as soon as a request is shown.</summary>
    protected override void OnEntityLoaded() => _ = LoadAssetsAsync();

    /// <summary>
    /// Withdrawn, and any status not listed, falls to the muted tone.
    /// </summary>
    private static BadgeTone StatusTone(RelievingStatus status) => status switch
    {
        RelievingStatus.Requested => BadgeTone.Info,
        RelievingStatus.Accepted => BadgeTone.Warn,
        RelievingStatus.Relieved => BadgeTone.Ok,
        _ => BadgeTone.Muted
    };

    /// <summary>The notice moves the last working day with it.</summary>
    private void NoticeChanged() => Entity.LastWorkingDay = ExitRules.LastWorkingDay(Entity.RequestedOn, Entity.NoticeDays);

    /// <summary>The last working day moves the notice with it when it is not before the request date.</summary>
    private void LastDayChanged()
    {
        if (Entity.LastWorkingDay.Date >= Entity.RequestedOn.Date)
        {
            Entity.NoticeDays = (Entity.LastWorkingDay.Date - Entity.RequestedOn.Date).Days;
        }
    }

    /// <summary>
    /// Does nothing when the page is Disabled, and it does not re-render in that case. With no
    /// employee it clears the list without reading the database.
    /// </summary>
    private async Task LoadAssetsAsync()
    {
        if (Disabled)
        {
            return;
        }

        if (Entity.EmployeeId <= 0)
        {
            assets = [];
        }
        else
        {
            using var context = await DbFactory.CreateDbContextAsync();
            // Each call opens and disposes its own context. Assets are ordered by the enum value
            // of Status and then by issue date.
            assets = await context.EmployeeAssets.AsNoTracking()
                .Where(a => a.EmployeeId == Entity.EmployeeId)
                .OrderBy(a => a.Status).ThenBy(a => a.IssuedOn)
                .ToListAsync();
        }

        // It goes through InvokeAsync because this method is also started without being awaited,
        // from OnEntityLoaded.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The first check reads Original, the state as loaded, and not the edited copy. A relieved or
    /// withdrawn request therefore stays read-only even if its status was changed in memory.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        if (Original?.Status is RelievingStatus.Relieved or RelievingStatus.Withdrawn)
        {
            ShowError($"Request {Entity.SerialNumber} is {Original.Status.ToString().ToLowerInvariant()} - it can only be read.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // All problems from ExitRules are joined by spaces into one error, and any of them blocks
        // the save.
        List<string> problems = await ExitRules.ProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Strips the time parts of both dates before the base save. Fingerprint also compares by date
    /// only, so a saved request does not look changed.
    /// </summary>
    protected override void PrepareForSave(RelievingRequest entity)
    {
        base.PrepareForSave(entity);
        entity.RequestedOn = entity.RequestedOn.Date;
        entity.LastWorkingDay = entity.LastWorkingDay.Date;
    }

    /// <summary>
    /// Employee is cleared before Update because EF Core's Update walks the graph it is given and
    /// would also mark the attached Employee as modified.
    /// </summary>
    protected override Task UpdateAsync(HumanResourceDbContext context, RelievingRequest entity)
    {
        entity.Employee = null;
        context.Update(entity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reloads the assets after every save. The note about the salary being on hold is shown only
    /// when a new request is created.
    /// </summary>
    protected override async Task AfterSavedAsync(RelievingRequest entity, bool wasEditing)
    {
        await LoadAssetsAsync();
        if (!wasEditing)
        {
            ShowInfo($"Request {entity.SerialNumber} saved - last working day {entity.LastWorkingDay:dd-MMM-yyyy}. The final month's salary is on hold until the No Due Certificate is issued.");
        }
    }

    /// <summary>
    /// Each step wrapper returns a problem text or null, and StepAsync shows whichever applies. The
    /// wording of the success message comes from the wrapper.
    /// </summary>
    private Task AcceptAsync() => StepAsync(
        context => ExitRules.AcceptAsync(context, Entity.Id, SignedInUser), "Request accepted.");

    private Task IssueNoDueAsync() => StepAsync(
        context => ExitRules.IssueNoDueAsync(context, Entity.Id, SignedInUser, Today), "No Due Certificate issued - the final salary can be paid. Print it for the employee.");

    private Task RelieveAsync() => StepAsync(
        context => ExitRules.RelieveAsync(context, Entity.Id, SignedInUser),
        "Relieved - the employee's Relieved date is set to the last working day.");

    /// <summary>
    /// The request is read fresh inside the step's context, so the open check uses the stored
    /// status and not the form. The audit fields are set here by hand because this path does not go
    /// through the base save.
    /// </summary>
    private Task WithdrawAsync() => StepAsync(async context =>
    {
        var request = await context.RelievingRequests.FirstOrDefaultAsync(r => r.Id == Entity.Id);
        if (request is null || request.Status is not (RelievingStatus.Requested or RelievingStatus.Accepted))
        {
            return "Only an open request can be withdrawn.";
        }

        request.Status = RelievingStatus.Withdrawn;
        request.UpdatedUtc = DateTime.UtcNow;
        request.UpdatedBy = SignedInUser;
        await context.SaveChangesAsync();
        return null;
    }, "Request withdrawn - the employee is staying.");

    /// <summary>
    /// The CanStep check is repeated here because a click can arrive after the state behind the
    /// button has changed.
    /// </summary>
    private async Task StepAsync(Func<HumanResourceDbContext, Task<string?>> step, string done)
    {
        if (!CanStep)
        {
            return;
        }

        busy = true;
        try
        {
            // The id is taken before the reload, so the fresh read targets the request the step
            // ran on.
            int id = Entity.Id;
            // The step's context is disposed before anything is reloaded. When the step returns a
            // problem, the page shows it and stops without reloading, and finally still clears
            // busy.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                string? problem = await step(context);
                if (problem is not null)
                {
                    ShowError(problem);
                    return;
                }
            }

            // The list is reloaded first. Then the request is read again with Query, so its
            // Employee comes along, and put back in the form. If the request is not found, the
            // form keeps what it had.
            await ReloadAsync();

            await using var reload = await DbFactory.CreateDbContextAsync();
            if (await Query(reload).AsNoTracking().FirstOrDefaultAsync(r => r.Id == id) is { } saved)
            {
                LoadForEdit(saved);
            }

            await LoadAssetsAsync();
            ShowSuccess(done);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Matches the pattern built by LikePattern against the request number, the employee's name and
    /// serial number, and the reason, using SQL LIKE.
    /// </summary>
    protected override IQueryable<RelievingRequest> ApplySearch(IQueryable<RelievingRequest> query, string text)
    {
        string pattern = LikePattern(text);
        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern)
            || EF.Functions.Like(r.Employee!.Name, pattern)
            || EF.Functions.Like(r.Employee!.SerialNumber, pattern)
            || EF.Functions.Like(r.Reason, pattern));
    }

    /// <summary>
    /// Newest request date first. When two requests share a date, Id breaks the tie so the order
    /// stays stable.
    /// </summary>
    protected override IQueryable<RelievingRequest> Query(HumanResourceDbContext context)
    {
        return context.RelievingRequests.Include(r => r.Employee)
            .OrderByDescending(r => r.RequestedOn).ThenByDescending(r => r.Id);
    }

    /// <summary>
    /// Copies every scalar field but not the Employee navigation.
    /// </summary>
    protected override RelievingRequest Clone(RelievingRequest s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        EmployeeId = s.EmployeeId,
        RequestedOn = s.RequestedOn,
        Reason = s.Reason,
        NoticeDays = s.NoticeDays,
        LastWorkingDay = s.LastWorkingDay,
        Status = s.Status,
        NoDueIssuedOn = s.NoDueIssuedOn,
        NoDueIssuedBy = s.NoDueIssuedBy,
        Notes = s.Notes
    };

    /// <summary>
    /// Only the fields the form edits are included, joined with a pipe. Status, the certificate
    /// fields and the serial number are left out, and the dates count by day only.
    /// </summary>
    protected override string Fingerprint(RelievingRequest e) => string.Join(
        "|", e.EmployeeId, e.RequestedOn.Date, e.Reason, e.NoticeDays, e.LastWorkingDay.Date, e.Notes);

    /// <summary>
    /// The employee columns come out empty for any row loaded without its Employee.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Request No", e => e.SerialNumber),
        Col("Employee Code", e => e.Employee?.SerialNumber),
        Col("Employee", e => e.Employee?.Name),
        Col("Requested", e => e.RequestedOn),
        Col("Notice days", e => e.NoticeDays),
        Col("Last working day", e => e.LastWorkingDay),
        Col("Status", e => e.Status.ToString()),
        Col("No Due issued", e => e.NoDueIssuedOn),
        Col("No Due issued by", e => e.NoDueIssuedBy),
        Col("Reason", e => e.Reason),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// Applied to the page so that it renders with RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
