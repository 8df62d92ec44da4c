/*
 * Renders a two-field form for a new Department's code and name inside QuickAddForm, which is
 * given the model together with the Trim, SaveAsync and saved-message delegates. Trim is passed as
 * Prepare and turns null fields into empty strings after trimming both values. SaveAsync rejects a
 * code that already exists in Departments, records the signed-in user's name as the creator, and
 * saves through SerialNumbers.AddAsync, which writes the assigned serial back into the department.
 * SaveAsync returns the new Id, or null when the code is taken, and OnSaved is passed to
 * QuickAddForm unchanged.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Best.Components.Pages.HumanResourceModule;

public class DepartmentQuickAdd : ComponentBase
{
    /// <summary>
    /// A single instance lives as long as the component; both text boxes, the validation messages,
    /// SavedText and SaveAsync all read and write this same object.
    /// </summary>
    private readonly Department department = new Department();

    /// <summary>
    /// Can be null when no authentication state is cascaded, in which case CreatedBy is saved as
    /// null.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Parameter] public EventCallback<int> OnSaved { get; set; }
    [Inject] private ILogger<DepartmentQuickAdd> Logger { get; set; } = default!;
    [Inject] private IToastNotificationService ToastService { get; set; } = default!;
    [Inject] private IDbContextFactory<HumanResourceDbContext> DbFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<QuickAddForm>(0);
        __builder.AddComponentParameter(1, "Model", (object)department);
        __builder.AddComponentParameter(2, "Prepare", (Action)Trim);
        __builder.AddComponentParameter(3, "Save", (Func<Task<int?>>)SaveAsync);
        // Passed as a delegate so SerialNumber and Name are read when the message is requested,
        // after the save has assigned the serial, rather than when the form is rendered.
        __builder.AddComponentParameter(4, "SavedText", (Func<string>)(() => $"Department {department.SerialNumber} \"{department.Name}\" saved."));
        __builder.AddComponentParameter(5, "ItemLabel", "department");
        __builder.AddComponentParameter(6, "Logger", (ILogger)Logger);
        __builder.AddComponentParameter(7, "OnSaved", OnSaved);
        __builder.AddAttribute(8, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<DxFormLayoutItem>(9);
            __builder2.AddComponentParameter(10, "Caption", "Code");
            __builder2.AddComponentParameter(11, "ColSpanMd", 4);
            __builder2.AddAttribute(12, "ChildContent", (RenderFragment<object>)(context => (RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<DxTextBox>(13);
                __builder3.AddComponentParameter(14, "InputId", "quickDepartmentCodeInput");
                __builder3.AddComponentParameter(15, "CssClass", "required-field");
                __builder3.AddComponentParameter(16, "NullText", "#e.g. SITE");
                __builder3.AddComponentParameter(17, "Text", department.Code);
                __builder3.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => department.Code = value));
                // TextExpression and the ValidationMessage's For point at the same property, so
                // validation errors reported for Code appear directly under this box.
                __builder3.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => department.Code));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(20, "\r\n        ");
                __builder3.OpenComponent<ValidationMessage<string>>(21);
                __builder3.AddComponentParameter(22, "For", (Expression<Func<string>>)(() => department.Code));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(23, "\r\n    ");
            __builder2.OpenComponent<DxFormLayoutItem>(24);
            __builder2.AddComponentParameter(25, "Caption", "Name");
            __builder2.AddComponentParameter(26, "ColSpanMd", 8);
            __builder2.AddAttribute(27, "ChildContent", (RenderFragment<object>)(context => (RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<DxTextBox>(28);
                __builder3.AddComponentParameter(29, "InputId", "quickDepartmentNameInput");
                __builder3.AddComponentParameter(30, "CssClass", "required-field");
                __builder3.AddComponentParameter(31, "NullText", "#e.g. Site operations");
                __builder3.AddComponentParameter(32, "Text", department.Name);
                __builder3.AddComponentParameter(33, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => department.Name = value));
                __builder3.AddComponentParameter(34, "TextExpression", (Expression<Func<string>>)(() => department.Name));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(35, "\r\n        ");
                __builder3.OpenComponent<ValidationMessage<string>>(36);
                __builder3.AddComponentParameter(37, "For", (Expression<Func<string>>)(() => department.Name));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    private void Trim()
    {
        // Null becomes an empty string, so " SITE " becomes "SITE" and a never-typed field becomes
        // "" instead of staying null.
        department.Code = department.Code?.Trim() ?? string.Empty;
        department.Name = department.Name?.Trim() ?? string.Empty;
    }
    private async Task<int?> SaveAsync()
    {
        await using (var dbContext = await DbFactory.CreateDbContextAsync())
        {
            // The duplicate check uses its own context, which is disposed before the save, so it
            // only compares against rows already stored.
            if (await dbContext.Departments.AnyAsync(d => d.Code == department.Code))
            {
                ToastService.ShowToast(new ToastOptions()
                {
                    Text = $"The code {department.Code} is already used by another department.",
                    RenderStyle = ToastRenderStyle.Danger,
                    ShowCloseButton = true
                });
                // Returning null instead of an Id leaves the department unsaved and the form's
                // values in place.
                return null;
            }
        }
        // The name comes from the awaited authentication state; it stays null when there is no
        // cascaded task or the identity has no name.
        string? username = AuthenticationStateTask is not null
            ? (await AuthenticationStateTask).User.Identity?.Name
            : null;
        department.CreatedBy = username;
        // The setSerial lambda is how the helper writes the value it assigns back onto this
        // department, which SavedText then reads.
        await Best.Core.Entry.SerialNumbers.AddAsync(
            DbFactory, department, "Department", "D",
            setSerial: (d, serial) => d.SerialNumber = serial);

        // Id is read after AddAsync, so it reflects the value the save gave the entity.
        return department.Id;
    }
}
