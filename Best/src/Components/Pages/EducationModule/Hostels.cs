/*
 * Blazor page, built in code rather than markup, that lists and edits Hostel records on the shared
 * EduEntryPage base and hands its fields and grid columns to EntryScreen. OnLoadedAsync fills
 * three lists (staff, kitchens, room occupancy), and the render methods only read them. The
 * occupancy list feeds both the badges under the form and the grid's "Beds (free)" column, so both
 * show the figures from that load. Before saving, ValidateBeforeSaveAsync normalises and checks
 * the record, and PrepareForSave then tidies it. The field editors read and write Entity directly
 * through value and changed callbacks.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

// ~/education/hostels - hostels kept on the entry page: the fields screen, save, search,
// import and export come from there. Once saved, a hostel also shows how many rooms and
// beds it has and how many of them are taken.
[Authorize(Policy = "PageAccess")]
[Route("/education/hostels")]
[InteractiveNoPrerender]
public class Hostels : EduEntryPage<Hostel>
{
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled;
    protected override string SequenceKey => "EduHostel";
    protected override string SerialPrefix => "HS";
    protected override string EntityLabel => "hostel";
    protected override string DisplayName(Hostel entity) => entity.Name;

    /// <summary>
    /// Field names paired with the ids of their inputs, passed to EntryScreen. Each selector is the
    /// id given to TextBox in BuildFieldItems with "#" in front, so renaming an input id means
    /// changing it here too.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("Code", "#hostelCodeInput"),
        ("Name", "#hostelNameInput")
    ];

    /// <summary>
    /// Holds every teacher, inactive ones included, so that WardenChoices can still list a current
    /// warden who has since become inactive, and WardenPicked can find their record.
    /// </summary>
    private List<Teacher> staff = [];
    private List<Kitchen> kitchens = [];
    /// <summary>
    /// Occupancy rows for rooms across hostels. Readers filter by Room.HostelId each time they
    /// render, so one load serves the form and every grid row.
    /// </summary>
    private List<RoomOccupancy> occupancy = [];

    // Who may be picked as warden - active staff, plus whoever is warden now. The warden's
    // name can still be typed by hand, for a warden from outside.
    private IEnumerable<Teacher> WardenChoices =>
        staff.Where(t => t.IsActive || t.Id == Entity.WardenTeacherId);

    /// <summary>
    /// Same rule as WardenChoices: inactive kitchens are hidden unless this hostel already points
    /// at one, so an existing link still shows its kitchen instead of a blank box.
    /// </summary>
    private IEnumerable<Kitchen> KitchenChoices =>
        kitchens.Where(k => k.IsActive || k.Id == Entity.KitchenId);

    /// <summary>
    /// Loads everything read-only with AsNoTracking, because these lists are only shown and looked
    /// up, never saved. Ordering descending on the bool IsCommon puts the common kitchen first,
    /// because true sorts after false. The rest then follow by code.
    /// </summary>
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        staff = await context.Teachers.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
        kitchens = await context.Kitchens.AsNoTracking().OrderByDescending(k => k.IsCommon)
            .ThenBy(k => k.Code).ToListAsync();

        // Occupancy is taken as of Today, so the counts reflect the day the page was loaded.
        occupancy = await HostelRules.OccupancyAsync(context, 0, Today);
    }

    /// <summary>
    /// Runs from the warden combo's ValueChanged after the new id is stored, which is why it can
    /// read Entity.WardenTeacherId. When the box is cleared, no staff record matches, so it returns
    /// early and leaves any hand-typed name and phone in place.
    /// </summary>
    private void WardenPicked()
    {
        // The name comes from the staff record; the phone too, unless one is already typed.
        var warden = staff.FirstOrDefault(t => t.Id == Entity.WardenTeacherId);
        if (warden is null) return;
        Entity.WardenName = warden.Name;
        // A phone already typed wins. For example, "555 0101" stays as it is, while a blank or
        // whitespace phone is replaced by the staff record's phone.
        Entity.WardenPhone = string.IsNullOrWhiteSpace(Entity.WardenPhone) ? warden.Phone : Entity.WardenPhone;
    }

    /// <summary>
    /// Code and name are trimmed first, and the code is also upper-cased, so " bh1 " becomes "BH1".
    /// This happens before the duplicate check, so "bh1" and "BH1" count as the same code. A null
    /// becomes an empty string.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // Rejects any For value that is not a named HostelFor member.
        if (!Enum.IsDefined(Entity.For))
        {
            ShowError("Pick who the hostel is for - boys or girls.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // The duplicate check runs only when a code was given. It skips the record's own Id, so
        // saving an existing hostel unchanged does not collide with itself.
        if (Entity.Code.Length > 0 &&
            await context.Hostels.AnyAsync(h => h.Code == Entity.Code && h.Id != Entity.Id))
        {
            ShowError("The code " + Entity.Code + " is already used by another hostel.");
            return false;
        }

        // A hostel with students staying can't switch who it is for - vacate them first.
        if (Entity.Id > 0 && Original is not null && Original.For != Entity.For &&
            await context.HostelAllotments.AnyAsync(a => a.Room.HostelId == Entity.Id && a.VacatedOn == null))
        {
            ShowError("Students are staying in this hostel - vacate them before changing who it is for.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the base preparation first, then tidies the record. A blank or whitespace InTime is
    /// stored as null rather than as an empty string; otherwise it is trimmed.
    /// </summary>
    protected override void PrepareForSave(Hostel entity)
    {
        base.PrepareForSave(entity);
        entity.InTime = string.IsNullOrWhiteSpace(entity.InTime) ? null : entity.InTime.Trim();
        // Kitchen is saved through its ID - drop the loaded objects.
        entity.Kitchen = null;
    }

    /// <summary>
    /// A single pattern is matched with OR across serial number, code, name, warden name and
    /// address, so a hit in any one of them keeps the hostel.
    /// </summary>
    protected override IQueryable<Hostel> ApplySearch(IQueryable<Hostel> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(h =>
            EF.Functions.Like(h.SerialNumber, pattern) ||
            EF.Functions.Like(h.Code, pattern) ||
            EF.Functions.Like(h.Name, pattern) ||
            EF.Functions.Like(h.WardenName, pattern) ||
            EF.Functions.Like(h.Address, pattern));
    }

    /// <summary>
    /// Kitchen is included because the grid's "Kitchen.Name" column and the export's Kitchen?.Name
    /// read it. PrepareForSave clears it again before saving.
    /// </summary>
    protected override IQueryable<Hostel> Query(EducationDbContext context)
        => context.Hostels.Include(h => h.Kitchen).OrderBy(h => h.Code);

    /// <summary>
    /// Copies the stored scalar fields and the audit stamps. The Kitchen navigation is not copied,
    /// so a clone carries only KitchenId.
    /// </summary>
    protected override Hostel Clone(Hostel s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        For = s.For,
        Address = s.Address,
        WardenName = s.WardenName,
        WardenPhone = s.WardenPhone,
        WardenTeacherId = s.WardenTeacherId,
        KitchenId = s.KitchenId,
        MonthlyRent = s.MonthlyRent,
        InTime = s.InTime,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Covers only the editable fields; serial number and audit stamps are left out. Two hostels
    /// that differ only in those give the same string, and null values join as empty text between
    /// the separators.
    /// </summary>
    protected override string Fingerprint(Hostel e)
        => string.Join("|", e.Code, e.Name, e.For, e.Address, e.WardenName, e.WardenPhone,
            e.WardenTeacherId, e.KitchenId, e.MonthlyRent, e.InTime, e.IsActive);

    // --------------------------------------------------------------
    // Screen - switched off / not found, else the entry screen with
    // the fields and the list columns.
    // --------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each branch uses its own sequence numbers (0, 1–3 and 4–9), so a switch between branches
        // is seen as different content.
        if (Disabled)
        {
            builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        if (SwitchedOff)
        {
            builder.OpenComponent<EduSwitchedOff>(1);
            builder.AddComponentParameter(2, "Title", "Hostels");
            builder.AddComponentParameter(3, "What", "Hostels");
            builder.CloseComponent();
            return;
        }
        builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(4);
        builder.AddComponentParameter(5, "Title", "Hostels");
        // The page passes itself in, so EntryScreen talks to it through IEntryScreen.
        builder.AddComponentParameter(6, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(7, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(8, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(9, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFieldItems);
        builder.CloseComponent();

        // Badges appear only for a saved hostel, since an unsaved one has no rooms. For example,
        // two rooms with 4 and 2 beds, Taken 3 and 2, and Free 1 and 0 show "2 room(s), 6 bed(s)"
        // and "5 staying, 1 free".
        if (Entity.Id > 0)
        {
            var rooms = occupancy.Where(o => o.Room.HostelId == Entity.Id).ToList();
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center gap-2 mt-2 flex-wrap");
            builder.AddAttribute(6, "id", "hostelOccupancy");
            builder.OpenComponent<StatusBadge>(7);
            builder.AddComponentParameter(8, "Tone", BadgeTone.Info);
            builder.AddComponentParameter(9, "Text", $"{rooms.Count} room(s), {rooms.Sum(r => r.Room.Beds)} bed(s)");
            builder.CloseComponent();
            builder.OpenComponent<StatusBadge>(10);
            builder.AddComponentParameter(11, "Tone",
                rooms.Count > 0 && rooms.All(r => r.Full) ? BadgeTone.Warn : BadgeTone.Muted);
            builder.AddComponentParameter(12, "Text", $"{rooms.Sum(r => r.Taken)} staying, {rooms.Sum(r => r.Free)} free");
            builder.CloseComponent();
            builder.AddMarkupContent(13, "<a href=\"/education/hostel-rooms\" class=\"small\">Rooms and beds</a>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The second number passed to FormItem is its sequence and the third is the ColSpanMd span.
    /// Address widens from 4 to 8 when the kitchen item is hidden, so it fills the space the
    /// kitchen box would have taken.
    /// </summary>
    private void BuildFieldItems(RenderTreeBuilder builder)
    {
        // The serial box uses the id supplied by the base, SerialInputId, and shows no validation
        // message.
        FormItem(builder, 0, "Hostel No", 2, TextBox(SerialInputId, "#auto on save", null,
            Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber, false));

        FormItem(builder, 1, "Code", 2, TextBox("hostelCodeInput", "#e.g. BH1, GH1", "required-field",
            Entity.Code, v => Entity.Code = v, () => Entity.Code, true));

        FormItem(builder, 2, "Name", 5, TextBox("hostelNameInput", "#e.g. Boys hostel - block A", "required-field",
            Entity.Name, v => Entity.Name = v, () => Entity.Name, true));

        FormItem(builder, 3, "For", 3, box =>
        {
            box.OpenComponent<EnumComboBox<HostelFor>>(0);
            box.AddComponentParameter(1, "InputId", "hostelForInput");
            box.AddComponentParameter(2, "NullText", "#boys or girls");
            box.AddComponentParameter(3, "CssClass", "required-field");
            box.AddComponentParameter(4, "Value", Entity.For);
            box.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<HostelFor>(this, v => Entity.For = v));
            box.AddComponentParameter(6, "ValueExpression", (Expression<Func<HostelFor>>)(() => Entity.For));
            box.CloseComponent();
        });

        // The combo binds to the int property WardenTeacherIdOrZero. Its change handler stores the
        // new id before calling WardenPicked, because WardenPicked looks the warden up by that id.
        FormItem(builder, 4, "Warden (staff)", 4, box =>
        {
            box.OpenComponent<LookupComboBox<Teacher>>(0);
            box.AddComponentParameter(1, "Data", WardenChoices);
            box.AddComponentParameter(2, "InputId", "hostelWardenStaffInput");
            box.AddComponentParameter(3, "CssClass", "");
            box.AddComponentParameter(4, "NullText", "#from the staff list - optional");
            box.AddComponentParameter(5, "ItemLabel", "staff member");
            box.AddComponentParameter(6, "ValidationEnabled", false);
            box.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            box.AddComponentParameter(8, "Value", Entity.WardenTeacherIdOrZero);
            box.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, v =>
            {
                Entity.WardenTeacherIdOrZero = v;
                WardenPicked();
            }));
            box.AddComponentParameter(10, "ValueExpression", (Expression<Func<int>>)(() => Entity.WardenTeacherIdOrZero));
            box.CloseComponent();
        });

        FormItem(builder, 5, "Warden name", 4, TextBox("hostelWardenInput", "#optional", null,
            Entity.WardenName, v => Entity.WardenName = v, () => Entity.WardenName, false));

        FormItem(builder, 6, "Warden phone", 4, TextBox("hostelWardenPhoneInput", "#optional", null,
            Entity.WardenPhone, v => Entity.WardenPhone = v, () => Entity.WardenPhone, true));

        // The kitchen box appears only when the mess setting is on. With it hidden, nothing on
        // this form changes KitchenId.
        if (Settings.MessEnabled)
        {
            FormItem(builder, 7, "Kitchen & dining", 4, box =>
            {
                box.OpenComponent<LookupComboBox<Kitchen>>(0);
                box.AddComponentParameter(1, "Data", KitchenChoices);
                box.AddComponentParameter(2, "InputId", "hostelKitchenInput");
                box.AddComponentParameter(3, "CssClass", "");
                box.AddComponentParameter(4, "NullText", "#the common one or its own - none = no mess");
                box.AddComponentParameter(5, "ItemLabel", "kitchen");
                box.AddComponentParameter(6, "ValidationEnabled", false);
                box.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                box.AddComponentParameter(8, "Value", Entity.KitchenIdOrZero);
                box.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.KitchenIdOrZero = v));
                box.AddComponentParameter(10, "ValueExpression", (Expression<Func<int>>)(() => Entity.KitchenIdOrZero));
                box.CloseComponent();
            });
        }

        // The amount is limited to 0 through 9,999,999 and shown with two decimals. Its validation
        // message takes sequences 10 and 11 after the editor closes.
        FormItem(builder, 8, "Room rent a month", 2, box =>
        {
            box.OpenComponent<DxSpinEdit<decimal>>(0);
            box.AddComponentParameter(1, "MinValue", 0m);
            box.AddComponentParameter(2, "MaxValue", 9999999m);
            box.AddComponentParameter(3, "Mask", "N2");
            box.AddComponentParameter(4, "ShowSpinButtons", false);
            box.AddComponentParameter(5, "InputId", "hostelRentInput");
            box.AddComponentParameter(6, "CssClass", "amount-field");
            box.AddComponentParameter(7, "Value", Entity.MonthlyRent);
            box.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => Entity.MonthlyRent = v));
            box.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.MonthlyRent));
            box.CloseComponent();
            ValidationFor(box, 10, () => Entity.MonthlyRent);
        });

        // The time is plain text; the placeholder suggests the expected form, and a validation
        // message follows it.
        FormItem(builder, 9, "Back by", 2, TextBox("hostelInTimeInput", "#HH:mm, e.g. 21:00", null,
            Entity.InTime, v => Entity.InTime = v, () => Entity.InTime, true));

        FormItem(builder, 10, "Address / block", Settings.MessEnabled ? 4 : 8, TextBox("hostelAddressInput", "#optional", null,
            Entity.Address, v => Entity.Address = v, () => Entity.Address, false));

        // Passing a null caption makes FormItem skip the Caption parameter, so the checkbox sits
        // alone across the full 12 columns.
        FormItem(builder, 11, null, 12, box =>
        {
            box.OpenComponent<DxCheckBox<bool>>(0);
            box.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            box.AddComponentParameter(2, "Checked", Entity.IsActive);
            box.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
            box.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            box.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            box.CloseComponent();
        });
    }

    /// <summary>
    /// OpenRegion gives each item its own numbering space. The fixed 0–3 sequences inside therefore
    /// never clash between items, and skipping the caption leaves the other numbers unchanged.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption is not null) builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The item's child content ignores its context argument and always renders the given
        // fragment.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that captures the current value and callbacks. When validated is true, a
    /// ValidationMessage for the same field follows the box at sequences 7 and 8.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, string? cssClass, string value,
        Action<string> changed, Expression<Func<string>> field, bool validated) => box =>
    {
        box.OpenComponent<DxTextBox>(0);
        box.AddComponentParameter(1, "InputId", inputId);
        if (cssClass is not null) box.AddComponentParameter(2, "CssClass", cssClass);
        box.AddComponentParameter(3, "NullText", nullText);
        box.AddComponentParameter(4, "Text", value);
        box.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create(this, changed));
        box.AddComponentParameter(6, "TextExpression", field);
        box.CloseComponent();
        if (validated) ValidationFor(box, 7, field);
    };

    /// <summary>
    /// Uses both sequence and sequence + 1, so callers must leave the next number free.
    /// </summary>
    private static void ValidationFor<T>(RenderTreeBuilder builder, int sequence, Expression<Func<T>> field)
    {
        builder.OpenComponent<ValidationMessage<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// GridColumn wraps each column in a region, so its sequence only needs to be unique among
    /// siblings. Columns written inline here use the explicit numbers 2 through 25.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        GridColumn(builder, 0, 0, "SerialNumber", "Hostel No", "110px");
        GridColumn(builder, 1, 1, "Code", null, "90px");

        builder.OpenComponent<DxGridDataColumn>(2);
        builder.AddComponentParameter(3, "VisibleIndex", 2);
        builder.AddComponentParameter(4, "FieldName", "Name");
        builder.AddComponentParameter(5, "MinWidth", 180);
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<HostelFor>>(6);
        builder.AddComponentParameter(7, "VisibleIndex", 3);
        builder.AddComponentParameter(8, "FieldName", "For");
        builder.AddComponentParameter(9, "Caption", "For");
        builder.AddComponentParameter(10, "Width", "90px");
        builder.CloseComponent();

        GridColumn(builder, 11, 4, "WardenName", "Warden", "150px");
        // "Kitchen.Name" reads through the navigation that Query includes; a hostel with no
        // kitchen shows an empty cell.
        GridColumn(builder, 12, 5, "Kitchen.Name", "Kitchen", "150px");

        builder.OpenComponent<DxGridDataColumn>(13);
        builder.AddComponentParameter(14, "VisibleIndex", 6);
        builder.AddComponentParameter(15, "Caption", "Beds (free)");
        builder.AddComponentParameter(16, "Width", "110px");
        builder.AddComponentParameter(17, "AllowSort", (bool?)false);
        // The value is worked out per row from occupancy rather than read from a field, which is
        // why sorting is switched off. Using the earlier example, the cell shows "6 (1)", and a
        // hostel without rooms shows "0 (0)".
        builder.AddComponentParameter(18, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            var hostel = (Hostel)context.DataItem;
            var rooms = occupancy.Where(o => o.Room.HostelId == hostel.Id).ToList();
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "d-block text-end");
            cell.AddContent(2, rooms.Sum(r => r.Room.Beds));
            cell.AddContent(3, " (");
            cell.AddContent(4, rooms.Sum(r => r.Free));
            cell.AddContent(5, ")");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(19);
        builder.AddComponentParameter(20, "VisibleIndex", 7);
        builder.AddComponentParameter(21, "FieldName", "MonthlyRent");
        builder.AddComponentParameter(22, "Caption", "Rent");
        builder.AddComponentParameter(23, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(24);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(25);
        builder.CloseComponent();
    }

    private static void GridColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName, string? caption, string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        if (caption is not null) builder.AddComponentParameter(3, "Caption", caption);
        builder.AddComponentParameter(4, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    // --------------------------------------------------------------
    // Export - one row per hostel, fields screen order.
    // --------------------------------------------------------------

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Hostel No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("For", e => e.For.ToString()),
        Col("Warden", e => e.WardenName),
        Col("Warden phone", e => e.WardenPhone),
        Col("Kitchen", e => e.Kitchen?.Name),
        Col("Rent", e => e.MonthlyRent),
        Col("Back by", e => e.InTime),
        Col("Address", e => e.Address),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// Render-mode attribute whose Mode returns the shared InteractiveNoPrerender mode from
    /// Best.Core.Components.RenderModes.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
