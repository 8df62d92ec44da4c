/*
 * Builds the hostel room entry screen by hand with a RenderTreeBuilder: a form for one room and a
 * grid that lists all rooms, both hosted by the shared EntryScreen component. OnLoadedAsync loads
 * the hostel list and today's occupancy into two fields. The form's badge, the grid's Staying
 * column, the hostel picker and DisplayName all read those fields. Before a save,
 * ValidateBeforeSaveAsync normalises the room number and checks the database for a duplicate room
 * or a conflict with students already staying there. PrepareForSave then tidies the optional text
 * fields. Clone, Fingerprint, Query, ApplySearch and ExportColumns are overrides supplied to the
 * EduEntryPage base class for this entity.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Access goes through the PageAccess policy, and the nested attribute at the end of the class sets
/// an interactive render mode without prerendering.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/hostel-rooms")]
[HostelRooms.NoPrerenderModeAttribute]
public class HostelRooms : EduEntryPage<HostelRoom>
{
    /// <summary>
    /// Every frame uses a fixed literal sequence number so the renderer can match frames between
    /// renders; a new field needs fresh numbers that stay unique and constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Disabled is tested before SwitchedOff, so a disabled page shows the not-found content
        // even when hostels are also switched off; either branch returns before EntryScreen is
        // opened.
        if (Disabled) { builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0); builder.CloseComponent(); return; }
        if (SwitchedOff) { builder.OpenComponent<EduSwitchedOff>(1); builder.AddAttribute(2, "Title", "Hostel Rooms"); builder.AddAttribute(3, "What", "Hostels"); builder.CloseComponent(); return; }

        builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(4);
        builder.AddAttribute(5, "Title", "Hostel Rooms");
        // The page passes itself as the IEntryScreen, so EntryScreen calls back into this class
        // for loading, validating and saving.
        builder.AddAttribute(6, "Page", (Best.Core.Entry.IEntryScreen)this);
        // The static ValidatedFields table goes to EntryScreen together with the field and column
        // fragments.
        builder.AddAttribute(7, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(8, "Fields", (RenderFragment)(b =>
        {
            b.OpenComponent<DxFormLayout>(9);
            b.AddAttribute(10, "CssClass", "w-100 floating-form");
            b.AddAttribute(11, "CaptionPosition", CaptionPosition.Horizontal);
            b.AddAttribute(12, "ChildContent", (RenderFragment)(fl =>
            {
                fl.OpenComponent<DxFormLayoutItem>(13);
                fl.AddAttribute(14, "Caption", "Room No");
                fl.AddAttribute(15, "ColSpanMd", 2);
                // The object context of the form layout item is ignored; every field reads and
                // writes Entity directly.
                fl.AddAttribute(16, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    fi.OpenComponent<DxTextBox>(17);
                    fi.AddAttribute(18, "InputId", SerialInputId);
                    fi.AddAttribute(19, "NullText", "#auto on save");
                    fi.AddAttribute(20, "Text", Entity.SerialNumber);
                    // Each change callback writes straight into Entity, and because the callback
                    // is created with this page as receiver, the page re-renders after each edit.
                    fi.AddAttribute(21, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                    // The expression tells the form's edit context which property the input
                    // belongs to, so validation messages for SerialNumber attach here.
                    fi.AddAttribute(22, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(23, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(24);
                fl.AddAttribute(25, "Caption", "Hostel");
                fl.AddAttribute(26, "ColSpanMd", 4);
                fl.AddAttribute(27, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    fi.OpenComponent<Best.Controls.LookupComboBox<Education.Models.Hostel>>(28);
                    // HostelChoices hides inactive hostels but keeps the one the room already
                    // points to, so editing a room in a deactivated hostel still shows its hostel.
                    fi.AddAttribute(29, "Data", HostelChoices);
                    fi.AddAttribute(30, "InputId", "hostelRoomHostelInput");
                    fi.AddAttribute(31, "NullText", "#pick the hostel");
                    fi.AddAttribute(32, "ItemLabel", "hostel");
                    fi.AddAttribute(33, "Value", Entity.HostelId);
                    // The lookup binds an int id, so a room with no hostel picked holds the int
                    // default of 0 in HostelId.
                    fi.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { Entity.HostelId = value; }));
                    fi.AddAttribute(35, "ValueExpression", (Expression<Func<int>>)(() => Entity.HostelId));
                    fi.CloseComponent();
                    fi.AddMarkupContent(36, "\r\n                    ");
                    fi.OpenComponent<ValidationMessage<int>>(37);
                    fi.AddAttribute(38, "For", (Expression<Func<int>>)(() => Entity.HostelId));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(39, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(40);
                fl.AddAttribute(41, "Caption", "Room number");
                fl.AddAttribute(42, "ColSpanMd", 2);
                fl.AddAttribute(43, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    fi.OpenComponent<DxTextBox>(44);
                    fi.AddAttribute(45, "InputId", "hostelRoomNumberInput");
                    // The required-field class only marks the box; the actual rules are the
                    // ValidatedFields entry and the duplicate check in ValidateBeforeSaveAsync.
                    fi.AddAttribute(46, "CssClass", "required-field");
                    fi.AddAttribute(47, "NullText", "#e.g. 101");
                    fi.AddAttribute(48, "Text", Entity.RoomNumber);
                    fi.AddAttribute(49, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.RoomNumber = value));
                    fi.AddAttribute(50, "TextExpression", (Expression<Func<string>>)(() => Entity.RoomNumber));
                    fi.CloseComponent();
                    fi.AddMarkupContent(51, "\r\n                    ");
                    fi.OpenComponent<ValidationMessage<string>>(52);
                    fi.AddAttribute(53, "For", (Expression<Func<string>>)(() => Entity.RoomNumber));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(54, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(55);
                fl.AddAttribute(56, "Caption", "Floor");
                fl.AddAttribute(57, "ColSpanMd", 2);
                fl.AddAttribute(58, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    fi.OpenComponent<DxTextBox>(59);
                    fi.AddAttribute(60, "InputId", "hostelRoomFloorInput");
                    fi.AddAttribute(61, "NullText", "#e.g. Ground, 1");
                    fi.AddAttribute(62, "Text", Entity.Floor);
                    fi.AddAttribute(63, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Floor = value));
                    fi.AddAttribute(64, "TextExpression", (Expression<Func<string>>)(() => Entity.Floor));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(65, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(66);
                fl.AddAttribute(67, "Caption", "Beds (capacity)");
                fl.AddAttribute(68, "ColSpanMd", 2);
                fl.AddAttribute(69, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    // Beds are held to 1 to 999 and typing is switched off, so the value only
                    // changes through the spin buttons.
                    fi.OpenComponent<DxSpinEdit<int>>(70);
                    fi.AddAttribute(71, "MinValue", 1);
                    fi.AddAttribute(72, "MaxValue", 999);
                    fi.AddAttribute(73, "AllowUserInput", false);
                    fi.AddAttribute(74, "InputId", "hostelRoomBedsInput");
                    fi.AddAttribute(75, "CssClass", "amount-field required-field");
                    fi.AddAttribute(76, "Value", Entity.Beds);
                    fi.AddAttribute(77, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.Beds = value));
                    fi.AddAttribute(78, "ValueExpression", (Expression<Func<int>>)(() => Entity.Beds));
                    fi.CloseComponent();
                    fi.AddMarkupContent(79, "\r\n                    ");
                    fi.OpenComponent<ValidationMessage<int>>(80);
                    fi.AddAttribute(81, "For", (Expression<Func<int>>)(() => Entity.Beds));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(82, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(83);
                fl.AddAttribute(84, "Caption", "Room type");
                fl.AddAttribute(85, "ColSpanMd", 4);
                fl.AddAttribute(86, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    fi.OpenComponent<DxTextBox>(87);
                    fi.AddAttribute(88, "InputId", "hostelRoomTypeInput");
                    fi.AddAttribute(89, "NullText", "#single / double / dormitory / AC - optional");
                    fi.AddAttribute(90, "Text", Entity.RoomType);
                    fi.AddAttribute(91, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.RoomType = value));
                    fi.AddAttribute(92, "TextExpression", (Expression<Func<string>>)(() => Entity.RoomType));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(93, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(94);
                fl.AddAttribute(95, "Caption", "Rent a month");
                fl.AddAttribute(96, "ColSpanMd", 3);
                fl.AddAttribute(97, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    // Rent spins between 0 and 9999999 and is shown with two decimals; typing is
                    // switched off here too.
                    fi.OpenComponent<DxSpinEdit<decimal>>(98);
                    fi.AddAttribute(99, "MinValue", 0m);
                    fi.AddAttribute(100, "MaxValue", 9999999m);
                    fi.AddAttribute(101, "DisplayFormat", "N2");
                    fi.AddAttribute(102, "AllowUserInput", false);
                    fi.AddAttribute(103, "InputId", "hostelRoomRentInput");
                    fi.AddAttribute(104, "CssClass", "amount-field");
                    fi.AddAttribute(105, "NullText", "#0 = the hostel's rent");
                    fi.AddAttribute(106, "Value", Entity.MonthlyRent);
                    fi.AddAttribute(107, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Entity.MonthlyRent = value));
                    fi.AddAttribute(108, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.MonthlyRent));
                    fi.CloseComponent();
                    fi.AddMarkupContent(109, "\r\n                    ");
                    fi.OpenComponent<ValidationMessage<decimal>>(110);
                    fi.AddAttribute(111, "For", (Expression<Func<decimal>>)(() => Entity.MonthlyRent));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();

                fl.AddMarkupContent(112, "\r\n                ");
                fl.OpenComponent<DxFormLayoutItem>(113);
                fl.AddAttribute(114, "ColSpanMd", 2);
                fl.AddAttribute(115, "ChildContent", (RenderFragment<object>)(_ => fi =>
                {
                    // The checkbox has no layout caption, so its visible label comes from the
                    // Active text in its ChildContent, placed to the right.
                    fi.OpenComponent<DxCheckBox<bool>>(116);
                    fi.AddAttribute(117, "LabelPosition", LabelPosition.Right);
                    fi.AddAttribute(118, "CssClass", "mt-4");
                    fi.AddAttribute(119, "Checked", Entity.IsActive);
                    fi.AddAttribute(120, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
                    fi.AddAttribute(121, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                    fi.AddAttribute(122, "ChildContent", (RenderFragment)(l => l.AddContent(123, "Active")));
                    fi.CloseComponent();
                }));
                fl.CloseComponent();
            }));
            b.CloseComponent();

            // beds already taken today in this room
            if (Entity.Id > 0)
            {
                // The badge appears only for a saved room (Id above 0). The count comes from the
                // map loaded in OnLoadedAsync, while Beds is re-read on each render. For example,
                // taken 3 and Beds 3 gives Danger, and raising Beds to 4 in the form turns the
                // badge to Ok at once.
                var taken = TakenIn(Entity.Id);
                b.OpenElement(124, "div");
                b.AddAttribute(125, "class", "d-flex align-items-center gap-2 mt-2");
                b.AddAttribute(126, "id", "hostelRoomTaken");
                b.OpenComponent<Best.Controls.StatusBadge>(127);
                b.AddAttribute(128, "Tone", taken >= Entity.Beds ? Best.Controls.BadgeTone.Danger : Best.Controls.BadgeTone.Ok);
                b.AddAttribute(129, "Text", $"{taken} of {Entity.Beds} beds taken today");
                b.CloseComponent();
                b.CloseElement();
            }
        }));

        // the list makes the position visible: beds taken per room, today
        builder.AddAttribute(130, "Columns", (RenderFragment)(b =>
        {
            b.OpenComponent<DxGridDataColumn>(131);
            b.AddAttribute(132, "VisibleIndex", 0);
            b.AddAttribute(133, "FieldName", "SerialNumber");
            b.AddAttribute(134, "Caption", "Room No");
            b.AddAttribute(135, "Width", "110px");
            b.CloseComponent();

            b.AddMarkupContent(136, "\r\n            ");
            b.OpenComponent<DxGridDataColumn>(137);
            b.AddAttribute(138, "VisibleIndex", 1);
            // The dotted field path needs the Hostel navigation to be loaded, which Query does
            // with Include.
            b.AddAttribute(139, "FieldName", "Hostel.Name");
            b.AddAttribute(140, "Caption", "Hostel");
            b.AddAttribute(141, "MinWidth", 170);
            b.CloseComponent();

            b.AddMarkupContent(142, "\r\n            ");
            b.OpenComponent<DxGridDataColumn>(143);
            b.AddAttribute(144, "VisibleIndex", 2);
            b.AddAttribute(145, "FieldName", "RoomNumber");
            b.AddAttribute(146, "Caption", "Room");
            b.AddAttribute(147, "Width", "90px");
            b.CloseComponent();

            b.AddMarkupContent(148, "\r\n            ");
            b.OpenComponent<DxGridDataColumn>(149);
            b.AddAttribute(150, "VisibleIndex", 3);
            b.AddAttribute(151, "FieldName", "Floor");
            b.AddAttribute(152, "Width", "90px");
            b.CloseComponent();

            b.AddMarkupContent(153, "\r\n            ");
            b.OpenComponent<DxGridDataColumn>(154);
            b.AddAttribute(155, "VisibleIndex", 4);
            b.AddAttribute(156, "FieldName", "RoomType");
            b.AddAttribute(157, "Caption", "Type");
            b.AddAttribute(158, "Width", "120px");
            b.CloseComponent();

            b.AddMarkupContent(159, "\r\n            ");
            b.OpenComponent<DxGridDataColumn>(160);
            b.AddAttribute(161, "VisibleIndex", 5);
            b.AddAttribute(162, "FieldName", "Beds");
            b.AddAttribute(163, "Width", "70px");
            b.AddAttribute(164, "TextAlignment", GridTextAlignment.Right);
            b.CloseComponent();

            // taken today - computed per row, not bound to the entity
            b.AddMarkupContent(165, "\r\n            ");
            // This column has no FieldName because its value is computed per row in the template,
            // and sorting is switched off since there is no bound field to sort on.
            b.OpenComponent<DxGridDataColumn>(166);
            b.AddAttribute(167, "VisibleIndex", 6);
            b.AddAttribute(168, "Caption", "Staying");
            b.AddAttribute(169, "Width", "90px");
            b.AddAttribute(170, "AllowSort", (bool?)false);
            b.AddAttribute(171, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(ctx => b2 =>
            {
                // DataItem is cast to HostelRoom because the grid rows are the HostelRoom entities
                // from Query.
                var room = (HostelRoom)ctx.DataItem;
                var taken = TakenIn(room.Id);
                b2.OpenElement(172, "span");
                // A full room gets the danger classes; otherwise null is appended, which string
                // concatenation turns into nothing, leaving only the alignment classes.
                b2.AddAttribute(173, "class", "d-block text-end " + (taken >= room.Beds ? "text-danger fw-semibold" : null));
                b2.AddContent(174, taken);
                b2.CloseElement();
            }));
            b.CloseComponent();

            b.AddMarkupContent(175, "\r\n            ");
            // Rent, active and audit columns come from shared column components; only rent is
            // given its field and position here.
            b.OpenComponent<Best.Controls.AmountColumn>(176);
            b.AddAttribute(177, "VisibleIndex", 7);
            b.AddAttribute(178, "FieldName", "MonthlyRent");
            b.AddAttribute(179, "Caption", "Rent");
            b.AddAttribute(180, "Width", "110px");
            b.CloseComponent();

            b.AddMarkupContent(181, "\r\n            ");
            b.OpenComponent<Best.Controls.ActiveColumn>(182);
            b.CloseComponent();

            b.AddMarkupContent(183, "\r\n            ");
            b.OpenComponent<Best.Controls.AuditColumns>(184);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each pair links an entity property name to the CSS selector of its input; only the hostel
    /// and the room number are listed.
    /// </summary>
    static readonly (string Key, string Field)[] ValidatedFields = [("HostelId", "#hostelRoomHostelInput"), ("RoomNumber", "#hostelRoomNumberInput")];

    /// <summary>
    /// Both collections start empty and are filled in OnLoadedAsync, so anything rendered before
    /// loading shows no hostels and zero taken beds.
    /// </summary>
    List<Hostel> hostels = [];
    /// <summary>
    /// The map is keyed by room id and holds the number of beds taken today.
    /// </summary>
    Dictionary<int, int> taken = [];

    IEnumerable<Hostel> HostelChoices => hostels.Where(h => h.IsActive || h.Id == Entity.HostelId);
    /// <summary>
    /// A room that is missing from the map counts as 0 through GetValueOrDefault.
    /// </summary>
    int TakenIn(int roomId) => taken.GetValueOrDefault(roomId);

    /// <summary>
    /// The page counts as switched on only while the HostelsEnabled setting is true.
    /// </summary>
    protected override Func<EduSettings, bool>? SwitchedOnBy => s => s.HostelsEnabled;
    protected override string SequenceKey => "EduHostelRoom";
    protected override string SerialPrefix => "HR";
    protected override string EntityLabel => "room";
    /// <summary>
    /// The name joins the hostel code and the room number, for example "BH 101". If the hostel is
    /// not in the loaded list, the null-conditional gives null and the result is " 101" with a
    /// leading space.
    /// </summary>
    protected override string DisplayName(HostelRoom entity) => $"{hostels.FirstOrDefault(h => h.Id == entity.HostelId)?.Code} {entity.RoomNumber}";

    protected override async Task OnLoadedAsync(Education.Data.EducationDbContext context)
    {
        // Hostels are read without tracking and sorted by Code, which is the order the picker
        // shows them in.
        hostels = await context.Hostels.AsNoTracking().OrderBy(h => h.Code).ToListAsync();
        // who is staying in which room today - populated once, looked up per row in the grid
        var occupancy = await HostelRules.OccupancyAsync(context, 0, Today);
        // ToDictionary throws if the occupancy result lists the same room id twice, so it expects
        // one entry per room.
        taken = occupancy.ToDictionary(o => o.Room.Id, o => o.Taken);
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Normalising before the clash check means the comparison uses the stored form: "  101a "
        // becomes "101A", and a null room number becomes an empty string.
        Entity.RoomNumber = Entity.RoomNumber?.Trim().ToUpperInvariant() ?? string.Empty;
        await using var context = await DbFactory.CreateDbContextAsync();

        // An empty room number skips the query. Otherwise another row in the same hostel with the
        // same number clashes, and the room itself is excluded by its Id so re-saving it unchanged
        // passes.
        var clash = Entity.RoomNumber.Length > 0 && await context.HostelRooms.AnyAsync(r => r.HostelId == Entity.HostelId && r.RoomNumber == Entity.RoomNumber && r.Id != Entity.Id);
        // Returning false after ShowError stops the save, and the user sees the message.
        if (clash) { ShowError($"Room {Entity.RoomNumber} is already on this hostel."); return false; }

        if (Entity.Id > 0)
        {
            // cutting beds below the people already in the room would be silent
            var staying = await context.HostelAllotments.CountAsync(a => a.RoomId == Entity.Id && a.VacatedOn == null);
            if (staying > Entity.Beds) { ShowError($"{staying} students stay in this room - it cannot have fewer beds. Vacate or shift some first."); return false; }
            // Original holds the room as it was before editing; the pattern both tests it for null
            // and names it. Moving to another hostel is blocked only while at least one student
            // stays in the room.
            if (Original is { } was && was.HostelId != Entity.HostelId && staying > 0) { ShowError("Students stay in this room - it cannot move to another hostel."); return false; }
        }
        return true;
    }

    protected override void PrepareForSave(HostelRoom entity)
    {
        // The base preparation runs first, and the page-specific clean-up follows.
        base.PrepareForSave(entity);
        // Blank or whitespace-only optional text is stored as null and other values are trimmed,
        // so "  " becomes null and " 1 " becomes "1".
        entity.Floor = string.IsNullOrWhiteSpace(entity.Floor) ? null : entity.Floor.Trim();
        entity.RoomType = string.IsNullOrWhiteSpace(entity.RoomType) ? null : entity.RoomType.Trim();
        // The Hostel navigation is cleared so the link travels only through HostelId, and no
        // Hostel object loaded by Include goes along with the room being saved.
        entity.Hostel = null!;
    }

    protected override IQueryable<HostelRoom> ApplySearch(IQueryable<HostelRoom> query, string text)
    {
        // The base LikePattern turns the search text into a pattern used for all five columns.
        var pattern = LikePattern(text);
        // Search covers the serial, the room number, the hostel name through the navigation, the
        // floor and the type; a match on any one of them keeps the row.
        return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern) || EF.Functions.Like(r.RoomNumber, pattern)
            || EF.Functions.Like(r.Hostel.Name, pattern) || EF.Functions.Like(r.Floor, pattern) || EF.Functions.Like(r.RoomType, pattern));
    }

    /// <summary>
    /// The Include supplies Hostel for the grid's Hostel.Name column and the export. Rows are
    /// sorted by hostel code, then room number.
    /// </summary>
    protected override IQueryable<HostelRoom> Query(Education.Data.EducationDbContext context)
        => context.HostelRooms.Include(r => r.Hostel).OrderBy(r => r.Hostel.Code).ThenBy(r => r.RoomNumber);

    /// <summary>
    /// Clone copies the audit fields and every editable scalar, but not the Hostel navigation, so a
    /// clone's Hostel is left at its default.
    /// </summary>
    protected override HostelRoom Clone(HostelRoom s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        HostelId = s.HostelId,
        RoomNumber = s.RoomNumber,
        Floor = s.Floor,
        RoomType = s.RoomType,
        Beds = s.Beds,
        MonthlyRent = s.MonthlyRent,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Only the editable fields are joined, not the serial or audit fields; nulls become empty
    /// parts. For example, hostel 3, room "101", no floor, type "double", 2 beds, rent 1500, active
    /// gives "3|101||double|2|1500|True".
    /// </summary>
    protected override string Fingerprint(HostelRoom e) => string.Join("|", e.HostelId, e.RoomNumber, e.Floor, e.RoomType, e.Beds, e.MonthlyRent, e.IsActive);

    /// <summary>
    /// The export reads Hostel with a null-conditional because a room from Clone or PrepareForSave
    /// can carry no Hostel object.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Room No", e => e.SerialNumber),
        Col("Hostel", e => e.Hostel?.Name),
        Col("Room", e => e.RoomNumber),
        Col("Floor", e => e.Floor),
        Col("Type", e => e.RoomType),
        Col("Beds", e => e.Beds),
        Col("Rent", e => e.MonthlyRent),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// The nested attribute is applied to the page itself and returns the shared interactive mode
    /// that does not prerender.
    /// </summary>
    sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
