/*
 * Backs a quick-add modal that creates one development lookup of the Kind given by the parent.
 * Prepare stamps that Kind on the shared lookup field and normalizes its Code and Name. SaveAsync
 * then checks that the Code is unused within that Kind, records the signed-in user, and passes the
 * entity to the serial-number helper. A duplicate code shows a danger toast and yields null
 * instead of an id.
 */
using DevExpress.Blazor;
using Best.Controls;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment
{
    /// <summary>
    /// Quick-add modal for a single development lookup of the given kind.
    /// </summary>
    public partial class DevelopmentLookupQuickAdd
    {
        [CascadingParameter]
        private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        [Parameter, EditorRequired]
        public DevelopmentLookupKind Kind { get; set; }

        /// <summary>Invoked with the newly saved lookup's primary key after a successful save.</summary>
        [Parameter]
        public EventCallback<int> OnSaved { get; set; }

        [Inject]
        private ILogger<DevelopmentLookupQuickAdd> Logger { get; set; }

        [Inject]
        private IToastNotificationService ToastService { get; set; }

        [Inject]
        private IDbContextFactory<HumanResourceDbContext> DbFactory { get; set; }

        private readonly DevelopmentLookup lookup = new DevelopmentLookup();

        private string KindLabel => EnumOption<DevelopmentLookupKind>.Label(Kind);

        private void Prepare()
        {
            lookup.Kind = Kind;
            // For example, " ab1 " becomes "AB1", and a null Code or Name becomes empty. SaveAsync
            // compares the code as it stands, so this should run first.
            lookup.Code = lookup.Code?.Trim().ToUpperInvariant() ?? string.Empty;
            lookup.Name = lookup.Name?.Trim() ?? string.Empty;
        }

        private async Task<int?> SaveAsync()
        {
            using var context = await DbFactory.CreateDbContextAsync();

            // One list per Kind, so a duplicate code is only rejected within that same list.
            bool exists = await context.DevelopmentLookups.AnyAsync(l =>
                l.Kind == Kind && l.Code == lookup.Code);
            if (exists)
            {
                ToastService.ShowToast(new ToastOptions
                {
                    Text = $"The code {lookup.Code} is already in this list.",
                    RenderStyle = ToastRenderStyle.Danger,
                    ShowCloseButton = true
                });
                // Null tells the caller that nothing was added; the entered values stay in the
                // field so they can be corrected.
                return null;
            }

            // Without a cascading authentication state, CreatedBy stays null instead of throwing.
            lookup.CreatedBy = AuthenticationStateTask is null
                ? null
                : (await AuthenticationStateTask).User.Identity?.Name;

            await Best.Core.Entry.SerialNumbers.AddAsync(DbFactory, lookup, "DevLookup",
                "DL", (l, serial) => l.SerialNumber = serial);

            // Id is read only after the helper's awaited call completes.
            return lookup.Id;
        }
    }
}
