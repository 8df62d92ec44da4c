/*
 * Entry page for student bus-transport records: it renders an EntryScreen with an edit form bound
 * to the base page's Entity and a set of grid columns for the record list. OnLoadedAsync fills
 * in-memory student, route and vehicle lists plus a seat count, and the choice properties filter
 * those lists against the current Entity on every render. Picking a route or vehicle updates
 * Entity, recounts seats through a fresh context and re-renders. Before saving,
 * ValidateBeforeSaveAsync runs TransportRules against the database and PrepareForSave tidies the
 * values and drops the related objects. Search, query, clone, fingerprint and export overrides
 * hand the base page what it needs to list, compare and export these records.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Education "Transport" entry page - a pupil taking the institution's bus scheme, linked to a
/// student, a route and optionally a specific vehicle.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/transport")]
[InteractiveNoPrerenderMode]
public class Transport : EduEntryPage<StudentTransport>
{
    /// <summary>
    /// Pairs each required property with the CSS selector of its input and passes them to
    /// EntryScreen; each selector is the matching InputId below with a leading '#'. Vehicle, pickup
    /// point and dates are not listed, and their inputs either turn validation off or are optional.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        (nameof(StudentTransport.StudentId), "#transportStudentInput"),
        (nameof(StudentTransport.RouteId), "#transportRouteInput"),
    ];

    /// <summary>
    /// Lookup lists filled once by OnLoadedAsync without change tracking; the choice properties and
    /// ClassOf read them on every render instead of querying again.
    /// </summary>
    private List<Student> students = new();
    private List<TransportRoute> routes = new();
    private List<Vehicle> vehicles = new();
    /// <summary>
    /// Active entries counted for the selected vehicle by SeatsTakenAsync; it feeds the seat badge
    /// and is refreshed whenever the loaded entity, route or vehicle changes.
    /// </summary>
    private int seatsTaken;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A disabled page renders only the not-found content and returns, so no form or grid is
        // built; LoadSeatsAsync checks the same flag before it opens a context.
        if (Disabled)
        {
        __builder.OpenComponent<global::Best.Core.Components.Pages.NotFoundContent>(0);
        __builder.CloseComponent();
        return;
        }
        // The screen gets this page as Page plus two fragments: Fields, the edit form for Entity,
        // and Columns, the grid columns for the list.
        __builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(1);
        __builder.AddComponentParameter(2, "Title", "Transport");
        __builder.AddComponentParameter(3, "Page", this);
        __builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        __builder.AddAttribute(5, "Fields", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<DevExpress.Blazor.DxFormLayout>(6);
        __builder2.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        __builder2.AddComponentParameter(8, "CaptionPosition", global::DevExpress.Blazor.CaptionPosition.Horizontal);
        __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(10);
        __builder3.AddComponentParameter(11, "Caption", "Transport No");
        __builder3.AddComponentParameter(12, "ColSpanMd", 2);
        __builder3.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(14);
        // The number field is bound to SerialNumber and may stay empty on a new record, as its
        // placeholder says the number is set on save; SerialInputId comes from the base page.
        __builder4.AddComponentParameter(15, "InputId", SerialInputId);
        __builder4.AddComponentParameter(16, "NullText", "#auto on save");
        __builder4.AddComponentParameter(17, "Text", Entity.SerialNumber);
        __builder4.AddComponentParameter(18, "TextChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.SerialNumber = __value, Entity.SerialNumber)));
        __builder4.AddComponentParameter(19, "TextExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.String>>)(() => Entity.SerialNumber));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(20, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(21);
        __builder3.AddComponentParameter(22, "Caption", "Student");
        __builder3.AddComponentParameter(23, "ColSpanMd", 5);
        __builder3.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<global::Best.Controls.LookupComboBox<global::Education.Models.Student>>(25);
        // StudentChoices is evaluated again on each render, so it follows the current StudentId
        // and keeps a student who has left in the list while they are still picked.
        __builder4.AddComponentParameter(26, "Data", StudentChoices);
        __builder4.AddComponentParameter(27, "InputId", "transportStudentInput");
        __builder4.AddComponentParameter(28, "NullText", "#pick the student");
        __builder4.AddComponentParameter(29, "ItemLabel", "student");
        __builder4.AddComponentParameter(30, "Value", Entity.StudentId);
        __builder4.AddComponentParameter(31, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.StudentId = __value, Entity.StudentId)));
        __builder4.AddComponentParameter(32, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.Int32>>)(() => Entity.StudentId));
        __builder4.CloseComponent();
        __builder4.AddMarkupContent(33, "\r\n                    ");
        // Shows the validation message for StudentId beside the combo box.
        __builder4.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<System.Int32>>(34);
        __builder4.AddComponentParameter(35, "For", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.Int32>>)(() => Entity.StudentId));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(36, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(37);
        __builder3.AddComponentParameter(38, "Caption", "Class");
        __builder3.AddComponentParameter(39, "ColSpanMd", 5);
        __builder3.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(41);
        __builder4.AddComponentParameter(42, "InputId", "transportClassInput");
        // Read-only and recomputed each render from the picked student; ClassOf gives an empty
        // string while no loaded student matches, such as StudentId 0 on a new record.
        __builder4.AddComponentParameter(43, "Text", ClassOf(Entity.StudentId));
        __builder4.AddComponentParameter(44, "ReadOnly", true);
        __builder4.AddComponentParameter(45, "ValidationEnabled", false);
        __builder4.AddComponentParameter(46, "NullText", "#shown once the student is picked");
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(47, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(48);
        __builder3.AddComponentParameter(49, "Caption", "Route");
        __builder3.AddComponentParameter(50, "ColSpanMd", 4);
        __builder3.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<global::Best.Controls.LookupComboBox<global::Education.Models.TransportRoute>>(52);
        __builder4.AddComponentParameter(53, "Data", RouteChoices);
        __builder4.AddComponentParameter(54, "InputId", "transportRouteInput");
        __builder4.AddComponentParameter(55, "NullText", "#pick the route");
        __builder4.AddComponentParameter(56, "ItemLabel", "route");
        __builder4.AddComponentParameter(57, "Value", Entity.RouteId);
        // RouteId is set before RoutePickedAsync is awaited, because that method compares the
        // picked vehicle's route with the new RouteId.
        __builder4.AddComponentParameter(58, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, async __value => { Entity.RouteId = __value; await RoutePickedAsync(); }, Entity.RouteId)));
        __builder4.AddComponentParameter(59, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.Int32>>)(() => Entity.RouteId));
        __builder4.CloseComponent();
        __builder4.AddMarkupContent(60, "\r\n                    ");
        __builder4.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<System.Int32>>(61);
        __builder4.AddComponentParameter(62, "For", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.Int32>>)(() => Entity.RouteId));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(63, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(64);
        __builder3.AddComponentParameter(65, "Caption", "Vehicle");
        __builder3.AddComponentParameter(66, "ColSpanMd", 4);
        __builder3.AddAttribute(67, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        // The vehicle box has a nullable int value so it can be cleared; ValueChanged goes to
        // VehiclePickedAsync, which stores the id and recounts seats, and the box turns its own
        // validation off because a vehicle is optional.
        __builder4.OpenComponent<DevExpress.Blazor.DxComboBox<global::Education.Models.Vehicle, System.Nullable<System.Int32>>>(68);
        __builder4.AddComponentParameter(69, "Data", VehicleChoices);
        __builder4.AddComponentParameter(70, "TextFieldName", "Display");
        __builder4.AddComponentParameter(71, "ValueFieldName", "Id");
        __builder4.AddComponentParameter(72, "Value", Entity.VehicleId);
        __builder4.AddComponentParameter(73, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<System.Int32>>(this, (System.Nullable<System.Int32> id) => VehiclePickedAsync(id)));
        __builder4.AddComponentParameter(74, "InputId", "transportVehicleInput");
        __builder4.AddComponentParameter(75, "NullText", "#a vehicle of the route - optional");
        __builder4.AddComponentParameter(76, "SearchMode", global::DevExpress.Blazor.ListSearchMode.AutoSearch);
        __builder4.AddComponentParameter(77, "SearchTextParseMode", global::DevExpress.Blazor.ListSearchTextParseMode.ExactMatch);
        __builder4.AddComponentParameter(78, "SearchFilterCondition", global::DevExpress.Blazor.ListSearchFilterCondition.StartsWith);
        __builder4.AddComponentParameter(79, "ValidationEnabled", false);
        __builder4.AddComponentParameter(80, "ClearButtonDisplayMode", global::DevExpress.Blazor.DataEditorClearButtonDisplayMode.Auto);
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(81, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(82);
        __builder3.AddComponentParameter(83, "Caption", "Pickup point");
        __builder3.AddComponentParameter(84, "ColSpanMd", 4);
        __builder3.AddAttribute(85, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(86);
        __builder4.AddComponentParameter(87, "InputId", "transportPickupInput");
        __builder4.AddComponentParameter(88, "NullText", "#where the student gets on - optional");
        __builder4.AddComponentParameter(89, "Text", Entity.PickupPoint);
        __builder4.AddComponentParameter(90, "TextChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.PickupPoint = __value, Entity.PickupPoint)));
        __builder4.AddComponentParameter(91, "TextExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.String>>)(() => Entity.PickupPoint));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(92, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(93);
        __builder3.AddComponentParameter(94, "Caption", "From");
        __builder3.AddComponentParameter(95, "ColSpanMd", 2);
        __builder3.AddAttribute(96, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        // FromDate starts as Today through CreateNew; PrepareForSave later drops any time part.
        __builder4.OpenComponent<AppDateEdit<System.DateTime>>(97);
        __builder4.AddComponentParameter(98, "InputId", "transportFromInput");
        __builder4.AddComponentParameter(99, "ValidationEnabled", true);
        __builder4.AddComponentParameter(100, "Date", Entity.FromDate);
        __builder4.AddComponentParameter(101, "DateChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.DateTime>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.FromDate = __value, Entity.FromDate)));
        __builder4.AddComponentParameter(102, "DateExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.DateTime>>)(() => Entity.FromDate));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(103, "\r\n                ");
        __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(104);
        __builder3.AddComponentParameter(105, "ColSpanMd", 2);
        __builder3.AddAttribute(106, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder4) => {
        __builder4.OpenComponent<DevExpress.Blazor.DxCheckBox<System.Boolean>>(107);
        __builder4.AddComponentParameter(108, "LabelPosition", global::DevExpress.Blazor.LabelPosition.Left);
        __builder4.AddComponentParameter(109, "Checked", Entity.IsActive);
        __builder4.AddComponentParameter(110, "CheckedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.IsActive = __value, Entity.IsActive)));
        __builder4.AddComponentParameter(111, "CheckedExpression", (global::System.Linq.Expressions.Expression<global::System.Func<global::System.Boolean>>)(() => Entity.IsActive));
        __builder4.AddAttribute(112, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
        __builder5.AddContent(113, "Active");
        }));
        __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        // The seat line appears only when VehicleId matches a loaded vehicle. SelectedVehicle
        // searches the full list, so an inactive vehicle that is still picked is shown too.
        if (SelectedVehicle is { } vehicle)
        {
        __builder2.OpenElement(114, "div");
        __builder2.AddAttribute(115, "class", "d-flex align-items-center gap-2 mt-2");
        __builder2.AddAttribute(116, "id", "transportSeats");
        __builder2.OpenElement(117, "span");
        __builder2.AddContent(118, vehicle.RegistrationNumber);
        __builder2.AddContent(119, ":");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(120, "\r\n                    ");
        __builder2.OpenComponent<global::Best.Controls.StatusBadge>(121);
        // Capacity reached or passed gives a warning tone: 40 taken of 40 is Warn, 39 of 40 is
        // Info. The count covers every active row in the database, so it includes this entry if it
        // is already saved as active.
        __builder2.AddComponentParameter(122, "Tone", seatsTaken >= vehicle.Capacity ? global::Best.Controls.BadgeTone.Warn : global::Best.Controls.BadgeTone.Info);
        __builder2.AddComponentParameter(123, "Text", $"{seatsTaken} of {vehicle.Capacity} seats taken");
        __builder2.CloseComponent();
        __builder2.CloseElement();
        }
        }));
        // The grid columns read dotted paths such as Student.Class.Name, which are filled only
        // because Query includes those navigations.
        __builder.AddAttribute(124, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(125);
        __builder2.AddComponentParameter(126, "VisibleIndex", 0);
        __builder2.AddComponentParameter(127, "FieldName", "SerialNumber");
        __builder2.AddComponentParameter(128, "Caption", "Transport No");
        __builder2.AddComponentParameter(129, "Width", "125px");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(130, "\r\n            ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(131);
        __builder2.AddComponentParameter(132, "VisibleIndex", 1);
        __builder2.AddComponentParameter(133, "Caption", "Student");
        __builder2.AddComponentParameter(134, "MinWidth", 200);
        __builder2.AddComponentParameter(135, "AllowSort", false);
        // The student cell is drawn from the row's Display text, with no FieldName behind it, so
        // sorting is turned off for this column.
        __builder2.AddAttribute(136, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)((context) => (__builder3) => {
        __builder3.AddContent(137, ((StudentTransport)context.DataItem).Student?.Display);
        }));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(138, "\r\n            ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(139);
        __builder2.AddComponentParameter(140, "VisibleIndex", 2);
        __builder2.AddComponentParameter(141, "FieldName", "Student.Class.Name");
        __builder2.AddComponentParameter(142, "Caption", "Class");
        __builder2.AddComponentParameter(143, "Width", "150px");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(144, "\r\n            ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(145);
        __builder2.AddComponentParameter(146, "VisibleIndex", 3);
        __builder2.AddComponentParameter(147, "FieldName", "Route.Name");
        __builder2.AddComponentParameter(148, "Caption", "Route");
        __builder2.AddComponentParameter(149, "Width", "170px");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(150, "\r\n            ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(151);
        __builder2.AddComponentParameter(152, "VisibleIndex", 4);
        __builder2.AddComponentParameter(153, "FieldName", "Vehicle.RegistrationNumber");
        __builder2.AddComponentParameter(154, "Caption", "Vehicle");
        __builder2.AddComponentParameter(155, "Width", "140px");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(156, "\r\n            ");
        __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(157);
        __builder2.AddComponentParameter(158, "VisibleIndex", 5);
        __builder2.AddComponentParameter(159, "FieldName", "PickupPoint");
        __builder2.AddComponentParameter(160, "Caption", "Pickup point");
        __builder2.AddComponentParameter(161, "Width", "170px");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(162, "\r\n            ");
        __builder2.OpenComponent<global::Best.Controls.DateColumn>(163);
        __builder2.AddComponentParameter(164, "VisibleIndex", 6);
        __builder2.AddComponentParameter(165, "FieldName", "FromDate");
        __builder2.AddComponentParameter(166, "Caption", "From");
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(167, "\r\n            ");
        __builder2.OpenComponent<global::Best.Controls.ActiveColumn>(168);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(169, "\r\n            ");
        __builder2.OpenComponent<global::Best.Controls.AuditColumns>(170);
        __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The student list - every pupil not yet left, and the one already picked even if they
    /// have since left, so an entry can still be saved.
    /// </summary>
    private IEnumerable<Student> StudentChoices =>
        students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    /// <summary>
    /// Only active routes, plus the one already on the entry - so editing does not lose it.
    /// </summary>
    private IEnumerable<TransportRoute> RouteChoices =>
        routes.Where(r => r.IsActive || r.Id == Entity.RouteId);

    /// <summary>
    /// Only active vehicles taking the selected route, plus the one already picked - a vehicle
    /// with no route yet is offered for any route.
    /// </summary>
    private IEnumerable<Vehicle> VehicleChoices =>
        vehicles.Where(v => v.Id == Entity.VehicleId || (v.IsActive && (v.RouteId == null || v.RouteId == Entity.RouteId)));

    /// <summary>
    /// Null when no vehicle is picked or when the picked id is not in the loaded list.
    /// </summary>
    private Vehicle? SelectedVehicle => Entity.VehicleId is int id ? vehicles.FirstOrDefault(v => v.Id == id) : null;

    /// <summary>
    /// Finds the student in the loaded list; an unknown id or a student with no class text gives an
    /// empty string, never null.
    /// </summary>
    private string ClassOf(int studentId) => students.FirstOrDefault(s => s.Id == studentId)?.ClassAndSection ?? string.Empty;

    /// <summary>
    /// Fixed strings the base page reads through these overrides; the serial prefix and label are
    /// its concern, not used in this class.
    /// </summary>
    protected override string SequenceKey => "EduStudentTransport";
    protected override string SerialPrefix => "TU";
    protected override string EntityLabel => "transport record";
    /// <summary>
    /// Falls back in three steps: the loaded Student's name, then a name from the local list by
    /// StudentId, then the serial number. The second step covers entities whose Student was cleared
    /// by PrepareForSave.
    /// </summary>
    protected override string DisplayName(StudentTransport entity) => entity.Student?.Name ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ?? entity.SerialNumber!;

    /// <summary>
    /// Only FromDate is set, so StudentId and RouteId start at 0, which matches no choice and
    /// leaves both boxes showing their placeholders.
    /// </summary>
    protected override StudentTransport CreateNew() => new() { FromDate = Today };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Class and Section are included so that ClassAndSection can be read from the untracked
        // list; students are ordered by serial number for the combo box.
        students = await context.Students
            .Include(s => s.Class)
            .Include(s => s.Section)
            .AsNoTracking()
            .OrderBy(s => s.SerialNumber)
            .ToListAsync();

        routes = await context.Routes.AsNoTracking().OrderBy(r => r.Code).ToListAsync();
        vehicles = await context.Vehicles.AsNoTracking().OrderBy(v => v.RegistrationNumber).ToListAsync();
        // Counted last because it reads Entity.VehicleId and reuses the same context.
        seatsTaken = await SeatsTakenAsync(context);
    }

    /// <summary>
    /// Starts the recount without awaiting it; the new count reaches the screen through the
    /// StateHasChanged call at the end of LoadSeatsAsync.
    /// </summary>
    protected override void OnEntityLoaded() => _ = LoadSeatsAsync();

    /// <summary>
    /// How many pupils are taking the selected vehicle right now - active entries only.
    /// </summary>
    private Task<int> SeatsTakenAsync(EducationDbContext context)
    {
        // With no vehicle picked the count is 0 and no query runs.
        if (Entity.VehicleId is not int vehicleId)
        {
            return Task.FromResult(0);
        }

        // Counts all active rows for the vehicle, whichever route or student they belong to.
        return context.StudentTransports.CountAsync(t => t.VehicleId == vehicleId && t.IsActive);
    }

    private async Task LoadSeatsAsync()
    {
        if (Disabled)
        {
            return;
        }

        // Each recount opens its own context and disposes it when done; InvokeAsync runs
        // StateHasChanged on the renderer's context, because this method can run from a discarded
        // task.
        await using var context = await DbFactory.CreateDbContextAsync();
        seatsTaken = await SeatsTakenAsync(context);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A vehicle of another route is cleared once the route changes, before the seat count is
    /// taken.
    /// </summary>
    private async Task RoutePickedAsync()
    {
        // Clears the vehicle only when it belongs to a different route. A vehicle with no route is
        // kept, matching VehicleChoices, which offers route-less vehicles for any route. For
        // example, vehicle on route 3 and route changed to 5 clears VehicleId, and the recount
        // then returns 0.
        if (SelectedVehicle is { RouteId: int routeId } && routeId != Entity.RouteId)
        {
            Entity.VehicleId = null;
        }

        await LoadSeatsAsync();
    }

    private async Task VehiclePickedAsync(int? id)
    {
        // The id is stored before the recount, which reads Entity.VehicleId; a cleared box passes
        // null and gives a count of 0.
        Entity.VehicleId = id;
        await LoadSeatsAsync();
    }

    /// <summary>
    /// The transport rules are checked against the database before saving.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A fresh context is used so the rules see saved data rather than the page's lists; all
        // problems are joined into one message, and returning false tells the base page the check
        // failed.
        await using var context = await DbFactory.CreateDbContextAsync();
        var problems = await TransportRules.ProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(StudentTransport entity)
    {
        // Base preparation runs first, then this page's own normalising.
        base.PrepareForSave(entity);
        // Drops the time part, so 14:30 on a day is stored as midnight of that day, in line with
        // Fingerprint comparing FromDate.Date.
        entity.FromDate = entity.FromDate.Date;
        // Blank or whitespace-only text is stored as null, and other text is trimmed, so "  Gate 2
        // " becomes "Gate 2".
        entity.PickupPoint = string.IsNullOrWhiteSpace(entity.PickupPoint) ? null : entity.PickupPoint.Trim();

        // Related rows are shown by the grid, never kept - holding one onto a tracked entity
        // would make the save walk it and touch those rows too.
        entity.Student = null;
        entity.Route = null;
        entity.Vehicle = null;
    }

    protected override IQueryable<StudentTransport> ApplySearch(IQueryable<StudentTransport> query, string text)
    {
        // One LIKE pattern built by the base page from the search text is tested against the
        // record number, student name and number, route name, vehicle registration and pickup
        // point; a row matches if any of them does.
        var pattern = LikePattern(text);
        return query.Where(t =>
            EF.Functions.Like(t.SerialNumber!, pattern) ||
            EF.Functions.Like(t.Student.Name, pattern) ||
            EF.Functions.Like(t.Student.SerialNumber!, pattern) ||
            EF.Functions.Like(t.Route.Name, pattern) ||
            EF.Functions.Like(t.Vehicle.RegistrationNumber, pattern) ||
            (t.PickupPoint != null && EF.Functions.Like(t.PickupPoint, pattern)));
    }

    /// <summary>
    /// Includes student with class, route and vehicle for the grid columns and export; newest rows
    /// first, with Id breaking ties between equal creation times.
    /// </summary>
    protected override IQueryable<StudentTransport> Query(EducationDbContext context) =>
        context.StudentTransports
            .Include(t => t.Student).ThenInclude(s => s.Class)
            .Include(t => t.Route)
            .Include(t => t.Vehicle)
            .OrderByDescending(t => t.CreatedUtc)
            .ThenByDescending(t => t.Id);

    /// <summary>
    /// Copies the audit fields and the scalar values the form edits, but no navigation objects, so
    /// a clone never carries related rows.
    /// </summary>
    protected override StudentTransport Clone(StudentTransport s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,

        StudentId = s.StudentId,
        RouteId = s.RouteId,
        VehicleId = s.VehicleId,
        PickupPoint = s.PickupPoint,
        FromDate = s.FromDate,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Joins only the fields the form can change, so serial number and audit values never affect
    /// it; a null becomes an empty segment, so StudentId 12, RouteId 3 and no vehicle or pickup
    /// point give "12|3|||" followed by the date and the active flag. FromDate.Date keeps a time
    /// part from counting as a change.
    /// </summary>
    protected override string Fingerprint(StudentTransport e) =>
        string.Join("|", e.StudentId, e.RouteId, e.VehicleId, e.PickupPoint, e.FromDate.Date, e.IsActive);

    /// <summary>
    /// Each column reads through null-conditional access because the related objects are present
    /// only on rows loaded through Query.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Transport No", e => e.SerialNumber),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("Class", e => e.Student?.Class?.Name),
        Col("Route", e => e.Route?.Name),
        Col("Vehicle", e => e.Vehicle?.RegistrationNumber),
        Col("Pickup point", e => e.PickupPoint),
        Col("From", e => e.FromDate),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Gives the [InteractiveNoPrerenderMode] attribute on this page its render mode, the shared
    /// InteractiveNoPrerender value from RenderModes.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
