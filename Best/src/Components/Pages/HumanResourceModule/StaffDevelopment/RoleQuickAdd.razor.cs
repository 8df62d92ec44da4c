/*
 * Renders a quick-add form where one employee is picked and given the development role named by
 * the Role parameter. The list of employees loads once when the component initializes. The shared
 * QuickAddForm receives the bound record and calls SaveAsync when saving. SaveAsync looks for an
 * existing role record for that employee and sets the role's flag on it; if there is none, it sets
 * the flag on the form's own record and adds that record with a serial number. In both cases the
 * employee id is returned as the saved key.
 */
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

public class RoleQuickAdd : ComponentBase
{
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    /// <summary>Role kind as a plain string (e.g. Role="HrAdmin").</summary>
    [Parameter] public string Role { get; set; } = "Supervisor";
    [Parameter] public EventCallback<int> OnSaved { get; set; }

    /// <summary>Human label for the role, used in the form and the saved message.</summary>
    private string RoleText => Role switch
    {
        "LdOfficer" => "L&D officer",
        "HrDevelopment" => "HR development",
        "HrAdmin" => "HR admin",
        "GroupManager" => "Group manager",
        "FocalPoint" => "Department focal point",
        "Committee" => "Committee member",
        _ => Role,
    };
    /// <summary>
    /// This single record is bound to the picker, and SaveAsync reads its EmployeeId. It becomes
    /// the inserted entity when no record exists for the employee.
    /// </summary>
    private readonly DevelopmentRole role = new();
    [Inject] private ILogger<RoleQuickAdd> Logger { get; set; } = default!;
    [Inject] private IDbContextFactory<HumanResourceDbContext> DbFactory { get; set; } = default!;
    /// <summary>
    /// This list stays empty until OnInitializedAsync finishes, so the first render may show no
    /// choices. If no entry matches, SavedText gets a null display, and the name in the message is
    /// blank.
    /// </summary>
    private List<PickItem> employees = [];

    /// <summary>Quick-add form with a single employee picker.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants, so the render diff lines up from one render to
        // the next.
        builder.OpenComponent<QuickAddForm>(0);
        builder.AddComponentParameter(1, "Model", role);
        builder.AddComponentParameter(2, "Prepare", new Action(Prepare));
        builder.AddComponentParameter(3, "Save", new Func<Task<int?>>(SaveAsync));
        // SavedText is a delegate, so it is evaluated when the form asks for it and reads the
        // employee chosen at that moment.
        builder.AddComponentParameter(4, "SavedText", new Func<string>(() =>
            RoleText + " role given to " + employees.FirstOrDefault(e => e.Id == role.EmployeeId)?.Display + "."));
        builder.AddComponentParameter(5, "ItemLabel", RoleText.ToLowerInvariant());
        builder.AddComponentParameter(6, "Logger", (ILogger)Logger);
        builder.AddComponentParameter(7, "OnSaved", EventCallback.Factory.Create<int>(this, OnSaved));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayoutItem>(9);
            form.AddComponentParameter(10, "Caption", "Employee");
            form.AddComponentParameter(11, "ColSpanMd", 12);
            // The context argument is not used; the item content depends only on this component's
            // state.
            form.AddAttribute(12, "ChildContent", (RenderFragment<object>)(context => item =>
            {
                item.OpenComponent<LookupComboBox<PickItem>>(13);
                item.AddComponentParameter(14, "Data", (IEnumerable<PickItem>)employees);
                item.AddComponentParameter(15, "InputId", "quickRoleEmployeeInput");
                item.AddComponentParameter(16, "NullText", "#the employee");
                item.AddComponentParameter(17, "ItemLabel", "employee");
                item.AddComponentParameter(18, "Value", role.EmployeeId);
                // The chosen value goes straight into role.EmployeeId. The ValueExpression and the
                // ValidationMessage below point at the same property, so validation messages show
                // up under this picker.
                item.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => role.EmployeeId = value));
                item.AddComponentParameter(20, "ValueExpression", (System.Linq.Expressions.Expression<Func<int>>)(() => role.EmployeeId));
                item.CloseComponent();
                item.AddMarkupContent(21, "\r\n        ");
                item.OpenComponent<ValidationMessage<int>>(22);
                item.AddComponentParameter(23, "For", (System.Linq.Expressions.Expression<Func<int>>)(() => role.EmployeeId));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The context is disposed as soon as the employee list has loaded.
        await using var context = await DbFactory.CreateDbContextAsync();
        employees = await DevelopmentPicks.PeopleAsync(context);
    }

    /// <summary>Nothing to prepare before saving.</summary>
    private void Prepare() { }

    /// <summary>Sets the chosen role flag on a record.</summary>
    private static void Tick(DevelopmentRole target, string name)
    {
        switch (name)
        {
            case "Supervisor": target.IsSupervisor = true; break;
            case "Coach": target.IsCoach = true; break;
            case "LdOfficer": target.IsLdOfficer = true; break;
            case "HrDevelopment": target.IsHrDevelopment = true; break;
            case "HrAdmin": target.IsHrAdmin = true; break;
            case "GroupManager": target.IsGroupManager = true; break;
            case "FocalPoint": target.IsFocalPoint = true; break;
            case "Committee": target.IsCommitteeMember = true; break;
        }
    }

    /// <summary>Adds the chosen role to the person's record, or just ticks it on an existing one.</summary>
    private async Task<int?> SaveAsync()
    {
        // The user is null when no authentication state cascades down, or when the identity has no
        // name.
        var user = AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User.Identity?.Name;
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            // The lookup uses EmployeeId alone, so one record per employee carries all its role
            // flags. Giving the same person a second role sets another flag instead of adding a
            // row.
            var existing = await context.DevelopmentRoles.FirstOrDefaultAsync(r => r.EmployeeId == role.EmployeeId);
            if (existing is not null)
            {
                Tick(existing, Role);
                // A record that was deactivated becomes active again when a role is added to it.
                existing.IsActive = true;
                existing.UpdatedUtc = DateTime.UtcNow;
                existing.UpdatedBy = user;
                await context.SaveChangesAsync();
                // The employee id is returned instead of a record id, the same as on the insert
                // path.
                return role.EmployeeId;
            }
        }
        Tick(role, Role);
        role.CreatedBy = user;
        // The new record is passed to SerialNumbers.AddAsync together with the factory and a
        // setter that stores the generated serial in SerialNumber.
        await SerialNumbers.AddAsync(DbFactory, role, "DevRole", "DR", (r, serial) => r.SerialNumber = serial);
        return role.EmployeeId;
    }
}
