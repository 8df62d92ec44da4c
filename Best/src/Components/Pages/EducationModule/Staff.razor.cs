/*
 * Runs the staff register page, building its form and grid in code through render-tree builders
 * rather than markup, and handing both to the shared EntryScreen. The inherited entry-page base
 * holds the edited row in Entity and calls the overrides here: loading, validation, the pre-save
 * and after-save hooks, search, query, clone, fingerprint and export. The departments and
 * employees lists are filled once in OnLoadedAsync and then filtered for the two combos.
 * Everything tied to Human Resource (the employee combo, the In HR column, the clash check and the
 * after-save add) runs only when an EduStaffLink service is registered.
 */
using System.Linq.Expressions;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Best.Controls;
using Best.EducationStaff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The staff register - the teaching and non-teaching staff of the school or
/// college. <b>Name</b> and <b>Active</b> stand in for those fields on every
/// screen, and a long form holds the rest.
/// <br />
/// Joining the register to Human Resource is one step of the save - a member
/// with no employee is added there once the member is saved. The link is
/// optional: a standalone school leaves the staff member free-standing, with
/// no employee beside it.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/staff")]
[Staff.NoPrerender]
public class Staff : EduEntryPage<Teacher>
{
    // the departments to pick from, closed ones included
    List<EduDepartment> departments = [];

    // the employees of Human Resource - empty when the two applications are
    // not joined
    List<EduEmployee> employees = [];

