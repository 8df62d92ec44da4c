/*
 * Lets a page add a brand quickly by normalizing its code and name, rejecting a code that another
 * brand already uses, then storing the brand with a serial number and returning its id. The
 * duplicate check compares Code exactly as it is held, so it matches normalized codes only after
 * Trim has run.
 */
using Best.Controls;
using Best.Core.Entry;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Models;
using PointOfSale.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using DevExpress.Blazor;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace Best.Components.Pages.PointOfSaleModule;

public partial class BrandQuickAdd
{
    /// <summary>
    /// The one brand instance behind the form, changed in place by Trim, SaveAsync and the serial
    /// callback.
    /// </summary>
    readonly Brand brand = new();
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject] private ILogger<BrandQuickAdd> Logger { get; set; } = default!;
    [Inject] private IToastNotificationService ToastService { get; set; } = default!;
    [Inject] private IDbContextFactory<PointOfSaleDbContext> DbFactory { get; set; } = default!;
    //Save part
    [Parameter] public EventCallback<int> OnSaved { get; set; }
    void Trim()
    {
        // Null becomes empty; for example " br01 " becomes "BR01".
        brand.Code = brand.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        brand.Name = brand.Name?.Trim() ?? string.Empty;
    }
    private async Task<int?> SaveAsync()
    {

        await using (var db = await DbFactory.CreateDbContextAsync())
        {
            // This context is disposed before the insert, which opens its own through DbFactory.
            var exists = await db.Brands.AnyAsync(b => b.Code == brand.Code);
            if (exists)
            {
                ToastService.ShowToast(new()
                {
                    Text = $"The code {brand.Code} is already used by another brand.",
                    RenderStyle = ToastRenderStyle.Danger,
                    ShowCloseButton = true,
                });
                // Null tells the caller nothing was stored.
                return null;
            }
        }
        // Without cascading authentication state, CreatedBy stays null.
        brand.CreatedBy = AuthenticationStateTask is not null ? (await AuthenticationStateTask).User.Identity?.Name : null;
        // The lambda writes the generated serial into the brand's SerialNumber.
        await SerialNumbers.AddAsync<PointOfSaleDbContext, Brand>(DbFactory, brand, "PosBrand", "BR", (b, serial) => b.SerialNumber = serial);
        return brand.Id;
    }
}
