/*
 * A staff picker for point-of-sale forms that edits two bound values: an optional staff member id
 * and a name. OnInitializedAsync loads the staff list once. BuildRenderTree then shows a plain
 * text box while that list is null, and a filtered combo box once it is loaded. Picking from the
 * combo raises EmployeeIdChanged and then NameChanged, so both bindings stay in step. Typing in
 * the text box raises only NameChanged.
 */
using Best.PointOfSaleStaff;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.PointOfSaleModule;

public class PosStaffBox : ComponentBase
{
    [Parameter]
    public int? EmployeeId { get; set; }

    [Parameter]
    public EventCallback<int?> EmployeeIdChanged { get; set; }

    [Parameter]
    public string? Name { get; set; }

    [Parameter]
    public EventCallback<string?> NameChanged { get; set; }

    [Parameter]
    public string? InputId { get; set; }

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string Hint { get; set; } = "#who sold - optional";

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Stays null when no PosStaffDirectory is registered, and that switches rendering to the text
    /// box. Choices and PickedAsync dereference it with ! because both are reached only from the
    /// combo box branch, which requires it to be non-null.
    /// </summary>
    private List<PosStaffMember>? staff;

    /// <summary>Active people, plus whoever is already chosen even if no longer active</summary>
    private IEnumerable<PosStaffMember> Choices =>
        staff!.Where(s => s.IsActive || s.Id == EmployeeId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (staff is null)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", InputId);
            builder.AddComponentParameter(2, "Text", Name);
            // Blank or whitespace-only input becomes null and anything else is trimmed, so "  Ann
            // " is sent as "Ann".
            builder.AddComponentParameter(3, "TextChanged", EventCallback.Factory.Create<string>(this,
                (string text) => NameChanged.InvokeAsync(string.IsNullOrWhiteSpace(text) ? null : text.Trim())));
            builder.AddComponentParameter(4, "NullText", Hint);
            builder.AddComponentParameter(5, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers continue from the text-box branch so the two editors never share a
        // number.
        builder.OpenComponent<DxComboBox<PosStaffMember, int?>>(6);
        builder.AddComponentParameter(7, "Data", Choices);
        builder.AddComponentParameter(8, "TextFieldName", "Display");
        builder.AddComponentParameter(9, "ValueFieldName", "Id");
        builder.AddComponentParameter(10, "Value", EmployeeId);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? id) => PickedAsync(id)));
        builder.AddComponentParameter(12, "InputId", InputId);
        // When no id is chosen but a name exists, that name is shown as the placeholder instead of
        // the hint.
        builder.AddComponentParameter(13, "NullText", EmployeeId is null && !string.IsNullOrWhiteSpace(Name) ? Name : Hint);
        builder.AddComponentParameter(14, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(15, "FilteringMode", DataGridFilteringMode.Contains);
        builder.AddComponentParameter(16, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(17, "CssClass", CssClass);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // doing business without the people book still works, it is just free text - as it always was
        var directory = Services.GetService<PosStaffDirectory>();
        if (directory is not null) staff = await directory.ListAsync();
    }

    private async Task PickedAsync(int? id)
    {
        // The id is sent before the name. Clearing sends null for both. An id missing from the
        // list sends a null name.
        await EmployeeIdChanged.InvokeAsync(id);

        await NameChanged.InvokeAsync(id is null ? null : staff!.FirstOrDefault(s => s.Id == id)?.Name);
    }
}
