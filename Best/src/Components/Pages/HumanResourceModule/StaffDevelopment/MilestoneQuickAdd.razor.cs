/*
 * Normalizes a milestone's code and name, rejects a code already in the database with a danger
 * toast, records the creating user, then hands the milestone to a serial-number helper and returns
 * its Id. Prepare must run before SaveAsync so the duplicate check compares the normalized code.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Best.Api.Contracts;
using DevExpress.Blazor;
using HumanResource.Models;
using HumanResource.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

public partial class MilestoneQuickAdd : ComponentBase
{
    private readonly Milestone milestone = new();

    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; } = null!;

    [Parameter] public EventCallback<int> OnSaved { get; set; }

    [Inject] private ILogger<MilestoneQuickAdd> Logger { get; set; } = null!;
    [Inject] private IToastNotificationService ToastService { get; set; } = null!;
    [Inject] private IDbContextFactory<HumanResourceDbContext> DbFactory { get; set; } = null!;

    private void Prepare()
    {
        // Trimming and upper-casing makes " ms-01 " match "MS-01" in the duplicate check; a null
        // code becomes empty.
        milestone.Code = milestone.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        milestone.Name = milestone.Name?.Trim() ?? string.Empty;
    }

    private async Task<int?> SaveAsync()
    {
        // This context serves only the duplicate check and is disposed before the save.
        await using (var db = await DbFactory.CreateDbContextAsync())
        {
            if (await db.Milestones.AnyAsync(m => m.Code == milestone.Code))
            {
                ToastService.ShowToast(new ToastOptions
                {
                    Text = $"The code {milestone.Code} is already used.",
                    RenderStyle = ToastRenderStyle.Danger,
                    ShowCloseButton = true
                });
                // A null result means nothing was saved.
                return null;
            }
        }

        // CreatedBy stays null when no authentication state cascades in or the identity has no
        // name.
        milestone.CreatedBy = AuthenticationStateTask is null
            ? null
            : (await AuthenticationStateTask).User.Identity?.Name;
        // The lambda writes the generated serial into SerialNumber.
        await Best.Core.Entry.SerialNumbers.AddAsync(DbFactory, milestone, "Milestone", "MS",
            (m, serial) => m.SerialNumber = serial);
        return milestone.Id;
    }
}
