/*
 * Lets a user quick-add a position. Prepare trims the number and title and turns null into empty,
 * so the duplicate check in SaveAsync compares trimmed values. SaveAsync shows a danger toast and
 * returns null if the number already exists. Otherwise it records the signed-in user's name in
 * CreatedBy and passes the entity to SerialNumbers.AddAsync, with a callback that writes the
 * generated serial.
 */
namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public partial class PositionQuickAdd : ComponentBase
{
  [CascadingParameter]
  private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

  [Parameter]
  public EventCallback<int> OnSaved { get; set; }

  private readonly Position position = new();

  private const string DuplicatePositionMessage = "Position number {0} is already used.";

  private void Prepare()
  {
    position.PositionNo = position.PositionNo?.Trim() ?? string.Empty;
    position.Title = position.Title?.Trim() ?? string.Empty;
  }

  private async Task<int?> SaveAsync()
  {
    // Duplicate check.
    await using (var db = await DbFactory.CreateDbContextAsync())
    {
      if (await db.Positions.AnyAsync(p => p.PositionNo == this.position.PositionNo))
      {
        ToastService.ShowToast(new DevExpress.Blazor.ToastOptions
        {
          Text = string.Format(DuplicatePositionMessage, this.position.PositionNo),
          RenderStyle = DevExpress.Blazor.ToastRenderStyle.Danger,
          ShowCloseButton = true,
        });
        // Null tells the caller that nothing was written.
        return null;
      }
    }

    // Without cascading authentication state, CreatedBy stays null.
    var user = AuthenticationStateTask is not null
      ? (await AuthenticationStateTask).User.Identity?.Name
      : null;
    this.position.CreatedBy = user;

    await SerialNumbers.AddAsync<HumanResourceDbContext, Position>(
      DbFactory,
      this.position,
      "Position",
      "PS",
      (p, serial) => p.SerialNumber = serial,
      null);

    // Read from the entity after AddAsync returns.
    return this.position.Id;
  }

  [Inject]
  private ILogger<PositionQuickAdd> Logger { get; set; } = null!;

  [Inject]
  private DevExpress.Blazor.IToastNotificationService ToastService { get; set; } = null!;

  [Inject]
  private IDbContextFactory<HumanResourceDbContext> DbFactory { get; set; } = null!;
}