    /// <summary>
    /// Pairs each validated field name with the CSS selector of its input; the selectors match the
    /// InputId values given to the Name, Phone and Email text boxes below, with a leading # added.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("Name", "#staffNameInput"),
        ("Phone", "#staffPhoneInput"),
        ("Email", "#staffEmailInput"),
    ];

    #region The form

    /// <summary>
    /// GetService returns null when no link is registered, and every read resolves it again, so the
    /// async methods copy it into a local once and use only that copy.
    /// </summary>
    private EduStaffLink? link => Services.GetService<Best.EducationStaff.EduStaffLink>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only the not-found content, with no form and no grid.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The screen gets the page as IEntryScreen together with the validated fields, the form
        // fragment and the column fragment.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Staff");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", StaffForm);
        builder.AddAttribute(6, "Columns", StaffColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each form item is wrapped in its own region by FormItem, so the builders inside can restart
    /// their sequence numbers at 0 without clashing; the outer numbers 10 to 19 stay fixed even
    /// when item 18 is left out.
    /// </summary>
    RenderFragment StaffForm => builder =>
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(items =>
        {
            FormItem(items, 10, "Staff No", 3, b =>
                TextBox(b, SerialInputId, "#auto on save - or type one + Enter to open it",
                    Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));

            // The required-field class marks the box, and the validation message is placed under
            // it through the same expression.
            FormItem(items, 11, "Name", 5, b =>
            {
                TextBox(b, "staffNameInput", "#the staff member's full name",
                    Entity.Name, v => Entity.Name = v, () => Entity.Name, "required-field");
                Validation(b, () => Entity.Name);
            });

            FormItem(items, 12, "Staff type", 4, b =>
            {
                // The Value, ValueChanged and ValueExpression trio is a two-way binding; the
                // expression tells the edit context which field the combo edits.
                b.OpenComponent<EnumComboBox<StaffType>>(0);
                b.AddComponentParameter(1, "InputId", "staffTypeInput");
                b.AddComponentParameter(2, "Value", Entity.StaffType);
                b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<StaffType>(this, v => Entity.StaffType = v));
                b.AddComponentParameter(4, "ValueExpression", (Expression<Func<StaffType>>)(() => Entity.StaffType));
                b.CloseComponent();
            });

            FormItem(items, 13, "Phone", 3, b =>
            {
                TextBox(b, "staffPhoneInput", "#optional",
                    Entity.Phone, v => Entity.Phone = v, () => Entity.Phone);
                Validation(b, () => Entity.Phone);
            });

            FormItem(items, 14, "Email", 5, b =>
            {
                TextBox(b, "staffEmailInput", "#optional",
                    Entity.Email, v => Entity.Email = v, () => Entity.Email);
                Validation(b, () => Entity.Email);
            });

            FormItem(items, 15, "Department", 4, b =>
            {
                // The combo is bound through the int DepartmentIdOrZero, and its data is
                // DepartmentChoices, so a closed department that is already set still shows.
                b.OpenComponent<LookupComboBox<EduDepartment>>(0);
                b.AddComponentParameter(1, "Data", DepartmentChoices);
                b.AddComponentParameter(2, "InputId", "staffDepartmentInput");
                b.AddComponentParameter(3, "CssClass", "");
                b.AddComponentParameter(4, "NullText", "#optional");
                b.AddComponentParameter(5, "ItemLabel", "department");
                b.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                b.AddComponentParameter(7, "Value", Entity.DepartmentIdOrZero);
                b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.DepartmentIdOrZero = v));
                b.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => Entity.DepartmentIdOrZero));
                b.CloseComponent();
            });

            FormItem(items, 16, "Designation", 6, b =>
                TextBox(b, "staffDesignationInput", "#e.g. Lecturer, Librarian",
                    Entity.Designation, v => Entity.Designation = v, () => Entity.Designation));

            FormItem(items, 17, "Qualification", 6, b =>
                TextBox(b, "staffQualificationInput", "#e.g. M.Sc, B.Ed",
                    Entity.Qualification, v => Entity.Qualification = v, () => Entity.Qualification));

            // The employee picker appears only when Human Resource is joined.
            if (link is not null)
            {
                FormItem(items, 18, "Employee (Human Resource)", 8, b =>
                {
                    // With int? as the value type the combo can be cleared; leaving it empty is
                    // what lets AfterSavedAsync create an employee later.
                    b.OpenComponent<DxComboBox<EduEmployee, int?>>(0);
                    b.AddComponentParameter(1, "Data", EmployeeChoices);
                    b.AddComponentParameter(2, "TextFieldName", "Display");
                    b.AddComponentParameter(3, "ValueFieldName", "Id");
                    b.AddComponentParameter(4, "Value", Entity.EmployeeId);
                    b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int?>(this, id => Entity.EmployeeId = id));
                    b.AddComponentParameter(6, "InputId", "staffEmployeeInput");
                    b.AddComponentParameter(7, "NullText", "#pick the employee - or leave empty and one is made on save");
                    b.AddComponentParameter(8, "SearchMode", ListSearchMode.AutoSearch);
                    // Search text is taken as typed and matched anywhere in the Display text.
                    b.AddComponentParameter(9, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
                    b.AddComponentParameter(10, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                    b.AddComponentParameter(11, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                    b.AddComponentParameter(12, "ValidationEnabled", (bool?)false);
                    b.CloseComponent();
                });
            }

            // A null caption leaves the cell uncaptioned; the checkbox carries its own Active
            // label.
            FormItem(items, 19, null, 4, b =>
            {
                b.OpenComponent<DxCheckBox<bool>>(0);
                b.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
                b.AddComponentParameter(2, "Checked", Entity.IsActive);
                b.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
                b.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                b.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
                b.CloseComponent();
            });
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Sequence numbers and VisibleIndex run separately. Column uses regions 0, 1 and 7 to 9, the
    /// enum column takes 2 to 6 and the HR column 10 to 15, so every literal stays unique and the
    /// numbers rise in order.
    /// </summary>
    RenderFragment StaffColumns => builder =>
    {
        Column(builder, 0, 0, "SerialNumber", caption: "Staff No", width: "105px");
        Column(builder, 1, 1, "Name", minWidth: 180);

        builder.OpenComponent<EnumColumn<StaffType>>(2);
        builder.AddComponentParameter(3, "VisibleIndex", 2);
        builder.AddComponentParameter(4, "FieldName", "StaffType");
        builder.AddComponentParameter(5, "Caption", "Type");
        builder.AddComponentParameter(6, "Width", "130px");
        builder.CloseComponent();

        Column(builder, 7, 3, "Designation", minWidth: 140);
        Column(builder, 8, 4, "Department.Name", caption: "Department", minWidth: 140);
        Column(builder, 9, 5, "Phone", width: "130px");

        if (link is not null)
        {
            builder.OpenComponent<DxGridDataColumn>(10);
            builder.AddComponentParameter(11, "VisibleIndex", 6);
            builder.AddComponentParameter(12, "Caption", "In HR");
            builder.AddComponentParameter(13, "Width", "80px");
            builder.AddComponentParameter(14, "AllowSort", (bool?)false);
            // The cell reads the row itself and shows Yes only when EmployeeId has a value;
            // sorting is turned off because the shown text is made in the template.
            builder.AddAttribute(15, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => text =>
                text.AddContent(0, ((Teacher)cell.DataItem).EmployeeId.HasValue ? "Yes" : "")));
            builder.CloseComponent();
        }

        builder.OpenComponent<ActiveColumn>(16);
        builder.CloseComponent();
        builder.OpenComponent<AuditColumns>(17);
        builder.CloseComponent();
    };

    // one captioned cell of the form layout, in a region of its own
    static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int span, RenderFragment content)
    {
        // The region restarts the numbering for the item, which is why every call can use 0 to 3
        // inside.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption is not null) builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", span);
        // The layout item passes a context object that the content ignores.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds one bound text box; the class is added only when one is given.
    /// </summary>
    void TextBox(RenderTreeBuilder builder, string inputId, string nullText, string? value,
        Action<string> set, Expression<Func<string?>> expression, string? cssClass = null)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (cssClass is not null) builder.AddComponentParameter(2, "CssClass", cssClass);
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", value);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create(this, set));
        builder.AddComponentParameter(6, "TextExpression", expression);
        builder.CloseComponent();
    }

    /// <summary>
    /// It uses numbers 10 and 11, above TextBox's 0 to 6, because both are built into the same item
    /// region.
    /// </summary>
    static void Validation<T>(RenderTreeBuilder builder, Expression<Func<T>> field)
    {
        builder.OpenComponent<ValidationMessage<T>>(10);
        builder.AddComponentParameter(11, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// One grid column in a region of its own; the caption, width and minimum width are each set
    /// only when given.
    /// </summary>
    static void Column(RenderTreeBuilder builder, int sequence, int index, string field,
        string? caption = null, string? width = null, int? minWidth = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        if (caption is not null) builder.AddComponentParameter(3, "Caption", caption);
        if (width is not null) builder.AddComponentParameter(4, "Width", width);
        // Only a non-null minimum width is passed on.
        if (minWidth is { } min) builder.AddComponentParameter(5, "MinWidth", min);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The departments to offer - the live ones, plus the department this
    /// staff member is already joined to when it has since been closed, so
    /// the combo still shows the row instead of leaving it blank.
    /// </summary>
    IEnumerable<EduDepartment> DepartmentChoices =>
        departments.Where(d => d.IsActive || d.Id == Entity.DepartmentId);

    /// <summary>The live employees plus the one this row points at.</summary>
    IEnumerable<EduEmployee> EmployeeChoices =>
        employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    #endregion

    #region Identity

    protected override string SequenceKey => "EduTeacher";
    protected override string SerialPrefix => "TR";
    protected override string EntityLabel => "staff member";

    protected override string DisplayName(Teacher entity) => entity.Name;

    /// The departments to pick from, and the employees Human Resource has - read
    /// once at load, the employees only when the two applications are joined.
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Every department is read untracked and ordered by Code, closed ones included, so
        // DepartmentChoices can keep a closed one that is already set.
        departments = await context.Departments.AsNoTracking().OrderBy(d => d.Code).ToListAsync();

        // The link is copied once; when it is missing, employees stays empty and nothing is read.
        var hr = link;
        if (hr is null) return;
        // A failed read leaves the list empty and shows a warning, and the rest of the page still
        // loads.
        try { employees = await hr.EmployeesAsync(); }
        catch (Exception ex)
        {
            employees = [];
            ShowWarning("The employees of Human Resource could not be read: " + ex.GetBaseException().Message);
        }
    }

    #endregion

    #region Validation and pre-save hook

    /// The strings are trimmed before the check, so a blank value arrives blank.
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Name becomes an empty string rather than null, while the optional fields go through
        // Blank; for example "  " becomes null and " 0123 " becomes "0123".
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        Entity.Phone = Blank(Entity.Phone);
        Entity.Email = Blank(Entity.Email);
        Entity.Designation = Blank(Entity.Designation);
        Entity.Qualification = Blank(Entity.Qualification);

        // one employee, one member - a clash is reported before anything is saved
        if (link is not null && Entity.EmployeeId is { } employeeId)
        {
            // A fresh context is created for the check and disposed when the method ends.
            await using var context = await DbFactory.CreateDbContextAsync();
            var clash = await context.Teachers.AsNoTracking()
                .FirstOrDefaultAsync(t => t.EmployeeId == employeeId && t.Id != Entity.Id);
            if (clash is not null)
            {
                ShowError($"That employee is already {clash.SerialNumber} - {clash.Name}. Pick another, or leave it empty.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whitespace-only or null text becomes null; any other text is trimmed.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// The department is saved through its id alone, never through its object.
    protected override void PrepareForSave(Teacher entity)
    {
        // The base step runs first, and then the navigation is dropped so that only DepartmentId
        // links the row to its department on save.
        base.PrepareForSave(entity);
        entity.Department = null;
    }

    /// A member saved with no employee is added to Human Resource. Its number is
    /// reported, and a failure is quoted as such - the member is already saved,
    /// so saving it again retries.
    protected override async Task AfterSavedAsync(Teacher entity, bool wasEditing)
    {
        var hr = link;
        // The hook does nothing without the link, or when the member already points at an
        // employee.
        if (hr is null || entity.EmployeeId is not null) return;

        try
        {
            // It passes the member's id, the signed-in user and today's date; a null number means
            // no employee was reported, so no message is shown and nothing is reloaded.
            var number = await hr.EnsureEmployeeAsync(entity.Id, SignedInUser, Today);
            if (number is not null)
            {
                ShowInfo("Added to Human Resource as employee " + number + ".");
                // Reloading lets the page show whatever the Human Resource call changed.
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            // The base message of the innermost exception is quoted, followed by the hint to save
            // again.
            ShowWarning("Saved, but not added to Human Resource: " + ex.GetBaseException().Message
                + " Save the staff member again to retry.");
        }
    }

    #endregion

    #region Search, query, copy, fingerprint

    protected override IQueryable<Teacher> ApplySearch(IQueryable<Teacher> query, string text)
    {
        // The same pattern is matched against the serial number, name, designation, phone and
        // department name, while Email and Qualification are not searched. The null-forgiving
        // operators only quiet the compiler: in SQL a null column fails the LIKE and the row is
        // not matched through it.
        var pattern = LikePattern(text);
        return query.Where(t => EF.Functions.Like(t.SerialNumber, pattern)
            || EF.Functions.Like(t.Name, pattern)
            || EF.Functions.Like(t.Designation!, pattern)
            || EF.Functions.Like(t.Phone!, pattern)
            || EF.Functions.Like(t.Department!.Name, pattern));
    }

    /// <summary>
    /// Department is included so the Department.Name column, the search on it and the export have
    /// it; ThenBy Id keeps the order fixed among rows with equal names.
    /// </summary>
    protected override IQueryable<Teacher> Query(EducationDbContext context) =>
        context.Teachers.Include(t => t.Department)
            .OrderBy(t => t.Name).ThenBy(t => t.Id);

    /// <summary>
    /// The copy takes the stored scalar fields and the audit fields but not the Department
    /// navigation, which stays null on the clone.
    /// </summary>
    protected override Teacher Clone(Teacher s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Name = s.Name, Phone = s.Phone, Email = s.Email,
        Designation = s.Designation, Qualification = s.Qualification,
        StaffType = s.StaffType, DepartmentId = s.DepartmentId, EmployeeId = s.EmployeeId,
        IsActive = s.IsActive,
    };

    /// <summary>
    /// Only the editable fields are joined, with no Id, serial number or audit stamps. A null joins
    /// as an empty string, the enum as its name and the bool as True or False, so a change to any
    /// editable value gives a different string.
    /// </summary>
    protected override string Fingerprint(Teacher e) => string.Join("|",
        e.Name, e.Phone, e.Email, e.Designation, e.Qualification,
        e.StaffType, e.DepartmentId, e.EmployeeId, e.IsActive);

    #endregion

    #region Export

    /// <summary>
    /// The Department column reads the navigation, so it needs rows loaded through Query with its
    /// Include; EmployeeId is not exported.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Staff No", (Teacher e) => e.SerialNumber),
        Col("Name", (Teacher e) => e.Name),
        Col("Type", (Teacher e) => EnumOption<StaffType>.Label(e.StaffType)),
        Col("Designation", (Teacher e) => e.Designation),
        Col("Qualification", (Teacher e) => e.Qualification),
        Col("Department", (Teacher e) => e.Department?.Name),
        Col("Phone", (Teacher e) => e.Phone),
        Col("Email", (Teacher e) => e.Email),
        Col("Active", (Teacher e) => e.IsActive),
        Col("Created", (Teacher e) => e.CreatedLocal),
        Col("Updated", (Teacher e) => e.UpdatedLocal),
    ];

    #endregion

    /// <summary>
    /// Declares the render mode of the page through the RenderModeAttribute base class, which the
    /// [Staff.NoPrerender] attribute on the class applies.
    /// </summary>
    private sealed class NoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The page takes the interactive render mode with prerendering turned off.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
